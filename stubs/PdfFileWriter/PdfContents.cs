// Stand-in (see PdfDocument.cs): a layer of page contents. Each call is recorded at once and
// drawn on every page that holds the layer when the file is created; a layer starts in the
// default state (black, a line width of one point, no translation).
using System;
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;

namespace PdfFileWriter
{
    public enum PaintOp { CloseStroke, CloseFillStroke }

    public enum TextJustify { Left, Center, Right }

    public enum TextBoxJustify { Left }

    public class PdfContents
    {
        private readonly List<Action<Painter>> _operations = new List<Action<Painter>>();

        /// <summary>A layer not yet on a page: PdfPage.AddContents puts it on one or more.</summary>
        public PdfContents(PdfDocument document)
        {
            Document = document;
        }

        /// <summary>A layer on top of the page's others.</summary>
        public PdfContents(PdfPage page)
            : this(page.Document)
        {
            page.AddContents(this);
        }

        internal PdfDocument Document { get; private set; }

        internal void Paint(Painter painter)
        {
            foreach (var operation in _operations)
            {
                operation(painter);
            }
        }

        public void SaveGraphicsState()
        {
            _operations.Add(p => p.Save());
        }

        public void RestoreGraphicsState()
        {
            _operations.Add(p => p.Restore());
        }

        /// <summary>Colour of fills and text.</summary>
        public void SetColorNonStroking(Color color)
        {
            _operations.Add(p => p.Current.Fill = color);
        }

        /// <summary>Colour of lines and outlines.</summary>
        public void SetColorStroking(Color color)
        {
            _operations.Add(p => p.Current.Stroke = color);
        }

        public void SetLineWidth(double width)
        {
            _operations.Add(p => p.Current.LineWidth = width);
        }

        /// <summary>Moves the origin of what is drawn after it by (x, y).</summary>
        public void Translate(double x, double y)
        {
            _operations.Add(p =>
            {
                p.Current.X += x;
                p.Current.Y += y;
            });
        }

        public void DrawLine(double x1, double y1, double x2, double y2)
        {
            _operations.Add(p => p.Gfx.DrawLine(p.Pen(), p.Point(x1, y1), p.Point(x2, y2)));
        }

        /// <summary>A rectangle from its bottom-left corner, outlined, or filled and outlined.</summary>
        public void DrawRectangle(double x, double y, double width, double height, PaintOp paintOp)
        {
            _operations.Add(p =>
            {
                var rect = new XRect(p.Point(x, y + height), new XSize(p.Length(width), p.Length(height)));
                if (paintOp == PaintOp.CloseFillStroke)
                {
                    p.Gfx.DrawRectangle(p.Pen(), p.Brush(), rect);
                }
                else
                {
                    p.Gfx.DrawRectangle(p.Pen(), rect);
                }
            });
        }

        /// <summary>An image stretched over width × height from its bottom-left corner.</summary>
        public void DrawImage(PdfImage image, double x, double y, double width, double height)
        {
            _operations.Add(p => p.Gfx.DrawImage(image.Image, new XRect(p.Point(x, y + height), new XSize(p.Length(width), p.Length(height)))));
        }

        /// <summary>One line of text on the baseline y, starting, centred or ending at x.</summary>
        public void DrawText(PdfFont font, double fontSize, double posX, double posY, TextJustify justify, string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return;
            }
            double width = font.TextWidth(fontSize, text);
            double x = justify == TextJustify.Center ? posX - width / 2 : justify == TextJustify.Right ? posX - width : posX;
            _operations.Add(p => p.Gfx.DrawString(text, font.Font(fontSize), p.Brush(), p.Point(x, posY)));
        }

        /// <summary>One line of text in the given colour, starting at x on the baseline y.</summary>
        public void DrawText(PdfFont font, double fontSize, double posX, double posY, Color color, string text)
        {
            SaveGraphicsState();
            SetColorNonStroking(color);
            DrawText(font, fontSize, posX, posY, TextJustify.Left, text);
            RestoreGraphicsState();
        }

        public int DrawText(double posX, ref double posYTop, double posYBottom, int lineNo, TextBox textBox)
        {
            return DrawText(posX, ref posYTop, posYBottom, lineNo, 0, 0, TextBoxJustify.Left, textBox, null);
        }

        /// <summary>
        /// Draws the text box's lines from lineNo on, the first with its top at posYTop, while they
        /// fit above posYBottom. posYTop comes back below the last line drawn; the result is the
        /// number of the first line not drawn (the box's line count when all were drawn). Each
        /// line is followed by lineExtraSpace, each paragraph by paragraphExtraSpace as well.
        /// </summary>
        public int DrawText(double posX, ref double posYTop, double posYBottom, int lineNo, double lineExtraSpace,
            double paragraphExtraSpace, TextBoxJustify justify, TextBox textBox, PdfPage page)
        {
            textBox.Terminate();
            for (; lineNo < textBox.Lines.Count; lineNo++)
            {
                var line = textBox.Lines[lineNo];
                if (posYTop - line.LineHeight < posYBottom)
                {
                    break;
                }
                double x = posX + (line.FirstLine ? textBox.FirstLineIndent : 0);
                foreach (var segment in line.SegArray)
                {
                    DrawText(segment.Font, segment.FontSize, x, posYTop - line.Ascent, TextJustify.Left, segment.Text);
                    x += segment.Font.TextWidth(segment.FontSize, segment.Text);
                }
                posYTop -= line.LineHeight + lineExtraSpace + (line.EndOfParagraph ? paragraphExtraSpace : 0);
            }
            return lineNo;
        }
    }

    /// <summary>Draws a layer on a PDFsharp page: keeps its state and turns its coordinates into points from the top.</summary>
    internal class Painter
    {
        internal class State
        {
            public double X, Y, LineWidth;
            public Color Fill = Color.Black, Stroke = Color.Black;

            public State Copy()
            {
                return (State)MemberwiseClone();
            }
        }

        private readonly Stack<State> _saved = new Stack<State>();
        private readonly double _scale;
        private readonly double _pageHeight;

        public Painter(XGraphics gfx, double scale, double pageHeight)
        {
            Gfx = gfx;
            _scale = scale;
            _pageHeight = pageHeight;
            Current = new State { LineWidth = 1 / scale };
        }

        public XGraphics Gfx { get; private set; }
        public State Current { get; private set; }

        public void Save()
        {
            _saved.Push(Current.Copy());
        }

        public void Restore()
        {
            if (_saved.Count > 0)
            {
                Current = _saved.Pop();
            }
        }

        public XPoint Point(double x, double y)
        {
            return new XPoint((Current.X + x) * _scale, _pageHeight - (Current.Y + y) * _scale);
        }

        public double Length(double length)
        {
            return length * _scale;
        }

        public XPen Pen()
        {
            return new XPen(ToXColor(Current.Stroke), Current.LineWidth * _scale);
        }

        public XBrush Brush()
        {
            return new XSolidBrush(ToXColor(Current.Fill));
        }

        private static XColor ToXColor(Color color)
        {
            return XColor.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
