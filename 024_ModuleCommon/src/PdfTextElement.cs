using System.Drawing;
using PdfFileWriter;

namespace ModuleCommon
{
    /// <summary>
    /// Describes one piece of text placed at an absolute position on the page, in centimetres. A
    /// null Font means the generator's current font is used.
    /// </summary>
    public class PdfTextElement
    {
        /// <summary>
        /// Gets or sets the Text to draw
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets font size for text
        /// </summary>
        public double Size { get; set; }

        /// <summary>
        /// Gets or sets the starting X position for text within current document
        /// </summary>
        public double PositionX { get; set; }

        /// <summary>
        /// Gets or sets the starting Y position for text within current document
        /// </summary>
        public double PositionY { get; set; }

        /// <summary>
        /// Gets or sets the text color
        /// </summary>
        public Color Color 
        {
            get { return _color; }
            set { _color = value; }
        }

        /// <summary>
        /// The colour defaults to black, so elements that don't set it still draw visibly.
        /// </summary>
        private Color _color = Color.Black;

        /// <summary>
        /// Gets or sets the Font for the current text element
        /// </summary>
        public PdfFont Font { get; set; }

    }
}
