// Stand-in (see PdfDocument.cs): a table drawn row by row inside an area of the page, its header
// at the top of the area and again at the top of each page that the table runs on to.
using System.Drawing;
using System.Linq;

namespace PdfFileWriter
{
    /// <summary>How a header or body cell looks. Every setting is a property that can be read and set.</summary>
    public class PdfTableStyle
    {
        public PdfTableStyle(PdfFont font)
        {
            Font = font;
        }

        public PdfFont Font { get; set; }
        public Color ForegroundColor { get; set; }
        /// <summary>Empty leaves the cell unfilled.</summary>
        public Color BackgroundColor { get; set; }
    }

    public class PdfTableCell
    {
        public object Value { get; set; }
        public PdfTableStyle Style { get; set; }
    }

    public class PdfTableBorders
    {
        internal double FrameWidth, GridWidth;
        internal Color FrameColor = Color.Black, GridColor = Color.Black;

        /// <summary>The frame around the table and the grid lines between its rows and columns.</summary>
        public void SetAllBorders(double frameWidth, Color frameColor, double gridWidth, Color gridColor)
        {
            FrameWidth = frameWidth;
            FrameColor = frameColor;
            GridWidth = gridWidth;
            GridColor = gridColor;
        }
    }

    public class PdfTable
    {
        private readonly PdfDocument _document;
        private readonly double _fontSize;
        private PdfPage _page;
        private PdfContents _contents;
        private double[] _columnWidths;
        private double _rowTop;
        private double _pageTop;
        private bool _headerDrawn;

        /// <summary>A table drawn on the page's contents in the given font and size (in points).</summary>
        public PdfTable(PdfPage page, PdfContents contents, PdfFont font, double fontSize)
        {
            _document = page.Document;
            _page = page;
            _contents = contents;
            _fontSize = fontSize;
            TableArea = new PdfRectangle { Left = 0, Bottom = 0, Right = page.Width / _document.ScaleFactor, Top = page.Height / _document.ScaleFactor };
            Borders = new PdfTableBorders();
            DefaultHeaderStyle = new PdfTableStyle(font) { ForegroundColor = Color.Black, BackgroundColor = Color.LightGray };
            DefaultCellStyle = new PdfTableStyle(font) { ForegroundColor = Color.Black };
        }

        public PdfRectangle TableArea { get; set; }
        public double MinRowHeight { get; set; }
        public double MinHeaderHeight { get; set; }
        public PdfTableBorders Borders { get; private set; }
        public PdfTableStyle DefaultHeaderStyle { get; private set; }
        public PdfTableStyle DefaultCellStyle { get; private set; }
        public PdfTableCell[] Header { get; private set; }
        public PdfTableCell[] Cell { get; private set; }

        /// <summary>Column widths in proportion to one another, filling the table area's width.</summary>
        public void SetColumnWidth(params double[] widths)
        {
            double total = widths.Sum();
            _columnWidths = widths.Select(w => w / total * (TableArea.Right - TableArea.Left)).ToArray();
            Header = _columnWidths.Select(w => new PdfTableCell()).ToArray();
            Cell = _columnWidths.Select(w => new PdfTableCell()).ToArray();
        }

        /// <summary>
        /// Draws the cells' values as the next row (after the header, the first time) and empties
        /// them. A row that does not fit above the area's bottom goes on to a new page; newPage
        /// sends the row after this one there.
        /// </summary>
        public void DrawRow(bool newPage)
        {
            if (!_headerDrawn)
            {
                _rowTop = _pageTop = TableArea.Top;
                DrawCells(Header, DefaultHeaderStyle, MinHeaderHeight);
                _headerDrawn = true;
            }
            if (_rowTop - RowHeight(Cell, DefaultCellStyle, MinRowHeight) < TableArea.Bottom)
            {
                NextPage();
            }
            DrawCells(Cell, DefaultCellStyle, MinRowHeight);
            foreach (var cell in Cell)
            {
                cell.Value = null;
            }
            if (newPage)
            {
                NextPage();
            }
        }

        /// <summary>Draws the frame around the part of the table on the last page.</summary>
        public void Close()
        {
            DrawFrame();
        }

        private void NextPage()
        {
            DrawFrame();
            _page = new PdfPage(_document);
            _contents = new PdfContents(_page);
            _rowTop = _pageTop = TableArea.Top;
            DrawCells(Header, DefaultHeaderStyle, MinHeaderHeight);
        }

        private void DrawFrame()
        {
            if (Borders.FrameWidth > 0)
            {
                _contents.SaveGraphicsState();
                _contents.SetLineWidth(Borders.FrameWidth);
                _contents.SetColorStroking(Borders.FrameColor);
                _contents.DrawRectangle(TableArea.Left, _rowTop, _columnWidths.Sum(), _pageTop - _rowTop, PaintOp.CloseStroke);
                _contents.RestoreGraphicsState();
            }
        }

        private double RowHeight(PdfTableCell[] cells, PdfTableStyle defaultStyle, double minHeight)
        {
            double height = cells.Max(c => (c.Style ?? defaultStyle).Font.LineSpacing(_fontSize));
            return System.Math.Max(minHeight, height * 1.5);
        }

        /// <summary>A row: cell backgrounds, text a quarter of a line in from the left, grid lines below and between.</summary>
        private void DrawCells(PdfTableCell[] cells, PdfTableStyle defaultStyle, double minHeight)
        {
            double height = RowHeight(cells, defaultStyle, minHeight);
            double bottom = _rowTop - height;
            double x = TableArea.Left;
            _contents.SaveGraphicsState();
            for (int i = 0; i < cells.Length; i++)
            {
                var style = cells[i].Style ?? defaultStyle;
                var font = style.Font ?? defaultStyle.Font;
                if (!style.BackgroundColor.IsEmpty)
                {
                    _contents.SetColorNonStroking(style.BackgroundColor);
                    _contents.SetColorStroking(style.BackgroundColor);
                    _contents.DrawRectangle(x, bottom, _columnWidths[i], height, PaintOp.CloseFillStroke);
                }
                _contents.SetColorNonStroking(style.ForegroundColor.IsEmpty ? defaultStyle.ForegroundColor : style.ForegroundColor);
                double baseline = bottom + (height - font.CapHeight(_fontSize)) / 2;
                _contents.DrawText(font, _fontSize, x + font.LineSpacing(_fontSize) / 4, baseline, TextJustify.Left, cells[i].Value == null ? "" : cells[i].Value.ToString());
                x += _columnWidths[i];
            }
            if (Borders.GridWidth > 0)
            {
                _contents.SetLineWidth(Borders.GridWidth);
                _contents.SetColorStroking(Borders.GridColor);
                _contents.DrawLine(TableArea.Left, bottom, x, bottom);
                double line = TableArea.Left;
                for (int i = 0; i < cells.Length - 1; i++)
                {
                    line += _columnWidths[i];
                    _contents.DrawLine(line, _rowTop, line, bottom);
                }
            }
            _contents.RestoreGraphicsState();
            _rowTop = bottom;
        }
    }
}
