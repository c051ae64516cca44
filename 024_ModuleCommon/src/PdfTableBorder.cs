using System.Drawing;

namespace ModuleCommon
{
    /// <summary>
    /// Configuration for table frame and grid borders
    /// </summary>
    public class PdfTableBorder
    {
        /// <summary>
        /// Initializes a new instance of <see cref="PdfTableBorder"/> class.
        /// </summary>
        public PdfTableBorder()
        {
            // These defaults match DrawTable's fallback border values, so a null and a fresh
            // border draw the same.
            FrameWidth = 0.012;
            FrameColor = Color.DarkGray;
            GridWidth = 0.0025;
            GridColor = Color.DarkGray;
        }

        /// <summary>
        /// Gets or sets the table frame width. The value is expressed in the document unit of measure.
        /// </summary>
        public double FrameWidth { get; set; }

        /// <summary>
        /// Gets or sets the table grid width. The value is expressed in the document unit of measure.
        /// </summary>
        public double GridWidth { get; set; }

        /// <summary>
        /// Gets or sets the table frame color. 
        /// </summary>
        public Color FrameColor { get; set; }

        /// <summary>
        /// Gets or sets the table grid color. 
        /// </summary>
        public Color GridColor { get; set; }
    }
}
