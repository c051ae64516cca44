using PdfFileWriter;
using ServiceStack.Text;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace ModuleCommon
{
    /// <summary>
    /// Wrapper class for PDF generation
    /// </summary>
    public class PdfGenerator
    {
        private PdfDocument _document;
        private PdfPage _currentPage;
        private PdfContents _currentContents;
        private PdfFont _currentFont;
        private PdfFont _defaultRegularFont;
        private PdfFont _defaultBoldFont;
        private string _documentLocation;     

        /// <summary>
        /// Gets document destination path
        /// </summary>
        public string DocumentLocation
        {
            get
            {
                return _documentLocation;
            }
            private set
            {
                // Null or empty values are ignored, so the constructor's check is the only place
                // an empty path is rejected.
                if (!String.IsNullOrEmpty(value))
                    _documentLocation = value;
            }
        }


        private string _defaultFontFamily = "Arial";

        /// <summary>
        /// Initializes a new instance of <see cref="PdfGenerator"/> class.
        /// </summary>
        /// <param name="documentLocation">Destination path for the generated pdf file.</param>
        public PdfGenerator(string documentLocation)
        {
            if (String.IsNullOrEmpty(documentLocation))
                throw new ArgumentException("Document location path must be specified.");

            DocumentLocation = documentLocation;
            // Only the folder part of the path is created here, so the PDF file itself can be
            // written into it later by WritePdfToDisk.
            var documentFolder = new FileInfo(documentLocation).DirectoryName;

            if (documentFolder != null && !Directory.Exists(documentFolder))
                Directory.CreateDirectory(documentFolder);

            // Letter paper in centimetres, so every position passed to this class is in cm,
            // measured from the bottom-left corner.
            _document = new PdfDocument(PaperType.Letter, false, UnitOfMeasure.cm, DocumentLocation);
            DefineDefaultFonts();

            SetCurrentFont(_defaultRegularFont);
            // The generator always starts with one page, so the drawing methods can be called
            // right after construction.
            AddPage();
        }

        /// <summary>
        /// Changes the current font to use when drawing page elements
        /// </summary>
        /// <param name="font">The desired <see cref="PdfFont"/> to apply</param>
        public void SetCurrentFont(PdfFont font)
        {
            // A null font falls back to the default regular Arial, so _currentFont is never null
            // once the constructor finishes.
            _currentFont = font ?? _defaultRegularFont;
        }

        /// <summary>
        /// Adds a header to current page
        /// </summary>
        /// <param name="header">Header configuration</param>
        public void WritePageHeader(PdfTextElement header)
        {
            // Falls back to the current font when the header has no font of its own.
            _currentContents.DrawText(header.Font ?? _currentFont, header.Size, header.PositionX, header.PositionY, header.Color, header.Text);
        }

        /// <summary>
        /// Draws a group of text elements to the current page
        /// </summary>
        public void DrawTextBlockSection(List<PdfTextElement> textElements, double lineWidth)
        {
            if (textElements != null)
            {
                if (textElements.Count > 0)
                {
                    // The line width and colours are set on the contents before the text is drawn,
                    // and they persist for later drawing on the same contents.
                    _currentContents.SetLineWidth(lineWidth);
                    _currentContents.SetColorStroking(Color.FromArgb(229, 229, 229));
                    _currentContents.SetColorNonStroking(Color.FromArgb(250, 250, 250));

                    foreach (var element in textElements)
                        _currentContents.DrawText(element.Font ?? _currentFont, element.Size, element.PositionX, element.PositionY, element.Color, element.Text);
                }
            }
        }

        /// <summary>
        /// Draws a png image on the current page
        /// </summary>
        /// <param name="sourceImagePath">Png file path</param>
        /// <param name="posX">Starting X position for drawing the png</param>
        /// <param name="posY">Starting Y position for drawing the png</param>
        public void DrawLog(string sourceImagePath, double posX, double posY, double width = 2.5, double height = 0.5)
        {
            if (!String.IsNullOrEmpty(sourceImagePath))
            {
                if (File.Exists(sourceImagePath))
                {
                    var imageLogo = new PdfImage(_document, sourceImagePath, null);
                    _currentContents.DrawImage(imageLogo, posX, posY, width, height);
                }
            }
        }

        /// <summary>
        /// Draws the right bottom corner footer on all document pages
        /// </summary>
        public void WriteFooterOnAllPages(string[] footerStrings, double posX, double size = 8.0, double lineSpacing = 0.7, bool addPageNumbers = true)
        {
            var textElements = new List<PdfTextElement>();

            if (footerStrings != null)
            {
                double posY = 0.8;
                // Positions at or below 0 and at or above 20 cm are replaced by 0.35 cm, which
                // keeps the footer on a Letter page about 21.6 cm wide.
                posX = posX <= 0.0 || posX >= 20.0 ? 0.35 : posX;

                // Lines are laid out from the last string upward, starting at 0.8 cm, so the last
                // string sits at the bottom. For example, with three strings and 0.7 spacing, Y is
                // 0.8, 1.5 and 2.2 cm.
                for (int i = footerStrings.Length - 1; i >= 0; i--)
                {
                    var text = footerStrings[i];
                    if (i != footerStrings.Length - 1)
                        posY += lineSpacing;

                    textElements.Add(new PdfTextElement
                    {
                        PositionX = posX,
                        PositionY = posY,
                        Size = size,
                        Text = text,
                        Color = Color.Black
                    });

                }

                // Run this only after all pages are added. Each page gets a new contents object,
                // and after the loop _currentContents belongs to the last page.
                for (int i = 0; i < _document.PageCount; i++)
                {
                    var pdfPage = _document.GetPage(i);
                    _currentContents = new PdfContents(pdfPage);

                    if (addPageNumbers)
                    {
                        // The page number is fixed at x = 19 cm and y = 0.8 cm, on the same
                        // baseline as the bottom footer line.
                        _currentContents.DrawText(_defaultRegularFont, 9.0, 19.0, 0.8, Color.Black, String.Format("Page {0} of {1}", i + 1, _document.PageCount));
                    }

                    DrawTextBlockSection(textElements, 0.05);
                 }
            }
        }

        public void WriteMultilineText(string[] textElements, double posX, double posY, double size = 8.0, double lineSpacing = 0.7)
        {
            var elements = new List<PdfTextElement>();

            if (textElements != null)
            {
                // As in the footer, the array is laid out in reverse and Y grows upward, so the
                // first string ends up on top at posY plus (n-1) times lineSpacing.
                for (int i = textElements.Length - 1; i >= 0; i--)
                {
                    var text = textElements[i];

                    if (i != textElements.Length - 1)
                        posY += lineSpacing;

                    elements.Add(new PdfTextElement
                    {
                        PositionX = posX,
                        PositionY = posY,
                        Size = size,
                        Text = text,
                        Color = Color.Black
                    });
                }

                DrawTextBlockSection(elements, 0.05);
            }
        }

        /// <summary>
        /// Draws the given text (multiline is supported) within boundaries provided.
        /// </summary>
        /// <param name="text">The text to draw on the current page</param>
        /// <param name="width">Width of the text drawing area</param>
        /// <param name="posX">Left position for the text area</param>
        /// <param name="posY">Top position for the text area</param>
        /// <param name="size">The text font size</param>
        /// <param name="lineSpacing">Line spacing between text lines</param>
        /// <param name="paragraphSpacing">Line spacing between paragraphs</param>
        public void WriteTextBox(string text, double width, double posX, double posY, double size = 8.0, double lineSpacing = 0.7, double paragraphSpacing = 0.5)
        {
            TextBox txt = new TextBox(width, 0, 0.5);
            txt.AddText(_currentFont, size, text);
            // posY is passed by ref, and the library moves it down as the box fills. The updated
            // value is not returned to the caller.
            _currentContents.DrawText(posX, ref posY, 0, 0, lineSpacing, paragraphSpacing, TextBoxJustify.Left, txt, _currentPage);
        }


        /// <summary>
        /// Draws a set of labels followed by suffix lines
        /// </summary>
        public void DrawLineFields(string[] labels, double posX, double posY, double textSize = 8.0, double lineSpacing = 1.0, double lineLength = 4.5)
        {
            const double fieldSeparatorSpace = 0.15;
            var textElements = new List<PdfTextElement>();
            double textAreaLength = 0;

            // Labels is assumed to be non-null. The widest label sets the column, so every label
            // is right-aligned against it.
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i];

                if (textAreaLength < _currentFont.TextWidth(textSize, label))
                    textAreaLength = _currentFont.TextWidth(textSize, label);

                // Each label after the first is placed one lineSpacing lower, so the fields run
                // down the page.
                if (i != 0)
                    posY -= lineSpacing;

                textElements.Add(new PdfTextElement
                {
                    Font = _currentFont,
                    PositionX = posX,
                    PositionY = posY,
                    Size = textSize,
                    Text = label
                });
            }

            foreach (var element in textElements)
            {
                var elementWidth = _currentFont.TextWidth(textSize, element.Text);
                var offsetX = textAreaLength - elementWidth;
                
                _currentContents.DrawText(element.Font, element.Size, element.PositionX + offsetX, element.PositionY, element.Color, element.Text);
                // The underline starts 0.15 cm past the widest label, so all lines begin at the
                // same X.
                var fieldStartX = element.PositionX + textAreaLength + fieldSeparatorSpace;
                _currentContents.DrawLine(fieldStartX, element.PositionY, fieldStartX + lineLength, element.PositionY);
            }
        }
        /// <summary>
        /// Draws the provided table information as a propper table having headers, rows, customized cell borders, header and cell backgrounds, font formatting, etc on the current page.
        /// </summary>
        public void DrawTable<T>(string[] headers, List<T> dataList, string[] propertyNames, PdfTableStyle tableStyle, float minRowHeight = 0)
        {
            // Only headers and propertyNames are compared. The length of ColumnWidths is not
            // checked here.
            if (headers.Length != propertyNames.Length)
                throw new ArgumentException("Number of Headers, Row Data and Columns Widths arrays are not the same length and proper table can't be generated.");

            PdfTable tbl = new PdfTable(_currentPage, _currentContents, tableStyle.Font ?? _currentFont, tableStyle.TextSize > 0 ? tableStyle.TextSize : 9);
            double[] columnWidths = tableStyle.ColumnWidths;

            // When no area is given, the default right edge of 19.5 cm fits within a portrait
            // Letter page.
            tbl.TableArea = tableStyle.TableArea ?? new PdfRectangle
            {
                Bottom = 3.5,
                Left = 2,
                Right = 19.5,
                Top = 27.5
            };

            // With no widths given, every column gets a weight of 1, giving equal columns.
            if (columnWidths == null || columnWidths.Length == 0)
            {
                columnWidths = new double[headers.Length];

                for (int i = 0; i < headers.Length; i++)
                    columnWidths[i] = 1;
            }
            tbl.SetColumnWidth(columnWidths);

            // Zero means the library's own minimum heights are kept.
            if (minRowHeight != 0)
            {
                tbl.MinRowHeight = minRowHeight;
                tbl.MinHeaderHeight = minRowHeight;
            }

            if (tableStyle.TableBorder == null)
                tbl.Borders.SetAllBorders(0.012, Color.DarkGray, 0.0025, Color.DarkGray);
            else
                tbl.Borders.SetAllBorders(tableStyle.TableBorder.FrameWidth, tableStyle.TableBorder.FrameColor, tableStyle.TableBorder.GridWidth, tableStyle.TableBorder.GridColor);

            tbl.DefaultCellStyle.ForegroundColor = tableStyle.TextColor != default(Color) ? tableStyle.TextColor : Color.Black;
            // Any unset (default-valued) property of the user's style is filled from the library
            // default. This writes into the caller's PdfTableStyle object.
            if (tableStyle.HeaderStyle != null)
                MergeStyle(tableStyle.HeaderStyle, tbl.DefaultHeaderStyle);
            if (tableStyle.CellStyle != null)
                MergeStyle(tableStyle.CellStyle, tbl.DefaultCellStyle);

            // A null HeaderStyle is left alone here; the loop below falls back to the default.
            if (tableStyle.HeaderStyle != null)
                tableStyle.HeaderStyle.Font = tableStyle.HeaderStyle.Font ?? _currentFont;

            for (int i = 0; i < headers.Length; i++)
            {
                tbl.Header[i].Style = tableStyle.HeaderStyle ?? tbl.DefaultHeaderStyle;

                if (tableStyle.HeaderStyle != null && tableStyle.HeaderStyle.Font == null)
                    tbl.Header[i].Style.Font = _currentFont;

                tbl.Header[i].Value = headers[i];
            }

            int counter = 1;

            foreach (var item in dataList)
            {
                for (int i = 0; i < propertyNames.Length; i++)
                {
                    // Rows can be dictionaries keyed by property name, or objects read through
                    // reflection. A name that is missing on an object throws.
                    var dictionary = item as IDictionary;
                    var propName = propertyNames[i];
                    object value = null;

                    if (dictionary != null)
                        value = dictionary[propName];
                    else
                        value = item.GetType().GetProperty(propName).GetValue(item);
                               
                    if (value is float)
                    {
                        var valFloat = (float)value;
                        // Floats get thousands separators and 1 to 3 decimals. For example,
                        // 1234.5f gives "1,234.5".
                        tbl.Cell[i].Value = valFloat.ToString("#,###.0##");
                    }
                    else if (value is bool)
                    {
                        var valBool = (bool)value;
                        // Booleans are shown as "Pass" or "Fail" rather than True or False.
                        tbl.Cell[i].Value = valBool ? "Pass" : "Fail";
                    }
                    else
                        tbl.Cell[i].Value = value != null ? value.ToString() : String.Empty;

                    tbl.Cell[i].Style = tableStyle.CellStyle ?? tbl.DefaultCellStyle;

                    if (tableStyle.CellStyle != null && tableStyle.CellStyle.Font == null)
                        tbl.Cell[i].Style.Font = _currentFont;
                }

                // counter starts at 1, so odd rows use CellBackgroundColor. Only Cell[0]'s style
                // is set, and that style object may be shared with the other cells.
                if (tableStyle.AlternateBackgroundCellColors)
                    tbl.Cell[0].Style.BackgroundColor = counter%2 == 1 ? tableStyle.CellBackgroundColor : tableStyle.AlternatingBackgroundCellColor;
                else
                    tbl.Cell[0].Style.BackgroundColor = tableStyle.CellBackgroundColor;

                tbl.DrawRow(false);
                counter++;
            }

            // Close must run after the last row to finish the table output.
            tbl.Close();
        }

        /// <summary>
        /// Draws a rectangular frame on the current page, using provided coordinates
        /// </summary>
        /// <param name="posX">X starting point for the frame</param>
        /// <param name="posY">Y starting point for the frame</param>
        /// <param name="width">Frame width</param>
        /// <param name="height">Frame height</param>
        public void DrawFrame(double posX, double posY, double width, double height)
        {
            _currentContents.DrawRectangle(posX, posY, width, height, PaintOp.CloseStroke); 
        }

        /// <summary>
        /// Draws a frame on all document pages
        /// </summary>
        public void DrawFrameOnAllPages(double posX, double posY, double width, double height)
        {
            for (int i = 0; i < _document.PageCount; i++)
            {
                var pdfPage = _document.GetPage(i);
                // This repoints _currentContents to each page in turn, so after the loop drawing
                // goes to the last page.
                _currentContents = new PdfContents(pdfPage);
                _currentContents.DrawRectangle(posX, posY, width, height, PaintOp.CloseStroke);
            }
        }

        /// <summary>
        /// Adds a new page at the document end
        /// </summary>
        public void AddPage()
        {
            // Each new page becomes the current drawing target. Earlier pages can only be reached
            // again through the all-pages methods.
            _currentPage = new PdfPage(_document, PaperType.Letter, false);
            _currentContents = new PdfContents(_currentPage);
        }

        private void SelectCurrentDocumentPage(int pageNumber)
        {
            // pageNumber is 1-based. Out-of-range values are ignored without an error.
            if (pageNumber > 0 && pageNumber <= _document.PageCount)
            {
                _currentPage = _document.GetPage(pageNumber - 1);
                _currentContents = new PdfContents(_currentPage);
            }
        }

        /// <summary>
        /// Writes currently opened document to disk for later viewing 
        /// </summary>
        public void WritePdfToDisk()
        {
            _document.CreateFile();
            // The document is disposed after writing, so this generator cannot be used again.
            _document.Dispose();
        }

        /// <summary>
        /// Returns an accessor to system font.
        /// </summary>
        /// <param name="fontFamily">Font family - for example Arial</param>
        /// <param name="style">Font style</param>
        public PdfFont GetFontForDocument(string fontFamily, FontStyle style)
        {
            // Each call creates a new font resource embedded in this document.
            return new PdfFont(_document, fontFamily, style, true);
        }

        /// <summary>
        /// Mainly defining Arial as default font
        /// </summary>
        private void DefineDefaultFonts()
        {
            _defaultRegularFont = new PdfFont(_document, _defaultFontFamily, FontStyle.Regular, true);
            _defaultBoldFont = new PdfFont(_document, _defaultFontFamily, FontStyle.Bold, true);
        }

        private void MergeStyle(PdfFileWriter.PdfTableStyle userStyle, PdfFileWriter.PdfTableStyle defaultStyle)
        {
            foreach (var prop in defaultStyle.GetType().GetProperties())
            {
                var val = prop.GetValue(userStyle);

                // GetDefaultValue comes from ServiceStack.Text. A zero, false or empty colour
                // counts as unset and gets overwritten.
                if (val == null || val.Equals(val.GetType().GetDefaultValue()))
                    prop.SetValue(userStyle, prop.GetValue(defaultStyle));
            }
        }
    }
}
