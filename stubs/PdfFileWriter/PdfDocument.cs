// Stand-in for the PdfFileWriter library (not served), holding only the members that 026's
// PdfReport and 024's PdfGenerator call. A document is laid out in its own unit of measure with
// the origin at the bottom-left corner of the page; pages hold layers of contents (one layer may
// be shared by many pages) that record text, lines, rectangles, images, colours, line width,
// saved states and translations. CreateFile hands the pages on to the PDFsharp package, which
// writes the PDF with the fonts embedded (PdfFont.cs finds their files).
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;

namespace PdfFileWriter
{
    public enum UnitOfMeasure { Inch, cm }

    public enum PaperType { Letter }

    public class SizeD
    {
        public SizeD(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class PdfRectangle
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
    }

    public class PdfDocument : IDisposable
    {
        private readonly string _fileName;
        internal readonly List<PdfPage> Pages = new List<PdfPage>();

        /// <summary>A document whose pages are width × height in the given unit.</summary>
        public PdfDocument(double width, double height, UnitOfMeasure unitOfMeasure)
        {
            ScaleFactor = unitOfMeasure == UnitOfMeasure.Inch ? 72.0 : 72.0 / 2.54;
            PageWidth = width * ScaleFactor;
            PageHeight = height * ScaleFactor;
        }

        /// <summary>A document of paper-sized pages that CreateFile() writes to fileName.</summary>
        public PdfDocument(PaperType paperType, bool landscape, UnitOfMeasure unitOfMeasure, string fileName)
            : this(PaperWidth(paperType, landscape), PaperHeight(paperType, landscape), UnitOfMeasure.Inch)
        {
            ScaleFactor = unitOfMeasure == UnitOfMeasure.Inch ? 72.0 : 72.0 / 2.54;
            _fileName = fileName;
        }

        /// <summary>Points (1/72 inch) per unit of measure.</summary>
        internal double ScaleFactor { get; private set; }
        internal double PageWidth { get; private set; }
        internal double PageHeight { get; private set; }

        /// <summary>True writes the page contents uncompressed, to be read in a text editor.</summary>
        public bool Debug { get; set; }

        public int PageCount
        {
            get { return Pages.Count; }
        }

        public PdfPage GetPage(int index)
        {
            return Pages[index];
        }

        internal static double PaperWidth(PaperType paperType, bool landscape)
        {
            return landscape ? 11.0 : 8.5;
        }

        internal static double PaperHeight(PaperType paperType, bool landscape)
        {
            return landscape ? 8.5 : 11.0;
        }

        public void CreateFile()
        {
            CreateFile(_fileName);
        }

        public void CreateFile(string fileName)
        {
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                pdf.Options.CompressContentStreams = !Debug;
                foreach (var page in Pages)
                {
                    var pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromPoint(page.Width);
                    pdfPage.Height = XUnit.FromPoint(page.Height);
                    using (var gfx = XGraphics.FromPdfPage(pdfPage))
                    {
                        foreach (var contents in page.Contents)
                        {
                            contents.Paint(new Painter(gfx, ScaleFactor, page.Height));
                        }
                    }
                }
                pdf.Save(fileName);
            }
        }

        public void Dispose()
        {
            Pages.Clear();
        }
    }

    public class PdfPage
    {
        internal readonly List<PdfContents> Contents = new List<PdfContents>();

        /// <summary>A page of the document's page size, added at the end of the document.</summary>
        public PdfPage(PdfDocument document)
        {
            Document = document;
            Width = document.PageWidth;
            Height = document.PageHeight;
            document.Pages.Add(this);
        }

        public PdfPage(PdfDocument document, PaperType paperType, bool landscape)
            : this(document)
        {
            Width = PdfDocument.PaperWidth(paperType, landscape) * 72.0;
            Height = PdfDocument.PaperHeight(paperType, landscape) * 72.0;
        }

        internal PdfDocument Document { get; private set; }
        /// <summary>Size in points.</summary>
        internal double Width { get; private set; }
        internal double Height { get; private set; }

        /// <summary>Adds a layer, e.g. one drawn once for every page, under the layers added later.</summary>
        public void AddContents(PdfContents contents)
        {
            Contents.Add(contents);
        }
    }
}
