using System.Drawing;
using PdfFileWriter;

namespace ModuleCommon
{
    /// <summary>
    /// Configuration class for table visual presentation
    /// </summary>
    public class PdfTableStyle
    {
        /// <summary>
        /// Initializes a new instance of <see cref="PdfTableStyle"/> class.
        /// </summary>
        public PdfTableStyle()
        {
            TextColor = Color.Black;
            TextSize = 9.0; 
            // Fonts are left null on purpose, so DrawTable fills them with the generator's current
            // font.
            HeaderStyle = new PdfFileWriter.PdfTableStyle((PdfFont)null);
            CellStyle = new PdfFileWriter.PdfTableStyle((PdfFont)null);
            CellBackgroundColor = Color.White;
            // A border object is always created, so DrawTable's built-in border fallback runs only
            // when this is set to null.
            TableBorder = new PdfTableBorder();
            AlternateBackgroundCellColors = false;
            // Only used when AlternateBackgroundCellColors is true. It colours the even-numbered
            // rows.
            AlternatingBackgroundCellColor = Color.LightGray;
        }

        /// <summary>
        /// Gets or sets the physycal area of the table when is drawn on the page 
        /// </summary>
        public PdfRectangle TableArea { get; set; }

        /// <summary>
        /// Gets or sets the Text Color for the table
        /// </summary>
        public Color TextColor { get; set; }
        
        /// <summary>
        /// Gets or sets the font size for the complete table, header and cell text
        /// </summary>
        public  double TextSize { get; set; }
        
        /// <summary>
        /// Gets or sets the Font for all table texts 
        /// </summary>
        public PdfFont Font { get; set; }
        
        /// <summary>
        /// Gets or sets the table columns width 
        /// </summary>
        public double[] ColumnWidths { get; set; }
        
        /// <summary>
        /// Gets or sets the Header styling configuration for the table header
        /// </summary>
        public PdfFileWriter.PdfTableStyle HeaderStyle { get; set; }
        
        /// <summary>
        /// Gets or sets the Cell styling configuration for the table cells
        /// </summary>
        public PdfFileWriter.PdfTableStyle CellStyle { get; set; }
        
        /// <summary>
        /// Gets or sets the frame and table grid border configurations
        /// </summary>
        public PdfTableBorder TableBorder { get; set; }

        /// <summary>
        /// Gets or sets the cells background color
        /// </summary>
        public Color CellBackgroundColor { get; set; }


        /// <summary>
        /// Gets or sets whether cells alternated backgrounds are alternated for display 
        /// </summary>
        public bool AlternateBackgroundCellColors { get; set; }


        /// <summary>
        /// Gets or sets the alternating cell background color 
        /// </summary>
        public Color AlternatingBackgroundCellColor { get; set; }

    }
}
