/*
 * Builds one HTML report page in memory and writes it to a file. Callers set the cover properties
 * and call the Add methods in the order the sections should appear; each call appends a fragment
 * to a private body string. Tables are built as WebControls Table objects and rendered through an
 * HtmlTextWriter into markup. WriteToFile then writes, in order, the doctype, a head with the
 * embedded stylesheet, a centered cover block whose lines depend on IsBaseSpace, the collected
 * body and a footer. Cover fields are HTML-encoded, while body fragments are written exactly as
 * given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Ralnedex.SecondaryAnalysis
{
    public class HtmlReport
    {
        /// <summary>
        /// Chooses which cover lines WriteToFile prints: false prints Workflow and
        /// AnalysisSoftwareVersion, true prints AnalysisName, AppName and AppVersion instead.
        /// </summary>
        public bool IsBaseSpace;
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Workflow { get; set; }
        public string AnalysisSoftwareVersion { get; set; }

        public string AnalysisName { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string RalnedexLogoSrc { get; set; }

        /// <summary>
        /// The h1 color is built when each instance is created by joining
        /// WorkflowReportGenerator.CoverPageTitleColor with commas, so a value of {0, 51, 102}
        /// becomes rgb(0,51,102).
        /// </summary>
        private readonly string _css = @"<style>
                                body {
                                    color: #333333;
                                    font-family: 'Helvetica Neue',Helvetica,Arial,sans-serif;
                                    font-size: 14px;
                                    line-height: 20px;
                                }
                                table {
                                    border-collapse: separate;
                                    border-color: #DDDDDD;
                                    border-image: none;
                                    border-radius: 4px 4px 4px 4px;
                                    border-style: solid solid solid solid;
                                    border-width: 1px 1px 1px 1px;
                                    border-spacing: 0;
                                }
                                th {
                                    background-color: #EEEEEE;
                                }
                                th, td {
                                    border: 1px solid #DDDDDD;
                                    line-height: 20px;
                                    padding: 4px 5px;
                                    text-align: left;
                                    vertical-align: top;
                                }
                                h1 {
                                    color: rgb(" + string.Join(",", WorkflowReportGenerator.CoverPageTitleColor) + @");
                                }
                                h3 {
                                    padding-top: 30px;
                                }
                                hr {
                                    border: 0;
                                    height: 1px;
                                    background-image: -webkit-linear-gradient(left, rgba(0,0,0,0), rgba(0,0,0,0.75), rgba(0,0,0,0)); 
                                    background-image:    -moz-linear-gradient(left, rgba(0,0,0,0), rgba(0,0,0,0.75), rgba(0,0,0,0)); 
                                    background-image:     -ms-linear-gradient(left, rgba(0,0,0,0), rgba(0,0,0,0.75), rgba(0,0,0,0)); 
                                    background-image:      -o-linear-gradient(left, rgba(0,0,0,0), rgba(0,0,0,0.75), rgba(0,0,0,0)); 
                                }
                                </style>";

        private const string HtmlBegin = "<!DOCTYPE html><html>";
        private const string HtmlEnd = "</body></html>";

        /// <summary>
        /// Holds the body fragments in call order; WriteToFile places it between the cover block
        /// and the footer.
        /// </summary>
        private string _htmlBody = "";

        public HtmlReport()
        {
        }

        public HtmlReport(string title)
        {
            Title = title;
        }

        public HtmlReport(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }
       
        public HtmlReport(string title, string subtitle, string ralnedexLogoSrc)
        {
            Title = title;
            Subtitle = subtitle;
            RalnedexLogoSrc = ralnedexLogoSrc;
        }

        /// <summary>
        /// Drops null or empty content. Each Add method wraps its input in tags, so that wrapped
        /// result is never empty; in practice only AddHTML can pass something that gets dropped.
        /// </summary>
        private void AddToBody(string content)
        {
            if (!string.IsNullOrEmpty(content))
            {
                _htmlBody += content;
            }
        }

        public void AddSectionTitle(string title)
        {
            // The title is inserted without encoding, so any markup in it is rendered as markup.
            AddToBody(string.Format("<h3>{0}</h3>", title));
        }

        public void AddSubsectionTitle(string title)
        {
            AddToBody(string.Format("<h4>{0}</h4>", title));
        }

        /// <summary>
        /// Renders the optional header row and the single data row to a string, then appends that
        /// string to the body.
        /// </summary>
        public void AddTable(string[] headers, string[] rowdata)
        {
            var table = CreateTableSingleRow(headers, rowdata);
            
            AddToBody(table);
        }

        public void AddTable(string[] headers, List<string[]> rowdata)
        {
            var table = CreateTableMultiRow(headers, rowdata);

            AddToBody(table);
        }

        public void AddImage(string src)
        {
            // Uses "Image" as the alt text.
            AddImage(src, "Image");
        }

        public void AddImage(string src, string alt)
        {
            // src and alt are inserted verbatim into the attributes.
            AddToBody(string.Format("<img src=\"{0}\" alt=\"{1}\" /><br />", src, alt));
        }

        public void AddNote(string note)
        {
            AddToBody(string.Format("{0}<br />", note));
        }

        public void AddTextEntry(string textEntry)
        {
            AddToBody(string.Format("{0}<br />", textEntry));
        }
        

        public void AddJavaScript(string JavaScript)
        {
            AddToBody(string.Format("<script>{0}</script>", JavaScript));
        }

        public void AddJavaScriptVariable(string variableName, string variableValue)
        {
            // variableValue becomes a JavaScript expression, so string values must carry their own
            // quotes: ("n", "5") gives var n = 5; while ("s", "'a'") gives var s = 'a';.
            AddToBody(string.Format("<script> var {0} = {1}; </script>", variableName, variableValue));
        }

        public void AddDiv(string divName)
        {
            // Emits an empty div with this id, for script added elsewhere to look up and fill.
            AddToBody(string.Format("<div id=\"{0}\"> </div>", divName));
        }

        public void AddStyle(string styleString)
        {
            AddToBody(string.Format("<style> {0} </style>", styleString));
        }

        public void AddHTML(string html)
        {
            AddToBody(html);
        }

        public void AddSpace()
        {
            AddToBody("<br />");
        }

        /// <summary>
        /// The post-decrement runs the loop exactly spaces times: 3 appends three breaks, while 0
        /// or a negative count appends none.
        /// </summary>
        public void AddSpace(int spaces)
        {
            while (spaces-- > 0)
            {
                AddToBody("<br />");
            }
        }

        /// <summary>
        /// A null headers array means there is no header row, but a null element inside headers
        /// throws on Replace. A null rowdata array throws in the foreach. Each value has its
        /// newlines removed before it is trimmed, so " a\nb " becomes "ab". Null values become
        /// empty cells.
        /// </summary>
        public string CreateTableSingleRow(string[] headers, string[] rowdata)
        {
            var sw = new StringWriter();
            // An empty tab string means nested tags get no indentation in the output.
            using (var writer = new HtmlTextWriter(sw, string.Empty))
            {
                var table = new Table();

                if (headers != null)
                {
                    var htr = new TableHeaderRow();

                    foreach (var header in headers)
                    {
                        htr.Cells.Add(new TableHeaderCell {Text = header.Replace("\n", "").Trim()});
                    }

                    table.Rows.Add(htr);
                }

                var tr = new TableRow();

                foreach (var value in rowdata)
                {
                    tr.Cells.Add(new TableCell {Text = value == null ? "" : value.Replace("\n", "").Trim()});
                }

                table.Rows.Add(tr);

                table.RenderControl(writer);
            }
            return sw.ToString();
        }

        /// <summary>
        /// Works like CreateTableSingleRow but emits one row for each array in rowdata. Rows are
        /// not padded to the header width, so their lengths can differ. An empty list produces only
        /// the header row, or an empty table if there are no headers.
        /// </summary>
        public string CreateTableMultiRow(string[] headers, List<string[]> rowdata)
        {
            var sw = new StringWriter();
            using (var writer = new HtmlTextWriter(sw, string.Empty))
            {
                var table = new Table();

                if (headers != null)
                {
                    var htr = new TableHeaderRow();

                    foreach (var header in headers)
                    {
                        htr.Cells.Add(new TableHeaderCell { Text = header.Replace("\n", "").Trim() });
                    }

                    table.Rows.Add(htr);
                }

                foreach (var row in rowdata)
                {
                    var tr = new TableRow();

                    foreach (var value in row)
                    {
                        tr.Cells.Add(new TableCell {Text = value == null ? "" : value.Replace("\n", "").Trim()});
                    }

                    table.Rows.Add(tr);
                
                }

                table.RenderControl(writer);
            }
            return sw.ToString();
        }

        /// <summary>
        /// Overwrites outputFile, because append is false. The head, cover, body and footer are
        /// written in a fixed order, so the cover fields must be set before this call.
        /// </summary>
        public void WriteToFile(string outputFile)
        {
            using (var outstream = new StreamWriter(outputFile, false))
            {
                outstream.Write(HtmlBegin);
                // If Title is null, the browser title falls back to "Html Report" and the h1 below
                // is left out.
                outstream.Write(string.Format("<head><title>{0}</title>{1}</head><body>", WebUtility.HtmlEncode(Title ?? "Html Report"), _css));

            
                outstream.Write("<br /><center>");

                if(RalnedexLogoSrc != null)
                {
                    // This uses the TextWriter.Write(format, arg) overload, so {0} is replaced by
                    // the encoded logo source.
                    outstream.Write("<img src=\"{0}\" alt=\"Ralnedex Logo\" width=\"350px\" /><br /><br /><br />", WebUtility.HtmlEncode(RalnedexLogoSrc));
                }

                if (Title != null)
                {
                    outstream.Write(string.Format("<h1>{0}</h1>", WebUtility.HtmlEncode(Title)));
                }

                if(Subtitle != null)
                {
                    outstream.Write("<br /><h2>{0}</h2>", WebUtility.HtmlEncode(Subtitle));
                }

                outstream.Write("<h3>");

                // Only one of the two cover variants is written; the fields of the other variant
                // are ignored even when they are set.
                if(!IsBaseSpace)
                {
                    if(Workflow != null)
                    {
                        // Without a Workflow line, the version line that follows still starts with
                        // a break.
                        outstream.Write("Workflow: {0}", WebUtility.HtmlEncode(Workflow));
                    }

                    if(AnalysisSoftwareVersion != null)
                    {
                        outstream.Write(string.Format("<br />Analysis software version: {0}", WebUtility.HtmlEncode(AnalysisSoftwareVersion)));
                    }
                }
                else
                {
                    if(AnalysisName != null)
                    {
                        outstream.Write("Analysis Name: {0}", WebUtility.HtmlEncode(AnalysisName));
                    }

                    if(AppName != null)
                    {
                        outstream.Write(string.Format("<br />{0}", WebUtility.HtmlEncode(AppName)));
                    }

                    // Adds a separator only when both parts are present, giving "Tool, Version:
                    // 2"; if only one is set, it appears alone.
                    if(AppName != null && AppVersion != null)
                    {
                        outstream.Write(", ");
                    }

                    if(AppVersion != null)
                    {
                        outstream.Write(string.Format("Version: {0}", WebUtility.HtmlEncode(AppVersion)));
                    }
                }
                // The timestamp is taken when the file is written. The invariant culture puts the
                // month before the day.
                outstream.Write(string.Format("<br /><br />Report Date: {0}", DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                outstream.Write("</h3><br /></center><hr />");

                // The body is written unencoded, so it keeps any markup the Add methods inserted.
                outstream.Write(this._htmlBody);

                // The year comes from DateTime.Today at the time the file is written.
                outstream.Write("<br /><hr /><center>&copy; {0} Ralnedex, Inc. All rights reserved.</center>", DateTime.Today.Year);

                outstream.Write(HtmlEnd);
            }
        }
    }
}
