// Stand-in (see PdfDocument.cs): a font of the machine, measured in the document's unit of
// measure. Its file is found with fontconfig's fc-match, as the desktop would find it (a family
// that is not installed gets fontconfig's nearest one, e.g. DejaVu Sans or Liberation Sans for
// Arial); PDFsharp embeds the glyphs that are used.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace PdfFileWriter
{
    public class PdfFont
    {
        private readonly PdfDocument _document;
        private readonly string _familyName;
        private readonly XFontStyleEx _style;
        private readonly Dictionary<double, XFont> _sizes = new Dictionary<double, XFont>();
        private static XGraphics _measure;

        /// <summary>The family in the given style; PDFsharp embeds every font, so embed is always honoured as true.</summary>
        public PdfFont(PdfDocument document, string fontFamilyName, FontStyle fontStyle, bool embed)
        {
            FontFiles.Install();
            _document = document;
            _familyName = fontFamilyName;
            _style = (fontStyle & FontStyle.Bold) != 0
                ? ((fontStyle & FontStyle.Italic) != 0 ? XFontStyleEx.BoldItalic : XFontStyleEx.Bold)
                : ((fontStyle & FontStyle.Italic) != 0 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
            Font(12);
        }

        internal XFont Font(double fontSize)
        {
            lock (_sizes)
            {
                XFont font;
                if (!_sizes.TryGetValue(fontSize, out font))
                {
                    font = new XFont(_familyName, fontSize, _style);
                    _sizes[fontSize] = font;
                }
                return font;
            }
        }

        private double Units(double fontSize, int designUnits)
        {
            return designUnits * fontSize / Font(fontSize).Metrics.UnitsPerEm / _document.ScaleFactor;
        }

        public double TextWidth(double fontSize, string text)
        {
            lock (typeof(PdfFont))
            {
                if (_measure == null)
                {
                    _measure = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
                }
                return String.IsNullOrEmpty(text) ? 0 : _measure.MeasureString(text, Font(fontSize)).Width / _document.ScaleFactor;
            }
        }

        /// <summary>Distance between the baselines of two lines.</summary>
        public double LineSpacing(double fontSize)
        {
            return Font(fontSize).GetHeight() / _document.ScaleFactor;
        }

        /// <summary>Height of a capital letter above the baseline.</summary>
        public double CapHeight(double fontSize)
        {
            return Units(fontSize, Font(fontSize).Metrics.CapHeight);
        }

        /// <summary>Depth of the lowest glyphs below the baseline (a positive length).</summary>
        public double Descent(double fontSize)
        {
            return Units(fontSize, Math.Abs(Font(fontSize).Metrics.Descent));
        }

        /// <summary>Height of the line above the baseline: the line spacing less the descent.</summary>
        internal double Ascent(double fontSize)
        {
            return LineSpacing(fontSize) - Descent(fontSize);
        }
    }

    /// <summary>PDFsharp's font resolver: family and style to the font file that fc-match names.</summary>
    internal class FontFiles : IFontResolver
    {
        public static void Install()
        {
            lock (typeof(FontFiles))
            {
                if (!(GlobalFontSettings.FontResolver is FontFiles))
                {
                    GlobalFontSettings.FontResolver = new FontFiles();
                }
            }
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var startInfo = new ProcessStartInfo("fc-match", String.Format("-f \"%{{file}}\\n%{{weight}}\\n%{{slant}}\" \"{0}{1}{2}\"",
                familyName.Replace("\"", ""), isBold ? ":bold" : "", isItalic ? ":italic" : ""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            string[] match;
            using (var process = Process.Start(startInfo))
            {
                match = process.StandardOutput.ReadToEnd().Split('\n');
                process.WaitForExit();
            }
            if (match.Length < 3 || !File.Exists(match[0]))
            {
                throw new ArgumentException(String.Format("No font file was found for '{0}'.", familyName));
            }
            // fontconfig weights: 80 regular, 200 bold; slants: 0 upright, 100 italic, 110 oblique.
            // A face lighter or more upright than asked for is made bold or slanted by PDFsharp.
            int weight;
            return new FontResolverInfo(match[0], isBold && Int32.TryParse(match[1], out weight) && weight < 200, isItalic && match[2] == "0");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(faceName);
        }
    }
}
