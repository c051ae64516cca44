// Stand-in (see PdfDocument.cs): text broken into lines of a given width, drawn by
// PdfContents.DrawText. "\n" ends a paragraph; the text after the last one is broken into lines
// when the box is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfFileWriter
{
    public class TextBoxSeg
    {
        internal PdfFont Font { get; set; }
        internal double FontSize { get; set; }
        public string Text { get; internal set; }
    }

    public class TextBoxLine
    {
        /// <summary>The line's runs of text, one per font and size.</summary>
        public TextBoxSeg[] SegArray { get; internal set; }
        internal double LineHeight { get; set; }
        /// <summary>Distance from the top of the line to its baseline.</summary>
        internal double Ascent { get; set; }
        internal bool FirstLine { get; set; }
        internal bool EndOfParagraph { get; set; }
    }

    public class TextBox : IEnumerable<TextBoxLine>
    {
        private readonly double _width;
        private readonly double _lineBreakFactor;
        private readonly List<TextBoxSeg> _paragraph = new List<TextBoxSeg>();
        internal readonly List<TextBoxLine> Lines = new List<TextBoxLine>();

        /// <summary>
        /// A box of the given width. The first line of each paragraph starts firstLineIndent further
        /// in. A word wider than what is left of a line goes to the next line, unless the line would
        /// then be filled less than lineBreakFactor of its width: then the word is cut at the edge.
        /// </summary>
        public TextBox(double boxWidth, double firstLineIndent = 0, double lineBreakFactor = 0.5)
        {
            _width = boxWidth;
            FirstLineIndent = firstLineIndent;
            _lineBreakFactor = lineBreakFactor;
        }

        internal double FirstLineIndent { get; private set; }

        /// <summary>Height of the lines of the paragraphs ended so far.</summary>
        public double BoxHeight
        {
            get { return Lines.Sum(l => l.LineHeight); }
        }

        public void AddText(PdfFont font, double fontSize, string text)
        {
            var paragraphs = (text ?? "").Replace("\r", "").Split('\n');
            for (int i = 0; i < paragraphs.Length; i++)
            {
                if (paragraphs[i].Length > 0)
                {
                    _paragraph.Add(new TextBoxSeg { Font = font, FontSize = fontSize, Text = paragraphs[i] });
                }
                if (i < paragraphs.Length - 1)
                {
                    if (_paragraph.Count == 0)
                    {
                        _paragraph.Add(new TextBoxSeg { Font = font, FontSize = fontSize, Text = "" });
                    }
                    BreakParagraph();
                }
            }
        }

        /// <summary>Breaks the unfinished paragraph, if any, into lines.</summary>
        internal void Terminate()
        {
            if (_paragraph.Count > 0)
            {
                BreakParagraph();
            }
        }

        private void BreakParagraph()
        {
            var line = new List<TextBoxSeg>();
            double used = 0;
            bool first = true;
            Action<bool> endLine = last =>
            {
                // Runs of one font and size are joined, and the spaces at the line's end dropped.
                var segments = new List<TextBoxSeg>();
                foreach (var word in line)
                {
                    if (segments.Count > 0 && segments[segments.Count - 1].Font == word.Font && segments[segments.Count - 1].FontSize == word.FontSize)
                    {
                        segments[segments.Count - 1].Text += word.Text;
                    }
                    else
                    {
                        segments.Add(new TextBoxSeg { Font = word.Font, FontSize = word.FontSize, Text = word.Text });
                    }
                }
                if (segments.Count == 0)
                {
                    segments.Add(_paragraph[_paragraph.Count - 1]);
                }
                segments[segments.Count - 1].Text = segments[segments.Count - 1].Text.TrimEnd(' ');
                Lines.Add(new TextBoxLine
                {
                    SegArray = segments.ToArray(),
                    LineHeight = segments.Max(s => s.Font.LineSpacing(s.FontSize)),
                    Ascent = segments.Max(s => s.Font.Ascent(s.FontSize)),
                    FirstLine = first,
                    EndOfParagraph = last
                });
                line.Clear();
                used = 0;
                first = false;
            };

            foreach (var segment in _paragraph)
            {
                foreach (Match token in Regex.Matches(segment.Text, @"\S+\s*|\s+"))
                {
                    string word = token.Value;
                    while (word.Length > 0)
                    {
                        double room = _width - (first ? FirstLineIndent : 0) - used;
                        double wordWidth = segment.Font.TextWidth(segment.FontSize, word.TrimEnd(' '));
                        if (line.Count == 0 && word.Trim().Length == 0)
                        {
                            break;
                        }
                        if (wordWidth <= room)
                        {
                            line.Add(new TextBoxSeg { Font = segment.Font, FontSize = segment.FontSize, Text = word });
                            used += segment.Font.TextWidth(segment.FontSize, word);
                            break;
                        }
                        if (line.Count > 0 && used >= _lineBreakFactor * (_width - (first ? FirstLineIndent : 0)))
                        {
                            endLine(false);
                            continue;
                        }
                        // Cut the word after the most characters that fit (at least one).
                        int fit = 1;
                        while (fit < word.Length && segment.Font.TextWidth(segment.FontSize, word.Substring(0, fit + 1)) <= room)
                        {
                            fit++;
                        }
                        line.Add(new TextBoxSeg { Font = segment.Font, FontSize = segment.FontSize, Text = word.Substring(0, fit) });
                        word = word.Substring(fit);
                        endLine(false);
                    }
                }
            }
            endLine(true);
            _paragraph.Clear();
        }

        public IEnumerator<TextBoxLine> GetEnumerator()
        {
            return Lines.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
