using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfFileWriter;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Web.UI.DataVisualization.Charting;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Lays out a US Letter report in inches with the origin at the bottom-left corner, so y values
    /// shrink as content moves down the page. Set the properties, call CreateDocument, add items in
    /// reading order, then call WriteToFile. Every Add method draws at _currentPosY and then moves
    /// it down.
    /// </summary>
    public class PdfReport
    {
        #region Sizing Constants

        private const Double PageWidth = 8.5;
        private const Double PageHeight = 11;
        private const Double Margin = 0.75;
        private const Double HeadingHeight = 0.3;
        private const Int32 Header1Size = 18;
        private const Int32 Header3Size = 12;
        private const Int32 Header4Size = 10;
        private const Int32 TableFontSize = 10;
        private const Int32 NoteFontSize = 9;
        private const Double TableCellMargin = 0.04;
        private const Double TableAddCellSideMargin = 0.02;
        private const Double TableLineWidth = 0.01;
        private const String CopyrightSymbol = "©";

        #endregion

        #region Members

        private PdfContents _baseContents;

        /// <summary>
        /// Content layer of the current page. NewPage replaces it, so items added later always go
        /// onto the newest page.
        /// </summary>
        public PdfContents Contents;

        private PdfDocument _document;
        private PdfFont _fontBold;
        private PdfFont _fontNormal;
        private PdfFont _fontItalic;
        private PdfFont _fontBoldItalic;

        private Double _footerHeight;
        public Boolean IsBaseSpace;

        /// <summary>
        /// Default only; CreateDocument overwrites it before the cover page is drawn.
        /// </summary>
        private Color _colorRalnedex = Color.FromArgb(230, 159, 0);

        /// <summary>
        /// Vertical drawing cursor in inches from the bottom edge. Each Add method reads it and
        /// lowers it; NewPage resets it to just below the heading band.
        /// </summary>
        private Double _currentPosY;
        /// <summary>
        /// Starts at 1 so the cover page takes page 1 and the first content page is numbered 2.
        /// </summary>
        private Int32 _pageNumber = 1;

        #endregion

        #region Properties

        public String Title { get; set; }
        public String Subtitle { get; set; }
        public String Workflow { get; set; }
        public String AnalysisName { get; set; }
        public String AnalysisSoftwareVersion { get; set; }
        public String AppName { get; set; }
        public String AppVersion { get; set; }
        
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public PdfReport()
        {
        }

        /// <summary>
        /// Constructor used to create a PDF with a title only
        /// </summary>
        /// <param name="title"></param>
        public PdfReport(String title)
        {
            Title = title;
        }

        /// <summary>
        /// Constructor used to create a PDF with a title and subtitle
        /// </summary>
        /// <param name="title"></param>
        /// <param name="subtitle"></param>
        public PdfReport(String title, String subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        /// <summary>
        /// Constructor used to create a PDF with a title, subtitle and workflow
        /// </summary>
        /// <param name="title"></param>
        /// <param name="subtitle"></param>
        /// <param name="workflow"></param>
        public PdfReport(String title, String subtitle, String workflow)
        {
            Title = title;
            Subtitle = subtitle;
            Workflow = workflow;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates the PDF document, using the properties that were set
        /// </summary>
        public void CreateDocument()
        {
            // Create the document
            _document = new PdfDocument(PageWidth, PageHeight, UnitOfMeasure.Inch) { Debug = false };
            // Fonts must exist before CreateBaseContents runs, because the footer text is measured
            // and drawn with _fontNormal.
            DefineFontResources(_document);

            // create and draw base contents for all pages
            _baseContents = CreateBaseContents(_document);

            // Added to match settings of other Workflows
            _colorRalnedex = Color.FromArgb(WorkflowReportGenerator.CoverPageTitleColor[0], WorkflowReportGenerator.CoverPageTitleColor[1], WorkflowReportGenerator.CoverPageTitleColor[2]);

            // add a title page
            AddCoverPage();

            // add the first content page
            NewPage();
        }

        /// <summary>
        /// Adds the cover page to the document
        /// </summary>
        private void AddCoverPage()
        {
            var pageNumber = _pageNumber++;
            var contents = AddPageToDocument(pageNumber);

            // Saves the state so the title colour set below is undone by the RestoreGraphicsState
            // after the title.
            contents.SaveGraphicsState();

            // logo
            var assembly = Assembly.GetExecutingAssembly();
            var imageStream = assembly.GetManifestResourceStream("Ralnedex.SecondaryAnalysis.Reporting.Images.RALNEDEX_LOGO_RGB_new.jpg");

            SizeD imageSize = null;
            if (imageStream != null)
            {
                var image = new PdfImage(_document, imageStream);

                imageSize = image.ImageSize(3.0, 3.0);
                var x = (PageWidth - imageSize.Width) / 2.0;
                var y = (PageHeight - Margin - HeadingHeight - imageSize.Height - 2.0);
                contents.DrawImage(image, x, y, imageSize.Width, imageSize.Height);
            }

            // title
            contents.SetColorNonStroking(_colorRalnedex);
            if (!String.IsNullOrEmpty(Title))
            {
                // The title's height depends on the logo size: a larger logo pushes the title
                // further down the page.
                contents.DrawText(_fontBold, 20, PageWidth / 2, 10.25 - imageSize.Height - 4, TextJustify.Center, Title);
            }

            contents.RestoreGraphicsState();

            // subtitle
            _currentPosY = 4.25;
            if (!String.IsNullOrEmpty(Subtitle))
            {
                contents.SetColorNonStroking(Color.Black);
                Int32 linesOffset = 0;
                // 7.0 is the printable width (8.5 - 2 × 0.75). Longer subtitles are wrapped into
                // centred lines spaced one LineSpacing(18) apart.
                if (_fontNormal.TextWidth(18, Subtitle) > 7.0) // need to break up lines
                {
                    TextBox textBox = new TextBox(7.0);
                    textBox.AddText(_fontNormal, 18, Subtitle + "\n");
                    var iter = textBox.GetEnumerator();
                    var next = iter.MoveNext();
                    while (next)
                    {
                        // Each wrapped line is drawn centred on its own; only the first segment of
                        // each line is used.
                        contents.DrawText(_fontNormal, 18, PageWidth / 2, _currentPosY - (_fontNormal.LineSpacing(18)) * ((Double)linesOffset), TextJustify.Center,iter.Current.SegArray[0].Text);
                        linesOffset++;
                        next = iter.MoveNext();
                    }
                }
                else
                {
                    contents.DrawText(_fontNormal, 18, PageWidth / 2, _currentPosY, TextJustify.Center, Subtitle);
                    linesOffset = 1;
                }
                // account for lines
                _currentPosY -= (_fontNormal.LineSpacing(18)) * ((Double) linesOffset);
            }

            // Adds four 12-point lines of space between the subtitle block and the analysis
            // details.
            AddSpace(4);

            if (!String.IsNullOrEmpty(AnalysisName))
            {
                String fullName = String.Format("Analysis Name: {0}", AnalysisName);
                Int32 linesOffset = 0;
                if (_fontNormal.TextWidth(12, fullName) > 7.0) // need to break up lines
                {
                    TextBox textBox = new TextBox(7.0);
                    textBox.AddText(_fontNormal, 12, fullName + "\n");
                    var iter = textBox.GetEnumerator();
                    var next = iter.MoveNext();
                    while (next)
                    {
                        contents.DrawText(_fontNormal, 12, PageWidth / 2, _currentPosY - (_fontNormal.LineSpacing(12)) * (Double)linesOffset, TextJustify.Center, iter.Current.SegArray[0].Text);
                        linesOffset++;
                        next = iter.MoveNext();
                    }
                }
                else
                {
                    contents.DrawText(_fontNormal, 12, PageWidth / 2, _currentPosY, TextJustify.Center, fullName);
                    linesOffset = 1;
                }
                // The extra 0.5 leaves half a blank line before the date.
                _currentPosY -= _fontNormal.LineSpacing(12) * ((Double)linesOffset + 0.5);
            }

            else if (!String.IsNullOrEmpty(Workflow))
            {
                contents.DrawText(_fontNormal, 12, PageWidth / 2, _currentPosY, TextJustify.Center, String.Format("Workflow: {0}", Workflow));
                _currentPosY -= _fontNormal.LineSpacing(12) * 1.5;
            }

            // date
            String date = IsBaseSpace ? String.Format("{0} (UTC)", DateTime.UtcNow.ToString(CultureInfo.InvariantCulture)) : String.Format("{0}", DateTime.Now.ToString(CultureInfo.InvariantCulture));
            contents.DrawText(_fontNormal, 12, PageWidth / 2, _currentPosY, TextJustify.Center, String.Format("Report Date: {0}", date));
            _currentPosY -= _fontNormal.LineSpacing(12) * 1.5;
        }

        /// <summary>
        /// Adds a new page to the document
        /// </summary>
        public void NewPage()
        {
            Contents = AddPageToDocument(_pageNumber++);
            // Content starts below the top margin and the heading band that holds the page title
            // and logo.
            _currentPosY = PageHeight - Margin - HeadingHeight;
        }

        /// <summary>
        /// Writes the document out to the specified file
        /// </summary>
        /// <param name="outputFile">file to write the document to</param>
        public void WriteToFile(String outputFile)
        {
            _document.CreateFile(outputFile);
        }

        /// <summary>
        /// Defines the fonts to use in the document
        /// </summary>
        /// <param name="document"></param>
        private void DefineFontResources(PdfDocument document)
        {
            var fontCollection = new System.Drawing.Text.InstalledFontCollection();
            var fonts = from x in fontCollection.Families
                        orderby x.Name
                        select x;
            var bitstream = fonts.Any(x => x.Name == "Bitstream Vera Sans");
            var dejavu = fonts.Any(x => x.Name == "DejaVu Sans");
            // Outside Mono the first family is always used, whether or not it is installed. Under
            // Mono it is used if present, otherwise the second family. With neither installed the
            // report cannot be built.
            if (!Utilities.IsThisMono() || bitstream)
            {
                _fontNormal = new PdfFont(document, "Bitstream Vera Sans", FontStyle.Regular, true);
                _fontBold = new PdfFont(document, "Bitstream Vera Sans", FontStyle.Bold, true);
                _fontItalic = new PdfFont(document, "Bitstream Vera Sans", FontStyle.Italic, true);
                _fontBoldItalic = new PdfFont(document, "Bitstream Vera Sans", FontStyle.Bold | FontStyle.Italic, true);
            }
            else if (dejavu)
            {
                _fontNormal = new PdfFont(document, "DejaVu Sans", FontStyle.Regular, true);
                _fontBold = new PdfFont(document, "DejaVu Sans", FontStyle.Bold, true);
                _fontItalic = new PdfFont(document, "DejaVu Sans", FontStyle.Italic, true);
                _fontBoldItalic = new PdfFont(document, "DejaVu Sans", FontStyle.Bold | FontStyle.Italic, true);
            }
            else
            {
                throw new ApplicationException("Could not generate the PDF document because neither 'Bitstream Vera Sans' nor 'DejaVu Sans' were installed.");
            }
        }
        
        /// <summary>
        /// Creates the static content items for each page.
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private PdfContents CreateBaseContents(PdfDocument document)
        {
            PdfContents baseContents = new PdfContents(document);
            baseContents.SaveGraphicsState();
            baseContents.SetColorNonStroking(Color.Black);

            // footer text
            baseContents.DrawText(
                _fontNormal,
                8.0,
                Margin,
                Margin + _fontNormal.CapHeight(8.0),
                TextJustify.Left,
                String.Format("{0} {1} Ralnedex, Inc. All rights reserved.", CopyrightSymbol, DateTime.Today.Year));

            // The second footer line, one 10-point line spacing lower, shows either the analysis
            // software version or the app name and version. Missing values print as "unknown".
            if (!IsBaseSpace)
            {
                baseContents.DrawText(
                    _fontNormal,
                    8.0,
                    Margin,
                    Margin - _fontNormal.LineSpacing(10) + _fontNormal.CapHeight(8.0),
                    TextJustify.Left,
                    String.Format(@"Analysis software version: {0}", String.IsNullOrEmpty(AnalysisSoftwareVersion) ? "unknown" : AnalysisSoftwareVersion));
            }
            else
            {
                baseContents.DrawText(
                    _fontNormal,
                    8.0,
                    Margin,
                    Margin - _fontNormal.LineSpacing(10) + _fontNormal.CapHeight(8.0),
                    TextJustify.Left,
                    String.Format(@"{0}, Version {1}", string.IsNullOrEmpty(AppName) ? "Application Name unknown" : AppName, string.IsNullOrEmpty(AppVersion) ? "unknown" : AppVersion));
            }
            
            baseContents.RestoreGraphicsState();

            // Height reserved above the bottom margin for the two footer lines. CheckPageContent
            // and the table splitter both keep content above it.
            _footerHeight = _fontNormal.LineSpacing(10.0) + _fontNormal.CapHeight(8.0);

            return baseContents;
        }

        /// <summary>
        /// Adds a new page to the document
        /// </summary>
        /// <param name="pageNo">page number</param>
        /// <returns></returns>
        private PdfContents AddPageToDocument(Int32 pageNo)
        {
            PdfPage page = new PdfPage(_document);

            // add the base layout of the page
            page.AddContents(_baseContents);

            // add a new layer for this page (used to hold page content for the current page)
            PdfContents contents = new PdfContents(page);

            // add the footer/header content
            if (pageNo > 1)
            {
                contents.SaveGraphicsState();
                contents.SetColorNonStroking(Color.Black);

                // header text
                if (!String.IsNullOrEmpty(Title))
                {
                contents.DrawText(
                    _fontNormal,
                    10.0,
                    Margin,
                    PageHeight - Margin - _fontNormal.CapHeight(10.0),
                    TextJustify.Left,
                    Title);
                }

                // page number
                contents.DrawText(
                    _fontNormal,
                    8.0,
                    PageWidth - Margin,
                    Margin + _fontNormal.CapHeight(8.0),
                    TextJustify.Right,
                    String.Format("Page {0}", pageNo));
                contents.RestoreGraphicsState();

                // logo
                Assembly assembly = Assembly.GetExecutingAssembly();
                Stream imageStream = assembly.GetManifestResourceStream("Ralnedex.SecondaryAnalysis.Reporting.Images.RALNEDEX_LOGO_RGB_new.jpg");

                if (imageStream != null)
                {
                    PdfImage image = new PdfImage(_document, imageStream);
                    contents.SaveGraphicsState();
                    SizeD imageSize = image.ImageSize(1.0, 1.0);
                    Double x = (PageWidth - Margin) - imageSize.Width;
                    // The logo's bottom edge sits on the top margin line, so it is drawn inside
                    // the top margin, right-aligned to the right margin.
                    contents.DrawImage(image, x, PageHeight - Margin, imageSize.Width, imageSize.Height);
                }

                contents.RestoreGraphicsState();
            }

            return contents;
        }

        /// <summary>
        /// Adds a section header
        /// </summary>
        /// <param name="title">section header title</param>
        public void AddSectionTitle(String title)
        {
            // check that there is space left in the current section
            CheckPageContent(_fontBold.LineSpacing(12.0));

            Contents.SaveGraphicsState();
            Contents.SetColorNonStroking(Color.Black);
            Contents.DrawText(
                _fontBold,
                12.0,
                Margin,
                _currentPosY - _fontBold.CapHeight(12.0) - _fontBold.LineSpacing(12.0) * 0.5,
                TextJustify.Left,
                title);

            Contents.RestoreGraphicsState();

            // Moves the cursor down 1.5 lines: half a line above the text, one line for the text
            // itself.
            _currentPosY -= _fontBold.LineSpacing(12.0) * 1.5;
        }

        /// <summary>
        /// Adds a subsection header
        /// </summary>
        /// <param name="title">subsection header title</param>
        public void AddSubsectionTitle(String title)
        {
            // check that there is space left in the current section
            CheckPageContent(_fontBold.LineSpacing(10.0));

            Contents.SaveGraphicsState();
            Contents.SetColorNonStroking(Color.Black);
            Contents.DrawText(
                _fontBold,
                10.0,
                Margin,
                _currentPosY - _fontBold.CapHeight(10.0) - _fontBold.LineSpacing(10.0) * 0.5,
                TextJustify.Left,
                title);

            Contents.RestoreGraphicsState();

            _currentPosY -= _fontBold.LineSpacing(10.0) * 1.5;
        }

        /// <summary>
        /// Adds a note
        /// </summary>
        /// <param name="note"></param>
        public void AddNote(String note)
        {
            Contents.SaveGraphicsState();
            Contents.SetColorNonStroking(Color.Black);

            // add note text
            TextBox tbNote = new TextBox(7.0);
            // The trailing newline ends the paragraph, so the box includes the height of its last
            // line.
            tbNote.AddText(_fontNormal, NoteFontSize, note + "\n");

            // DrawText moves _currentPosY down through the ref argument as the lines are laid out,
            // so the cursor ends below the note. Twice the box height is given as room for the
            // lines.
            Contents.DrawText(Margin, ref _currentPosY, _currentPosY - tbNote.BoxHeight * 2, 0, tbNote);

            Contents.RestoreGraphicsState();
        }

        /// <summary>
        /// Adds normal text value to the document
        /// </summary>
        /// <param name="textEntry"></param>
        public void AddTextEntry(String textEntry)
        {
            Contents.SaveGraphicsState();
            Contents.SetColorNonStroking(Color.Black);

            TextBox tbNote = new TextBox(7.0);
            // Unlike AddNote, no trailing newline is added here.
            tbNote.AddText(_fontNormal, 9.0, textEntry);

            Contents.DrawText(Margin, ref _currentPosY, tbNote.BoxHeight, 0, tbNote);

            Contents.RestoreGraphicsState();
            _currentPosY -= tbNote.BoxHeight;
        }

        /// <summary>
        /// Adds one line of vertical space
        /// </summary>
        public void AddSpace()
        {
            _currentPosY -= _fontNormal.LineSpacing(12.0);
        }

        /// <summary>
        /// Adds the given number of 12-point lines; zero or a negative count changes nothing.
        /// </summary>
        public void AddSpace(Int32 spaces)
        {
            while (spaces-- > 0)
            {
                _currentPosY -= _fontNormal.LineSpacing(12.0);
            }
        }

        /// <summary>
        /// Adds an image to the document from a file path.
        /// </summary>
        /// <param name="src">file path to the image</param>
        public void AddImage(String src)
        {
            Double width = 0.0;
            Double height = 0.0;

            if (File.Exists(src))
            {
                // get the image at the source so we can size it appropriately for the report by setting the height
                System.Drawing.Image image = System.Drawing.Image.FromFile(src);

                // could not find a way to get the images resolution and size for a better fit
                height = (Double)image.Height / 96.0;
                width = (Double)image.Width / 96.0;
                
                image.Dispose();
            }

            // A missing file leaves width and height at 0; the overload below then only logs to
            // the console.
            AddImage(src, width, height);
        }

        /// <summary>
        /// Adds System.Web.UI.DataVisualization.Charting.Chart Object to the document.
        /// </summary>
        /// <param name="chart">Chart object to render on the report</param>
        public void AddImage(Chart chart)
        {
            Double width = 0.0;
            Double height = 0.0;

            if (chart != null)
            {
                // Chart sizes are read as pixels at 96 per inch, as for image files.
                height = (Double)chart.Height.Value / 96.0;
                width = (Double)chart.Width.Value / 96.0;
            }
            AddImage(chart,width, height);
        }

        /// <summary>
        /// Adds an image to the document with the specified width and height
        /// </summary>
        /// <param name="src">image source (file path)</param>
        /// <param name="width">width in inches</param>
        /// <param name="height">height in inches</param>
        public void AddImage(String src, Double width, Double height)
        {
            if (File.Exists(src))
            {
                PdfImage pdfImage = new PdfImage(_document, src);
                Contents.SaveGraphicsState();

                // Limits the image to the area inside the margins (7 × 9.5 inches).
                // CheckPageContent runs after sizing, so a page break is based on the size
                // actually drawn.
                SizeD imageSize = pdfImage.ImageSize(Math.Min(width, PageWidth - Margin * 2), Math.Min(height, PageHeight - Margin * 2));
                CheckPageContent(imageSize.Height);

                // DrawImage takes the bottom-left corner, so the image hangs down from the cursor.
                Double y = _currentPosY - imageSize.Height;
                Contents.DrawImage(pdfImage, Margin, y, imageSize.Width, imageSize.Height);

                Contents.RestoreGraphicsState();
                _currentPosY -= imageSize.Height;
            }
            else
            {
                Console.WriteLine("Cannot find image \"" + src + "\" to add to PDF");
            }
        }

        /// <summary>
        /// Adds a Chart control to the report with the specified width and Height
        /// </summary>
        /// <param name="chart">Chart Object</param>
        /// <param name="width">width in inches</param>
        /// <param name="height">height in inches</param>
        public void AddImage(Chart chart, Double width, Double height)
        {
            if (chart != null)
            {
                Contents.SaveGraphicsState();
                MemoryStream stream = new MemoryStream();
                // The chart is rendered to JPEG in memory and embedded from that stream.
                chart.SaveImage(stream, ChartImageFormat.Jpeg);
                PdfImage pdfImage = new PdfImage(_document, stream);
                SizeD imageSize = pdfImage.ImageSize(Math.Min(width, PageWidth - Margin * 2), Math.Min(height, PageHeight - Margin * 2));
                CheckPageContent(imageSize.Height);

                Double y = _currentPosY - imageSize.Height;
                Contents.DrawImage(pdfImage, Margin, y, imageSize.Width, imageSize.Height);

                Contents.RestoreGraphicsState();
                _currentPosY -= imageSize.Height;
            }

        }

        /// <summary>
        /// Adds a table to the document
        /// </summary>
        /// <param name="headers">an array of table headers</param>
        /// <param name="rowData">list of row data. where each row is a string of array data</param>
        public void AddTable(String[] headers, List<String[]> rowData)
        {
            #region Compute height of the table

            Double linespacing = _fontNormal.LineSpacing(TableFontSize);
            Int32 tableHeaderLines = 0;
            Int32 tableBodyLines = 0;
            // pad the row spacing since the given linespacing
            // doesn't account for all text values (ie. A, H, I)
            var rowSpacing = linespacing + 0.08;
            var tableHeaderHeight = 0.0;
            var tableBodyHeight = 0.0;

            if (headers != null && headers.Length > 0)
            {
                tableHeaderHeight += rowSpacing;
            }
            if (rowData != null && rowData.Count > 0)
            {
                tableBodyHeight += rowSpacing * rowData.Count;
            }
            if (headers != null && headers.Length > 0)
            {
               // Counts header lines beyond the first, which rowSpacing already covers. For
               // example, "Read\nCount" gives 2 segments and so adds 1 extra line.
               tableHeaderLines = 1; 
               for (int i = 0; i < headers.Length; i++)
               {
                   String[] segments = headers[i].Split('\n');
                   tableHeaderLines = Math.Max(tableHeaderLines, segments.Length);
               }
               tableHeaderLines--;
            }

            tableHeaderHeight += linespacing * tableHeaderLines;

            // rowData must not be null, because it is enumerated here without a check.
            foreach (String[] row in rowData)
            {
                Int32 rowNewlines = 1;
                for (var i = 0; i < row.Length; i++)
                {
                    if (row[i] != null)
                    {
                        String[] segments = row[i].Split('\n');
                        rowNewlines = Math.Max(rowNewlines, segments.Length);
                    }
                }

                // Only rows with embedded newlines add height, e.g. a cell of "a\nb\nc" adds 2 ×
                // linespacing.
                if (--rowNewlines > 0)
                {
                    tableBodyLines += rowNewlines;
                }
            }

            tableBodyHeight += linespacing * tableBodyLines;

            #endregion

            // Tables taller than 9.5 inches (the full height inside the margins) are cut into
            // page-sized chunks. Each chunk is drawn as its own table with the header repeated.
            // Shorter tables are moved whole to a new page if they do not fit.
            if ((tableHeaderHeight + tableBodyHeight) > 9.5)
            {
                var tableRowData = splitTableBody(rowData, tableHeaderHeight, rowSpacing, linespacing, (_currentPosY - Margin - _footerHeight));
                foreach (var rows in tableRowData)
                {
                    DrawTable(headers, rows, tableHeaderHeight);
                }
            }
            else
            {
                DrawTable(headers, rowData, tableHeaderHeight);
            }
        }
        /// <summary>
        /// splitTableBody splits the data of the large table into smaller chunks based on the needed space. 
        /// This function helps to fit maximum data on a page
        /// </summary>
        /// <param name="rowData"></param>
        /// <param name="tableHeaderHeight"></param>
        /// <param name="rowHeight"></param>
        /// <param name="LineSpacing"></param>
        /// <param name="currentEmptyHeight"></param>
        /// <returns></returns>
        private List<List<String[]>> splitTableBody(List<String[]> rowData, Double tableHeaderHeight, Double rowHeight, Double LineSpacing, Double currentEmptyHeight)
        {
            List<List<String[]>> returnList = new List<List<String[]>>();
            Double lineHeight = tableHeaderHeight;
            // 9.2 leaves a little slack below the 9.5-inch content height, on top of the footer
            // height.
            Double maximumHeight = 9.2 - _footerHeight;
            // The first chunk is sized to fill the space left on the current page. If fewer than
            // five rows' worth of space is left, it is sized for a full page instead, and
            // DrawTable then starts a new page for it.
            Double minimumHeight = currentEmptyHeight;
            if (minimumHeight < (5 * rowHeight))
            {
                minimumHeight = maximumHeight;
            }

            List<String[]> newList = new List<String[]>();

            foreach (var row in rowData)
            {
                int rowNewlines = 1;
                for (var i = 0; i < row.Length; i++)
                {
                    if (row[i] != null)
                    {
                        String[] segments = row[i].Split('\n');
                        rowNewlines = Math.Max(rowNewlines, segments.Length);
                    }
                }
                // Row height is rowHeight plus one line spacing for each line beyond the first.
                // This must match the calculation in AddTable and DrawTable, or chunks would
                // overflow the page.
                --rowNewlines;
                double rowSpaceNeeded = rowHeight;
                if (rowNewlines > 0)
                {
                    rowSpaceNeeded += rowNewlines * LineSpacing;
                }
                // When the next row would go past the limit, the current chunk is closed and a new
                // one starts with the header height already counted. Every later chunk uses the
                // full page height.
                if ((lineHeight + rowSpaceNeeded) > minimumHeight)
                {
                    returnList.Add(newList);
                    newList = new List<string[]>();
                    lineHeight = tableHeaderHeight;
                    minimumHeight = maximumHeight;
                }
                newList.Add(row);
                lineHeight += rowSpaceNeeded;
            }
            // Adds the last partly filled chunk; an empty rowData gives an empty list.
            if (newList.Count > 0)
            {
                returnList.Add(newList);
            }

            return returnList;
        }

        /// <summary>
        /// Adds a table to the document
        /// </summary>
        /// <param name="headers">an array of table headers</param>
        /// <param name="rowData">list of row data. where each row is a string of array data</param>
        private void DrawTable(String[] headers, List<String[]> rowData, Double tableHeaderHeight)
        {
            Double linespacing = _fontNormal.LineSpacing(TableFontSize);
            Double descent = _fontNormal.Descent(TableFontSize);
            // pad the row spacing since the given linespacing
            // doesn't account for all text values (ie. A, H, I)
            Double rowSpacing = linespacing + 0.08;

            // Get Table Columns
            Double[] columnWidths = CalculateColumnWidths(headers, rowData, TableFontSize);
            List<Double> dblColumns = new List<Double>();
            // columns holds the left text x of each column. Each boundary adds the cell padding on
            // both sides of the gridline, e.g. with padding 0.06 the column x values are 0.06,
            // then 0.06 + w0 + 0.12, and so on.
            Double columnWidth = TableCellMargin + TableAddCellSideMargin;
            dblColumns.Add(columnWidth);
            for (int i = 0; i < columnWidths.Length - 1; i++)
            {
                columnWidth += columnWidths[i] + ((TableCellMargin + TableAddCellSideMargin) * 2); // add 2 for padding for Vertical Gridlines
                dblColumns.Add(columnWidth);
            }

            Double[] columns = dblColumns.ToArray();

            // Calculate Table Size
            Double tableWidth = columnWidth + TableCellMargin + TableAddCellSideMargin + columnWidths[columnWidths.Length - 1];
            Double tableHeight;
            Double tableBodyHeight = 0;
            Int32 tableBodyLines = 0;
            if (rowData != null && rowData.Count > 0)
            {
                tableBodyHeight += rowSpacing * rowData.Count;
            }

            foreach (String[] row in rowData)
            {
                Int32 rowNewlines = 1;
                for (var i = 0; i < row.Length; i++)
                {
                    if (row[i] != null)
                    {
                        String[] segments = row[i].Split('\n');
                        rowNewlines = Math.Max(rowNewlines, segments.Length);
                    }
                }
                rowNewlines--;
                if (rowNewlines > 0)
                {
                    tableBodyLines += rowNewlines;
                }
            }
            tableBodyHeight += linespacing * tableBodyLines;

            // Size the table
            tableHeight = tableHeaderHeight + tableBodyHeight;
            // Measured again for this chunk, so a page break happens before the translation below
            // fixes the table's position.
            CheckPageContent(tableHeight);

            // save the context before we translate the y coord for drawing the table
            Contents.SaveGraphicsState();

            // thin spacing between lines
            Contents.SetLineWidth(TableLineWidth);

            // draw the table text
            Contents.Translate(Margin, _currentPosY - tableHeight);

            // draw column headers
            Double ypos;
            if (headers != null && headers.Length > 0)
            {
                Contents.SaveGraphicsState();
                Contents.SetColorNonStroking(Color.LightGray);
                // A white stroke keeps the grey header fill from drawing a darker border over the
                // table outline.
                Contents.SetColorStroking(Color.White);
                Contents.DrawRectangle(0.0, tableHeight - tableHeaderHeight, tableWidth, tableHeaderHeight, PaintOp.CloseFillStroke);
                Contents.RestoreGraphicsState();

                // draw header text
                ypos = tableHeight - rowSpacing + TableCellMargin + descent;
                for (int i = 0; i < headers.Length; i++)
                {
                    String[] segments = headers[i].Split('\n');
                    Double ytextpos = ypos;
                    foreach (String segment in segments)
                    {
                        Contents.DrawText(_fontNormal, TableFontSize, columns[i], ytextpos, TextJustify.Left, segment);
                        ytextpos -= linespacing;
                    }
                }

                // Moves ypos to the bottom edge of the header band, where the first body row
                // starts.
                ypos -= TableCellMargin + descent + tableHeaderHeight - rowSpacing;
            }
            else
            {
                // With no header, the body starts at the top edge of the table.
                ypos = tableHeight;
            }

            //Draw Table
            Contents.DrawRectangle(0.0, 0.0, tableWidth, tableHeight, PaintOp.CloseStroke);
            for (int i = 1; i < columns.Length; i++)
            {
                // Vertical gridlines sit halfway into the padding between columns. The first
                // column has none, because its left side is the outer rectangle.
                Contents.DrawLine(columns[i] - TableCellMargin - TableAddCellSideMargin, tableHeight, columns[i] - TableCellMargin - TableAddCellSideMargin, 0.0);
            }
                
                // draw table rows
            foreach (String[] row in rowData)
            {
                // Skips the separator when the row starts at the top edge, where the outline
                // rectangle already draws a line.
                if (ypos != tableHeight)
                {
                    Contents.DrawLine(0.0, ypos, tableWidth, ypos);
                }
                // Moves from the row's top line down to the baseline of its first text line.
                ypos -= rowSpacing - TableCellMargin - descent;

                Int32 rowNewlines = 1;
                for (var i = 0; i < row.Length; i++)
                {
                    if (row[i] != null)
                    {
                        String[] segments = row[i].Split('\n');
                        rowNewlines = Math.Max(rowNewlines, segments.Length);

                        Double ytextpos = ypos;
                        foreach (String segment in segments)
                        {
                            Contents.DrawText(_fontNormal, TableFontSize, columns[i], ytextpos, TextJustify.Left, segment);
                            ytextpos -= linespacing;
                        }
                    }
                }
                rowNewlines--;
                // Moves from the first text baseline to the row's bottom line, adding one line
                // spacing for each extra line in the tallest cell.
                ypos -= TableCellMargin + descent + (rowNewlines * linespacing);

            }

            // restore graphics state
            Contents.RestoreGraphicsState();

            // update the current position
            _currentPosY -= tableHeight + linespacing/2;
        }

        /// <summary>
        /// Calculates the width of the table columns
        /// </summary>
        /// <param name="headers">an array of table headers</param>
        /// <param name="rowData">list of row data where each row is a string of array data</param>
        /// <param name="fontSize">font size in use</param>
        /// <returns>an array of the widths of the table columns</returns>
        private Double[] CalculateColumnWidths(String[] headers, List<String[]> rowData, Double fontSize)
        {
            Double[] columnWidths = null;

            if (headers != null && headers.Length > 0)
            {
                columnWidths = new Double[headers.Length];

                for (Int32 j = 0; j < headers.Length; j++)
                {
                    if (!String.IsNullOrEmpty(headers[j]))
                    {
                        String[] segments = headers[j].Split('\n');
                        foreach (String segment in segments)
                        {
                            columnWidths[j] = Math.Max(columnWidths[j], _fontNormal.TextWidth(fontSize, segment));
                        }
                    }
                }
            }
            // With no headers, the column count comes from the first row. rowData must not be
            // null.
            foreach (String[] row in rowData)
            {
                if (columnWidths == null)
                {
                    columnWidths = new Double[row.Length];
                }

                for (Int32 j = 0; j < row.Length; j++)
                {
                    if (!String.IsNullOrEmpty(row[j]))
                    {
                        String[] segments = row[j].Split('\n');
                        foreach (String segment in segments)
                        {
                            columnWidths[j] = Math.Max(columnWidths[j], _fontNormal.TextWidth(fontSize, segment));
                        }
                    }
                }
            }
            return columnWidths;
        }

        /// <summary>
        /// Checks to see if there is enough content on the rest of the current page. If not, starts a new page.
        /// </summary>
        /// <param name="height"></param>
        private void CheckPageContent(Double height)
        {
            // Starts a new page when the item would reach into the footer area. An item taller
            // than a whole page is still drawn on the new page.
            if (_currentPosY - height < Margin + _footerHeight)
            {
                NewPage();
            }
        }

        #endregion
    }
}
