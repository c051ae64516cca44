/*
 * Collects report content through a set of Add methods and renders it as an HTML file, a PDF file,
 * or both. Each Add call appends a kind tag to one ordered tag list and its payload to a list for
 * that kind. The Create methods replay the tags in order, using one cursor per kind to fetch the
 * next payload, and ignore tags that their format has no case for. Higher-level section builders
 * turn summary metrics, workflow settings, coverage histogram files and per-sample summary CSVs
 * into titles, tables, notes and chart images through those same Add methods. Content must be
 * added before Generate or a Create method runs, and Clean empties it so the instance can build
 * another report.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.UI.DataVisualization.Charting;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Report state lives in mutable instance fields and persists across renders until Clean is
    /// called. Subclasses can turn either output format off, or change the default filename prefix,
    /// through the protected fields.
    /// </summary>
    public class WorkflowReportGenerator
    {
        #region members
        /// <summary>
        /// These are cursors into the per-kind payload lists. CreateHtmlReport and CreatePdfReport
        /// each reset them to zero at the start and advance them as tags are replayed, so their
        /// values mean nothing between renders.
        /// </summary>
        private int _imagesIndex;
        /// <summary>
        /// CheckIfBasespaceApp sets this when the sample sheet has any of three app settings. When
        /// set, it drops the run folder row from sample information and adds an app row to the
        /// software versions table. It is also copied onto both report objects.
        /// </summary>
        protected bool _isBaseSpace;
        private int _notesIndex;
        private int _sectionTitlesIndex;
        private int _subsectionTitlesIndex;
        private int _tablesIndex;
        private int _textEntriesIndex;
        private int _javaScriptIndex;
        private int _JSONIndex;
        private int _styleIndex;
        private int _DivIndex;
        private int _PDFTextIndex;
        private int _HTMLSectionTitleIndex;
        private int _HTMLIndex;
        /// <summary>
        /// OnError and OnLog call these delegates. When a delegate is null, the message goes to the
        /// console instead.
        /// </summary>
        protected ErrorHandler _error;
        protected ErrorHandler _log;

        /// <summary>
        /// Base64 encoded ralnedex-logo.png file.
        /// </summary>
        private string _ralnedexLogoBase64 = @"
iVBORw0KGgoAAAANSUhEUgAAAdQAAABqCAYAAAAFkKDdAAAACXBIWXMAABcSAAAXEgFnn9JSAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAADnhJREFUeNrsneFx2zgThuGb+x91EF4FViow/T8z0VUQuoIoFYSu4JMrEN2BMnP/w1QQpoKTO1AqyIe1lmeGoWwRBElIfJ4ZRrEtUhC4wLu7AIELExA3Nzc/W56Sr9fra89luJLrtjwtteW4NQAAMFn+oAoAAAAQVAAAAAQVAAAAQQUAAAAEFQAAAEEFAAAIjD8P/eHnP9ev7UtU+VVx8fbLD6oMAADgCEG1QvrJviQ1MS3/ltuX1ArrV6oOAADgiT8qYnlpj28imE1iqsT2yO371lQdAABATVA1vSvR5/zI8xJEFQAA4PcIdWOPWctzRVQ/UIUAAABWUK0ovm8RmdZJ7fmvqEYAACBCNWbR4fxZx/MBAAAQVCWmGgEAAEHtTkQ1AgAAggoAAABBCOqOagQAAATVmKLjNXKqEQAAEFRjso7X2FCNAACAoO4F1TVtu7p4++WBagQAgMkLqu4g4/LojKSKU6oQAABAJyXp7jFJi0hVxDRmOzcAAICKoKqo3pv9EoT5M+/faVSKmAIAAFT4ZT9UHQ+91t1nJA08q0WlOUIKAADwgqDWhPWO6gEAADgOVkoCAADoK0IFAACYKjc3NzLsuTT7oc+o8ieZRyRrL2Tr9forESoAAMBhMf1kX7YqqJH+Pzf7eUQyryiRn+37vtjjFYIKAADwu5iuzf5JlvKJlshGon/Z49oebyqCKiIby6s957I8n5QvAAAgpnsxTTQSTVQ8I/v7qPK2nRXWe/u7x7Sv2aeEM/tzbH//gwgVAACmLqZX5mlxo4UVx+9mn+atH4V97zcRW/uev/V3sn6DpIdJ+QIAwORJ9XVphbK+Pn2mf1+p4M4r70/K82Q8FUEFAIApR6cysSi2x1bSuQ1vkRm9t/b4WBHQSP5R8RXBlfTwAkEFAIApM9fX/Ij3xg2/K7cwjZiUBAAAUybS1+2Bv8sjMr/9rvL/clOZGEEFAIAp02Y/cBHd1Xq9blyaF0EFOIA+XxarB1umhWb6/23Fo5UGWeiRy/T5Acv4WsszN7+mo+JaGY2WT34umlZ5gd5taa62VL1Pc7Wp/Nzvk86kjSrtaVaz13rkV/1ZXrcNE4Z8Cmp04O+xlnWjr9mBCDf/T1B//nN91bYQF2+/fKepeDO2V5VO+2hvqScDa9tRzNqc06WTcKinVnVUmT6/eOF7RbUGuKhco9BGl/UhriqiCy3nvEUZ48o1yk5KOonNWHbkYD87faTBVwdverSld3qfFkd8x/iZ+7Sp3KeT2e1Lv3+sx7FtNn7uZ3vNrTocPuujqLThmwN91mf72bmWZ1V7X1nG4s8GT+BY5P3XSKE35g73ILXH7cjlXpnmgfrnuBiwno6qI9tY3ut7I0/3UuplZa8rwpr6EKyK2Cee7l3Z2ZXlzEaIiNraj89+x3t7U4dvqcfMUzlLUd7Z6z/aVajC2tKJcKF0Ehf6eeW6up9dLyh1qddZ2NcPh9K55mmFpETai7QVdQgTdfQ+M8sXpp4ZeGePfzWijHr4CGlsha4P6hyR6iouuUcxbSqnTL5Y19cnheMyJ5U1YNOexGSm1952sae+vru2o415WmVoCERYN/LZ6hS7kpav1aUEa8L7UHlfpu0kqziGjKHCZDvA19oY4gE+bqYNVT5r0Sa60E5iNWAHlainnnTx+idmS1c9OmTP2dNj2t9XCtxFSHuIxrtEriJyYr/LtnUi77fnpiqY4lhKO71oeJ9kKG61/xAHV7JRhf6elZJgsh1gMZCYVok1Wr08spxr8/TQ+JDM1Ov/gLW8eI8+aMcajfDxc+38r0b63n1G413bWGvbVVEs21uZrbmsO+KaHShKMa32IwgqTK0DfK8d4FidQKSN9fI5z1+2hjL9pXePRcZW/4fVPOvwrEYuRtn5vx/oO1+qba5MWELaZLtrB1G90Yh7Z56Ga37K+r3yWnMiHsf/qxknBBWmJqZZAEV5nHrfNFapv8tHiJ4PsRyqsz5BMU0CKlLWd6RacUbjE7lNiaOo3qnju9TvW67fa/RnEVLZ1u1jffiGMVRATMdBGqhM4KjPWF2Z9o9PDdFZF2ON1QVqS0mARZM0/byPR6ACdCDaiGoZebYRVRHKOz2OhggVptABXgYmpiVxdaxH/x9qp7Vh9m/QtiTM+ihbIMMPXUV1kPkACCpMgSzgsqU60eHSjD8e9xyR0T0fJ84q8PLFPYjH1vP1yoUZUrWpuHakWs+5z/umM3N7hZQvnDuJGWcGZpuoIg28jCUynro6pdV6fIuVOY3xw1QXHvBynyRdqis2dYlS26z29LUSHUtWpFwVrGvdi2Pd62JECCqcO22FaqcNX7zj38YNK0sfzs3LS/+1EX3ToZzbphWOKmWNtVPqWtaZRhS3E7Wlth36tnaPvjfco8vaPfIxc9b7fXIU1Z1Gms5OmJ4ne5Te66SrLnMMJHq/6nM1sNAEdXsinjqcH2J76YENhusN/Ksed5pGWpnKWr4hlLOhrLfaIaUdPf0pC2qbSGh1zCQufc93FYyl2pGPR1IS3/eppaiu1E5/ePx8seM3+iiX6/BD2meUGtoY6pa2CCMgDf+vY0SqoZE/2ONv0/+kDfH2l67lLDske1ybbmOhMx6jOYhEovI4xY3LjGgRH723kek+7h/purpe0dmyz5XtccGDpkdKPJbhY4f2Fvc5lsqkJJgyO238tx4a+X2PUaqUM35m0e62Zb3r6AAsMJ1Gp+zaxyMrKqw3Hpy0Xu6Tlm3TFJXav70Z4vEqbW9paPaLoMKUxTT22fh17ds09HKG3CGdKIkPp+zAPeqSTejzPiXmadszsdGFRo6DoXWeI6gAZyamtUa+9XjJuC+Pv0OHZMZYPzZgMb3v6+KaTdg4nj47dt1olyja7MfiM7PP8oy1kYJLFN/bwikIKky1E+wzLeUrSk0HSJ+5ljXGjB734bwfwl7VCXShN/EoU9NjbU6vZXgw7cebZ32NoyKoMDU2fXvT2sl2jVLl/N4XEdCZk0VIHfWJIPdnkIUuNBp0tYVoAvdiFUq9IKgwNYZa7WfT8fwhF1DIHM6ZuqCmAy9w4SqoZ59J0CzOLoSyIKgwJbIB01P5CCI3pPhHE7aj7UCp3nqUuqEJH6QIoRAIakCNlCoI1ssfWlA3Q0Y/6mS0tr++JrxgR15taiqZhDyEQiCogTDmwP5UPNghtx9TQXR1ksaIRFzKOpuoLWUjfW7OPQobBBWmwqmI1Fjedo6JhJc9qDlp7EeLoAIEwRiC4TKusxspW+EyqSPGjk7CpmAg2G0GJkGfO0x4FqmxOkw66tOop925VWhlV6SSmWk/9huEc4egAlFFWOy4XThmZyyaInyRHnNzZmO8CCpMgbFEykXIiRTDZUsVtBLQhXnalD2awvdGUGEKIFKAoA4jookek1z4A0EFAJwO6CKk8jzy0vS/JzCCCoBYhI88CmI7RirieXKq4BchlQXmM8NGCf/BYzMwBZjoA+BXTD+ZfQocMSVCBQAAByG91Kh0Tm0gqAAA4C6muWE5w4OQ8gUAgJfE9Mrs5yIgpkSoAADQITLtay3sXIV6V3ndtV23WMd0UwQVAABCFdNXKqY+ItOdCqhcrzjHxf4RVAAAOITs/Rp5iEKzoTdlR1DhFGG2H8B5Rqcybpp0FNJ0SusfI6jQFSYpAJwnS8fzdiqkdwF/t9ge3oUeQW02BjjOg72kFgDOsm3LKkgLx/4znupm6Dw2U+PEDGHs6JB0L8B5snA8bywxDSJThqCeNvOJfz4AhCOo6YgBSRB9EYJ62sxOsNEBQPjELd8vqd7ViOWNEFQ4Wa9Mx08jbgHAeeE4N2IjOxaNVN7XCCr4MqarkT46ofYBzhKXzFd+QtE0ggoHGTztqqunIKgA54lL5ms7YnmD6YsQ1LBw2Qh7jHHMpeH5UwAi1JHRdC8RKjTi8gxsZI3q/cAGvORWAUAApCEVBkENi/wEjCojOgWAumM/UnSaIKhwiMLVmHX7or4NWD4j5jYB0A/VGKNfyEKrOAT1PCLUxyjVCt67HsX0vQksvQIAveAy9LTQyYpDRadBOvcIakDoc1xFh0tkfTxGY6+5DtEbBIBe+iGXReNlGGiQuRUhO/cIanh0ES4x6txX+lce8LbHN8MjMgBTw8WxX/a9YYaKabDOPYJ6XoJaIunfb64pYBXStTYq1usFmB55B4feu6hKOvkUMmVs3xYYkva1hpN5iApFCDf2Wlt51QZS2Os/NBjra31/bPbPtUbcCYDJO/YuKdxSVL3th1pJ8QbfLyGoYZIaf2nWSBvGUo3Td1m3CDDA2Tn2321fkRu3iT8iqit7vvQ5smD+psmRf0FEy/1Yly36l9H7IgQ1TGN+sAa1MuEvoJCpASOoAOfp2OcdnfmViqsMHxUqevK6axDhuZ4TO/QpSxNAdo0x1LCNeRtw+XaGFZMAztmxl9m+G0+XE7FMtF8rh6Cqx8Y8ZebaiuLGV3oZQT1fY/5hwp5dm4y1XRMADNfOjdtzqUNRGBbHhxYeYoiiKmL6mTsEMAnHPg5UVEVM45AcewQ1fIO+D0xUUy0TAEyjD/puwhveaRLTYuxCIaiIatvI9JY7AjDJPmgeSKSaH4hM25QtQlAx6Hgkg35c4IHIFGDykercdJv52xXJkF17SPMiqBj045iqGMJqoI/cqQG/0cYEANPugx5E0Mw+BTykc5+rUx90hgxBPT2D/mGPjyqsWZ9CKp9BihcAGvqhO+2D0p6FVYQ01qj0Jad+O3aEWl3YIXbodH0jXs9s5DK41MV2BIOWlUduZIkvs3+gOTHd1t2VupRnwTYtZ/C2vWddKRzuz1iTFYpTsKWR7X7MNn9K92as9vasc29fxOG+1XXDF3rMPLSbzLRfYWljRt7S7QJf63zQ/QhjFda5GvasJrS7isCUq5cUpHQBwFM/dGmeVjsq+555TWi3FQel/H+ufdHJPt/+fwEGAMGuZbjQYbQXAAAAAElFTkSuQmCC";

        /// <summary>
        /// Generate writes the HTML file only when HtmlReport is true and the PDF file only when
        /// PdfReport is true; both default to true.
        /// </summary>
        protected bool HtmlReport = true;
        protected bool PdfReport = true;
        /// <summary>
        /// The parameterless Generate uses this prefix, so by default it writes report.html and
        /// report.pdf relative to the current working directory.
        /// </summary>
        protected string ReportFilenamePrefix = "report";

        #endregion

        #region Constructors

        /// <summary>
        /// Sheet, AnalysisInfo and both handlers are left unset here. Anything that reads Sheet or
        /// AnalysisInfo, such as MergeSummaryFiles, AddAnalysisDetailsSection or the non-embedded
        /// logo path, needs those public fields assigned before it is called.
        /// </summary>
        public WorkflowReportGenerator()
        {
        }

        /// <summary>
        /// Sheet must be assigned before CheckIfBasespaceApp runs, because that method reads
        /// settings from it; a null sheet makes the call throw. The handlers are assigned
        /// afterwards, so nothing reported during the check would reach them.
        /// </summary>
        public WorkflowReportGenerator(AnalysisInfo analysisInfo, SampleSheet sheet, ErrorHandler log, ErrorHandler error)
        {
            this.AnalysisInfo = analysisInfo;
            Sheet = sheet;

            CheckIfBasespaceApp();

            _log = log;
            _error = error;
        }

        /// <summary>
        /// Chains to the four-argument constructor and then overrides the default of embedding
        /// images.
        /// </summary>
        public WorkflowReportGenerator(AnalysisInfo analysisInfo, SampleSheet sheet, ErrorHandler log, ErrorHandler error, bool embedImages)
            : this(analysisInfo, sheet, log, error)
        {
            EmbedImages = embedImages;
        }

        /// <summary>
        /// Each of the three settings independently turns on _isBaseSpace and stores its value when
        /// present. Absent settings leave their fields unchanged, so a sheet carrying only an
        /// analysis name still marks the run as an app run.
        /// </summary>
        protected void CheckIfBasespaceApp()
        {
            // Check to see if AppName, AppVersion, or AnalysisName was set in the sample sheet
            if (Sheet.GetStringSetting("appname") != null)
            {
                _isBaseSpace = true;
                _appName = Sheet.GetStringSetting("appname");
            }

            if (Sheet.GetStringSetting("appversion") != null)
            {
                _isBaseSpace = true;
                _appVersion = Sheet.GetStringSetting("appversion");
            }

            if (Sheet.GetStringSetting("analysisname") != null)
            {
                _isBaseSpace = true;
                AnalysisName = Sheet.GetStringSetting("analysisname");
            }

            // The software version comes from the executing assembly. Any failure here is
            // swallowed, leaving the version null, which the cover pages skip and the software
            // table shows as NA.
            try
            {
                _analysisSoftwareVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch
            {
            }
        }
        #endregion

        #region Properties
        public AnalysisInfo AnalysisInfo;
        protected string AnalysisName;
        /// <summary>
        /// When true, images are written into the HTML as base64 data URIs. When false, the logo
        /// and charts are saved as PNG files and referenced by bare file name, so the HTML only
        /// shows them when it sits in the same folder.
        /// </summary>
        public bool EmbedImages = true;
        public SampleSheet Sheet;
        protected string Subtitle;
        protected string Title;
        protected string Workflow;
        /// <summary>
        /// AddCoverageHistogram and the chart overload of AddAggregateSection build their charts
        /// through this object.
        /// </summary>
        public ReportCharts Charts = new ReportCharts();
        #endregion

        #region public methods
        /// <summary>
        /// CheckIfBasespaceApp fills these in, and both Create methods copy them to the cover page
        /// only when they are non-null.
        /// </summary>
        protected string _analysisSoftwareVersion = null;
        protected string _appName = null;
        protected string _appVersion = null;
        /// <summary>
        /// The tag list records what was added and in what order; the lists below hold the payloads
        /// of each kind in insertion order. Rendering relies on the nth tag of a kind matching the
        /// nth entry in that kind's list, so a payload must never be added without its tag.
        /// </summary>
        private List<string> _contentTypes = new List<string>();
        private List<ReportImage> _images = new List<ReportImage>();
        private List<string> _notes = new List<string>();
        private List<string> _sectionTitles = new List<string>();
        private List<string> _subsectionTitles = new List<string>();
        private List<ReportTable> _tables = new List<ReportTable>();
        private List<string> _textEntries = new List<string>();
        private List<string> _javaScripts = new List<string>();
        /// <summary>
        /// Each pair holds a variable name and its value, which the HTML report emits as a
        /// JavaScript variable.
        /// </summary>
        private List<Tuple<string, string>> _JSONData = new List<Tuple<string, string>>();
        private List<string> _styles = new List<string>();
        private List<string> _HTMLDivs = new List<string>();
        private List<string> _PDFText = new List<string>();
        private List<string> _HTMLSectionTitles = new List<string>();
        private List<string> _HTML = new List<string>();

        /// <summary>
        /// Empties all content and cover-page text so that a new report can be built. Sheet,
        /// AnalysisInfo, EmbedImages, the handlers, _isBaseSpace and the app name, app version and
        /// software version read at construction are all kept. AnalysisName is cleared even when it
        /// came from the sample sheet, so it has to be set again with AddAnalysisName if it is
        /// wanted.
        /// </summary>
        public void Clean()
        {
            Title = null;
            Subtitle = null;
            Workflow = null;
            AnalysisName = null;
            _contentTypes = new List<string>();
            _sectionTitles = new List<string>();
            _subsectionTitles = new List<string>();
            _textEntries = new List<string>();
            _notes = new List<string>();
            _images = new List<ReportImage>();
            _tables = new List<ReportTable>();
            _PDFText = new List<string>();
            _HTML = new List<string>();
            _HTMLDivs = new List<string>();
            _HTMLSectionTitles = new List<string>();
            _JSONData = new List<Tuple<string, string>>();
            _javaScripts = new List<string>();
            _styles = new List<string>();
        }

        /// <summary>
        /// Generate PDF and HTML reports. File type extensions ".pdf" and ".html" are automatically appended to the file
        /// prefix. Calls CreatePdfReport() and CreateHtmlReport() functions.
        /// </summary>
        public void Generate()
        {
            Generate(ReportFilenamePrefix);
        }

        /// <summary>
        /// Generate PDF and HTML reports. File type extensions ".pdf" and ".html" are automatically appended to the file
        /// prefix. Calls CreatePdfReport() and CreateHtmlReport() functions.
        /// </summary>
        /// <param name="filenamePrefix">The prefix for the output filename. File type extensions will automatically be appended to the file prefix.</param>
        public void Generate(string filenamePrefix)
        {
            // HTML is written before PDF. Each render resets the shared cursors itself, so the
            // order does not change either file's content.
            if (HtmlReport)
                CreateHtmlReport(filenamePrefix + ".html");
            if (PdfReport)
                CreatePdfReport(filenamePrefix + ".pdf");
        }

        // Cover page stuff:
        public void AddTitle(string title)
        {
            Title = title;
        }
        public void AddSubTitle(string subtitle)
        {
            Subtitle = subtitle;
        }
        public void AddWorkflow(string workflow)
        {
            Workflow = workflow;
        }
        /// <summary>
        /// Overrides any analysis name taken from the sample sheet at construction.
        /// </summary>
        public void AddAnalysisName(string analysisName)
        {
            AnalysisName = analysisName;
        }

        // Individual items to add to the report:
        public void AddSectionTitle(string sectionTitle)
        {
            // Null or empty titles add neither a tag nor a payload, so they leave no blank entry
            // in either report. The note, text entry and subsection methods follow the same rule.
            if (!string.IsNullOrEmpty(sectionTitle))
            {
                _sectionTitles.Add(sectionTitle);
                _contentTypes.Add("sectiontitle");
            }
        }

        /// <summary>
        /// Unlike AddSectionTitle, this accepts null or empty values. It renders only in the HTML
        /// report, where it goes through the same section title call; the PDF replay has no case
        /// for its tag.
        /// </summary>
        public void AddHTMLSectionTitle(string sectionTitle)
        {
            _HTMLSectionTitles.Add(sectionTitle);
            _contentTypes.Add("HTMLSectionTitle");
        }

        public void AddSubsectionTitle(string subsectionTitle)
        {
            if (!string.IsNullOrEmpty(subsectionTitle))
            {
                _subsectionTitles.Add(subsectionTitle);
                _contentTypes.Add("subsectiontitle");
            }
        }

        public void AddNote(string note)
        {
            if (!string.IsNullOrEmpty(note))
            {
                _notes.Add(note);
                _contentTypes.Add("note");
            }
        }

        public void AddTextEntry(string textEntry)
        {
            if (!string.IsNullOrEmpty(textEntry))
            {
                _textEntries.Add(textEntry);
                _contentTypes.Add("textEntry");
            }
        }

        /// <summary>
        /// Space and newpage tags carry no payload. The HTML replay has no case for newpage, so
        /// page breaks only affect the PDF.
        /// </summary>
        public void AddSpace()
        {
            _contentTypes.Add("space");
        }

        public void AddNewPage()
        {
            _contentTypes.Add("newpage");
        }

        /// <summary>
        /// Wraps the header array and a single array of row values in a ReportTable; the overload
        /// below takes several rows.
        /// </summary>
        public void AddTable(string[] headers, string[] rowdata)
        {
            ReportTable t = new ReportTable(headers, rowdata);
            _tables.Add(t);
            _contentTypes.Add("table");
        }

        public void AddTable(string[] headers, List<string[]> rowdata)
        {
            ReportTable t = new ReportTable(headers, rowdata);
            _tables.Add(t);
            _contentTypes.Add("table");
        }

        /// <summary>
        /// Headerless form; AddSampleInformationSection uses it for its label and value pairs.
        /// </summary>
        public void AddTable(List<string[]> rowdata)
        {
            ReportTable t = new ReportTable(rowdata);
            _tables.Add(t);
            _contentTypes.Add("table");
        }

        /// <summary>
        /// The ReportImage receives the EmbedImages value current at the time of the call, so
        /// images added before EmbedImages changes were built with the earlier value.
        /// </summary>
        public void AddImage(string src)
        {
            ReportImage i = new ReportImage(src, EmbedImages);
            _images.Add(i);
            _contentTypes.Add("image");
        }

        public void AddImage(string src, string alt)
        {
            ReportImage i = new ReportImage(src, alt, EmbedImages);
            _images.Add(i);
            _contentTypes.Add("image");
        }

        /// <summary>
        /// Keeping the Chart object lets the PDF report draw the chart directly. The HTML report
        /// uses only Src and Alt.
        /// </summary>
        public void AddImage(string src, string alt, Chart chart)
        {
            ReportImage i = new ReportImage(src, alt, EmbedImages, chart);
            _images.Add(i);
            _contentTypes.Add("image");
        }

        /// <summary>
        /// The JavaScript, JSON, div, style and raw HTML kinds render only in the HTML report.
        /// Within each of these calls, tag and payload order does not matter because both lists are
        /// read only at render time.
        /// </summary>
        public void AddJavaScript(string javaScript)
        {
            _contentTypes.Add("JavaScript");
            _javaScripts.Add(javaScript);
        }

        public void AddJSONData(string JSONName, string JSONValue)
        {
            _contentTypes.Add("JSONData");
            _JSONData.Add(new Tuple<string, string>(JSONName, JSONValue));
        }

        public void AddHTMLDiv(string divName)
        {
            _contentTypes.Add("HTMLDiv");
            _HTMLDivs.Add(divName);
        }

        /// <summary>
        /// This text shows only in the PDF, where it is rendered like an ordinary text entry; the
        /// HTML replay has no case for its tag.
        /// </summary>
        public void AddPDFText(string pdfText)
        {
            _contentTypes.Add("PDFText");
            _PDFText.Add(pdfText);
        }

        public void AddHTML(string HTML)
        {
            _contentTypes.Add("HTML");
            _HTML.Add(HTML);
        }

        public void AddHTMLStyle(string styleString)
        {
            _contentTypes.Add("StyleElement");
            _styles.Add(styleString);
        }
        #endregion

        #region Create HTML Report 
        /// <summary>
        ///     Store output data into HTML file for better readability
        /// </summary>
        /// <param name="outputFilename"></param>
        public void CreateHtmlReport(string outputFilename)
        {
            // Cover-page values are copied only when set, so unset ones keep whatever HtmlReport
            // uses by default.
            HtmlReport htmlReport = new HtmlReport();

            // With embedding on, the logo becomes a data URI. Otherwise the PNG is written into
            // AlignmentFolder when AnalysisInfo provides one, or else into the current directory.
            // The page refers to it by bare file name, so it appears only when the HTML file is
            // written to that same folder.
            if (EmbedImages)
            {
                htmlReport.RalnedexLogoSrc = String.Format("data:image/png;base64,{0}", _ralnedexLogoBase64);
            }
            else
            {
                string logofilename = AnalysisInfo != null && AnalysisInfo.AlignmentFolder != null ?
                    Path.Combine(AnalysisInfo.AlignmentFolder, "ralnedex-logo.png") : "ralnedex-logo.png";
                CreateLogoImageFile(logofilename);
                htmlReport.RalnedexLogoSrc = "ralnedex-logo.png";
            }

            // Title Page
            if (Title != null)
                htmlReport.Title = Title;
            if (Subtitle != null)
                htmlReport.Subtitle = Subtitle;
            if (Workflow != null)
                htmlReport.Workflow = Workflow;
            if (AnalysisName != null)
                htmlReport.AnalysisName = AnalysisName;
            if (_analysisSoftwareVersion != null)
                htmlReport.AnalysisSoftwareVersion = _analysisSoftwareVersion;
            htmlReport.IsBaseSpace = _isBaseSpace;
            if (_appName != null)
                htmlReport.AppName = _appName;
            if (_appVersion != null)
                htmlReport.AppVersion = _appVersion;

            // Pages
            if (_contentTypes.Count > 0)
            {
                _sectionTitlesIndex = 0;
                _subsectionTitlesIndex = 0;
                _imagesIndex = 0;
                _notesIndex = 0;
                _textEntriesIndex = 0;
                _tablesIndex = 0;
                _javaScriptIndex = 0;
                _JSONIndex = 0;
                _styleIndex = 0;
                _DivIndex = 0;
                _HTMLSectionTitleIndex = 0;
                _HTMLIndex = 0;
                foreach (string type in _contentTypes)
                {
                    switch (type)
                    {
                        case "sectiontitle":
                            if (_sectionTitles.Count > _sectionTitlesIndex)
                                htmlReport.AddSectionTitle(_sectionTitles[_sectionTitlesIndex++]);
                            break;
                        case "subsectiontitle":
                            if (_subsectionTitles.Count > _subsectionTitlesIndex)
                                htmlReport.AddSubsectionTitle(_subsectionTitles[_subsectionTitlesIndex++]);
                            break;
                        // The table cursor advances even when no table is left. The other kinds
                        // advance only when a payload was actually taken.
                        case "table":
                            if (_tables.Count > _tablesIndex)
                                htmlReport.AddTable(_tables[_tablesIndex].Headers, _tables[_tablesIndex].Data);
                            _tablesIndex++;
                            break;
                        case "note":
                            if (_notes.Count > _notesIndex)
                                htmlReport.AddNote(_notes[_notesIndex++]);
                            break;
                        case "textEntry":
                            if (_textEntries.Count > _textEntriesIndex)
                                htmlReport.AddTextEntry(_textEntries[_textEntriesIndex++]);
                            break;
                        // An image whose Src is null uses up its payload but shows nothing. Alt is
                        // passed only when present, picking the one-argument or two-argument
                        // AddImage.
                        case "image":
                            if (_images.Count > _imagesIndex)
                            {
                                ReportImage i = _images[_imagesIndex++];
                                if (i.Src != null)
                                {
                                    if (i.Alt != null)
                                        htmlReport.AddImage(i.Src, i.Alt);
                                    else
                                        htmlReport.AddImage(i.Src);
                                }
                            }
                            break;
                        case "space":
                            htmlReport.AddSpace();
                            break;
                        case "JavaScript":
                            if (_javaScripts.Count > _javaScriptIndex)
                                htmlReport.AddJavaScript(_javaScripts[_javaScriptIndex++]);
                            break;
                        // Item1 becomes the variable name and Item2 its value.
                        case "JSONData":
                            if (_JSONData.Count > _JSONIndex)
                            {
                                htmlReport.AddJavaScriptVariable(_JSONData[_JSONIndex].Item1,
                                    _JSONData[_JSONIndex].Item2);
                                _JSONIndex++;
                            }
                            break;
                        case "HTMLDiv":
                            if (_HTMLDivs.Count > _DivIndex)
                                htmlReport.AddDiv(_HTMLDivs[_DivIndex++]);
                            break;
                        case "StyleElement":
                            if (_styles.Count() > _styleIndex)
                                htmlReport.AddStyle(_styles[_styleIndex++]);
                            break;
                        case "HTMLSectionTitle":
                            if (_HTMLSectionTitles.Count() > _HTMLSectionTitleIndex)
                                htmlReport.AddSectionTitle(_HTMLSectionTitles[_HTMLSectionTitleIndex++]);
                            break;
                        case "HTML":
                            if (_HTML.Count() > _HTMLIndex)
                                htmlReport.AddHTML(_HTML[_HTMLIndex++]);
                            break;
                    }
                }
            }

            // The file is written even when no content was added.
            htmlReport.WriteToFile(outputFilename);
        }
        #endregion

        #region Create PDF
        /// <summary>
        /// Take outlined pages and create PDF from drawn pages
        /// </summary>
        /// <param name="outputFilename"></param>
        public void CreatePdfReport(string outputFilename)
        {
            // Used for finding files like images.
            string directoryName = Path.GetDirectoryName(outputFilename);

            // directoryName, taken from the output path, is the second place searched for images
            // whose Src does not exist as given.
            PdfReport pdfReport = new PdfReport();

            // Title Page
            if (Title != null)
                pdfReport.Title = Title;
            if (Subtitle != null)
                pdfReport.Subtitle = Subtitle;
            if (Workflow != null)
                pdfReport.Workflow = Workflow;
            if (AnalysisName != null)
                pdfReport.AnalysisName = AnalysisName;
            if (_analysisSoftwareVersion != null)
                pdfReport.AnalysisSoftwareVersion = _analysisSoftwareVersion;
            pdfReport.IsBaseSpace = _isBaseSpace;
            if (_appName != null)
                pdfReport.AppName = _appName;
            if (_appVersion != null)
                pdfReport.AppVersion = _appVersion;

            // CreateDocument runs after the cover fields are set and before any content is added,
            // so the cover page sees them.
            pdfReport.CreateDocument();

            // Pages
            if (_contentTypes.Count > 0)
            {
                _sectionTitlesIndex = 0;
                _subsectionTitlesIndex = 0;
                _imagesIndex = 0;
                _notesIndex = 0;
                _textEntriesIndex = 0;
                _tablesIndex = 0;
                _PDFTextIndex = 0;

                // sectionCount tracks the section titles on the current page, so every title
                // except the first one on a page gets a two-unit space before it; newpage resets
                // the count. For the tags title, title, newpage, title, the space is added only
                // before the second title.
                int sectionCount = 0;
                foreach (string type in _contentTypes)
                {
                    switch (type)
                    {
                        case "sectiontitle":
                            if (sectionCount > 0)
                                pdfReport.AddSpace(2);
                            if (_sectionTitles.Count > _sectionTitlesIndex)
                                pdfReport.AddSectionTitle(_sectionTitles[_sectionTitlesIndex++]);
                            sectionCount++;
                            break;
                        case "subsectiontitle":
                            // Every subsection title gets one space before it, even when the
                            // previous tag was already a space.
                            pdfReport.AddSpace();
                            if (_subsectionTitles.Count > _subsectionTitlesIndex)
                                pdfReport.AddSubsectionTitle(_subsectionTitles[_subsectionTitlesIndex++]);
                            break;
                        // As in the HTML replay, the table cursor advances whether or not a table
                        // was available.
                        case "table":
                            if (_tables.Count > _tablesIndex)
                                pdfReport.AddTable(_tables[_tablesIndex].Headers, _tables[_tablesIndex].Data);
                            _tablesIndex++;
                            break;
                        case "note":
                            if (_notes.Count > _notesIndex)
                                pdfReport.AddNote(_notes[_notesIndex++]);
                            break;
                        // PDF-only text goes through the same call as ordinary text entries, but
                        // it has its own list and cursor.
                        case "PDFText":
                            if (_PDFText.Count > _PDFTextIndex)
                                pdfReport.AddTextEntry(_PDFText[_PDFTextIndex++]);
                            break;
                        case "textEntry":
                            if (_textEntries.Count > _textEntriesIndex)
                                pdfReport.AddTextEntry(_textEntries[_textEntriesIndex++]);
                            break;
                        // A stored Chart takes priority over Src, so charts appear in the PDF even
                        // when Src holds an embedded data URI. Otherwise Src is tried as given,
                        // then relative to the PDF's folder. An error is reported for the first
                        // miss even if the second path exists, and again if neither exists.
                        case "image":
                            if (_images.Count > _imagesIndex)
                            {
                                ReportImage i = _images[_imagesIndex++];
                                if (i.Chart != null)
                                    pdfReport.AddImage(i.Chart);
                                else if (i.Src != null)
                                {
                                    string path = i.Src;
                                    if (File.Exists(path) == false)
                                    {
                                        OnError(string.Format("Image not found at {0}", path));
                                        path = Path.Combine(directoryName, i.Src);
                                    }
                                    if(File.Exists(path))
                                        pdfReport.AddImage(path);
                                    else
                                        OnError(string.Format("Image not found at {0}", path));
                                }
                            }
                            break;
                        case "space":
                            pdfReport.AddSpace();
                            break;
                        case "newpage":
                            pdfReport.NewPage();
                            sectionCount = 0;
                            break;
                    }
                }
            }

            pdfReport.WriteToFile(outputFilename);
        }
        #endregion

        #region helper methods
        /// <summary>
        /// Create the Ralnedex logo file from Base64 string. Copy this function if you will be generating reports
        /// outside the Isis environment.
        /// </summary>
        /// <param name="filename">Output filename of the logo image.</param>
        public void CreateLogoImageFile(string filename)
        {
            // Decodes the embedded logo into a bitmap and saves it as PNG at filename, replacing
            // any existing file. The nested usings keep the memory stream open until the bitmap is
            // saved and disposed, which a stream-backed Bitmap needs.
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(_ralnedexLogoBase64)))
            using (Bitmap logo = new Bitmap(ms))
            {
                logo.Save(filename, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Make first letter Title format
        /// </summary>
        /// <param name="header">input string for changing format</param>
        /// <returns>A string with first letter capitalized</returns>
        public string UseTitleCase(string header)
        {
            // Wraps the header in a one-element array, passes it to ReportTable's array version
            // and returns the single result. Null or empty input, or a result that is not exactly
            // one element, gives an empty string.
            if (string.IsNullOrEmpty(header))
                return "";

            string returnValue = "";
            ReportTable d = new ReportTable();
            string[] table = d.UseTitleCase(new string[] { header });

            if (table != null && table.Length == 1)
                returnValue = table[0];

            return returnValue;
        }

        /// <summary>
        /// Returns an empty string if no chart is given
        /// </summary>
        /// <returns></returns>
        public string ConvertChartToBase64(Chart chart)
        {
            // Renders the chart as PNG into memory and base64-encodes the bytes; a null chart
            // returns an empty string.
            if (chart != null)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    chart.SaveImage(stream, ChartImageFormat.Png);
                    byte[] imageBytes = stream.ToArray();
                    String chartImageAsBase64 = System.Convert.ToBase64String(imageBytes);
                    return chartImageAsBase64;
                }
            }
            return "";
        }

        public string ConvertChartToEmbedImageSrc(Chart chart)
        {
            // A null chart gives a data URI with an empty payload, because the base64 text is
            // empty.
            string src = String.Format("data:image/png;base64,{0}", ConvertChartToBase64(chart));
            return src;
        }
        public static readonly int[] CoverPageTitleColor = new int[] {255, 180, 65};

        /// <summary>
        /// Recursively split a string by a specified number of characters. A "\n" character (newline) is inserted to turn a string into several lines, each of which is a defined number of characters long.
        /// </summary>
        /// <param name="str">String to be split.</param>
        /// <param name="number">Number of characters.</param>
        public string SplitStringByCharNumber(string str, int number)
        {
            // Null strings and strings no longer than number are returned unchanged. Longer ones
            // are cut into chunks of number characters, with the last chunk holding the remainder;
            // abcdefghij with 4 becomes abcd, efgh and ij joined by newlines. number must be
            // positive, since the loop steps by it.
            if (str != null && str.Length > number)
            {
                List<string> strParts = new List<string>();
                for (int i = 0; i < str.Length; i += number)
                {
                    if (i + number <= str.Length)
                        strParts.Add(str.Substring(i, number));
                    else
                        strParts.Add(str.Substring(i));
                }
                str = String.Join("\n", strParts.ToArray());
                str.TrimEnd('\n');
            }
            return str;
        }

        /// <summary>
        /// If a string is between the number of characters of (number) and (number*2), the string will be split once. Use when there are only two values in the column.
        /// </summary>
        /// <param name="str">String to be split.</param>
        /// <param name="number">Number of characters.</param>
        public string SplitStringOnce(string str, int number)
        {
            // Makes at most one cut. A string longer than number is split into its first number
            // characters and everything after, whatever the remainder's length; abcdefg with 3
            // gives abc and defg on two lines.
            if (str != null && str.Length > number)
            {
                str = String.Join("\n",
                str.Substring(0, number),
                str.Substring(number));
            }
            return str;
        }

        /// <summary>
        /// If a string is greater than the combination of the number of characters of (number1+number2), the string will be split twice. Use when there are only three values in the column maximum.
        /// </summary>
        /// <param name="str">String to be split.</param>
        /// <param name="number1">First number of characters.</param>
        /// <param name="number2">First number of characters.</param>
        public string SplitStringTwice(string str, int number1, int number2)
        {
            // Strings no longer than number1 plus number2 stay unchanged, even when they are
            // longer than number1. Longer ones become three lines; abcdefghij with 3 and 4 gives
            // abc, defg and hij.
            if (str != null && str.Length > number1 + number2)
            {
                str = String.Join("\n",
                str.Substring(0, number1),
                str.Substring(number1, number2),
                str.Substring(number1 + number2));
            }
            return str;
        }
       
        #endregion

        #region Report section methods
        /// <summary>
        /// Add sample information for a per sample summary section
        /// </summary>
        /// <param name="metrics">WorkflowSummaryMetrics object for reading metrics</param>
        /// <param name="additionalInfo">additional rows to append to the sample information table</param>
        public  void AddSampleInformationSection(WorkflowSummaryMetrics metrics, List<string[]> additionalInfo = null)
        {
            // The title is added before the rows are built, so if building fails the section still
            // appears, with a note in place of the table.
            AddSectionTitle("Sample Information");

            List<string[]> sampleInfoList = new List<string[]>();
            try
            {
                // Each label gets a trailing colon, and each value wraps every 65 characters so
                // long identifiers fit the column.
                sampleInfoList.Add(new string[]
                { // Setting Name, Value
                    String.Format("{0}:", UseTitleCase(metrics.SampleMetrics.SampleId.Name)),
                    SplitStringByCharNumber(metrics.SampleMetrics.SampleId.ToFormattedValueString(), 65)
                });

                sampleInfoList.Add(new string[]
                { // Setting Name, Value
                    String.Format("{0}:", UseTitleCase(metrics.SampleMetrics.SampleName.Name)),
                    SplitStringByCharNumber(metrics.SampleMetrics.SampleName.ToFormattedValueString(), 65)
                });

                // The run folder row appears only when _isBaseSpace is off and the metric has a
                // value. Only the last path component is shown, so a value ending in runs/Run01
                // displays as Run01.
                if (_isBaseSpace == false && metrics.SampleMetrics.RunFolder.HasValue())
                {
                    string runFolder = metrics.SampleMetrics.RunFolder.ToFormattedValueString();
                    string runFolderTruncated = new DirectoryInfo(runFolder).Name;
                    sampleInfoList.Add(new string[]
                    { // Setting Name, Value
                        String.Format("{0}:", UseTitleCase(metrics.SampleMetrics.RunFolder.Name)),
                        SplitStringByCharNumber(runFolderTruncated, 65)
                    });
                }

                sampleInfoList.Add(new string[]
                { 
                    // Setting Name, Value
                    String.Format("{0}:", UseTitleCase(metrics.ReadMetrics.TotalPf.Name)),
                    metrics.ReadMetrics.TotalPf.ToFormattedValueString()
                });

                if (metrics.BaseMetrics.PercentQ30.HasValue())
                {
                    sampleInfoList.Add(new string[]
                    { // Setting Name, Value
                        String.Format("{0}:", UseTitleCase(metrics.BaseMetrics.PercentQ30.Name)), 
                        metrics.BaseMetrics.PercentQ30.ToFormattedValueString()
                    });
                }

                // Caller-supplied rows are appended after the built-in rows.
                if(additionalInfo != null && additionalInfo.Count > 0)
                    sampleInfoList.AddRange(additionalInfo);
            }
            catch(Exception e)
            {
                OnError("Unable to provide sample information: " + e);

                AddNote("Unable to provide sample information.");    
                sampleInfoList.Clear();
            }

            if (sampleInfoList.Count > 0)
                AddTable(sampleInfoList);
        }

        /// <summary>
        /// Add read level summary
        /// </summary>
        public void AddReadLevelSummarySection(WorkflowSummaryMetrics metrics)
        {
            // One row per read. The second row is added only when the read 2 aligned total has a
            // value, so single-read data gives a one-row table.
            AddSubsectionTitle("Read Level Statistics");

            List<string> readertitle = new List<string>();
            readertitle.AddRange(new[]
            {
                "Read",
                 metrics.ReadMetrics.TotalAligned.Name,
                 metrics.ReadMetrics.PercentAligned.Name,
            });

            List<string[]> readdata = new List<string[]> { new string[]
                {
                    "1", metrics.ReadMetrics.TotalAlignedRead1.ToFormattedValueString(),
                    metrics.ReadMetrics.PercentAlignedRead1.ToFormattedValueString()
                }
            };           

            if (metrics.ReadMetrics.TotalAlignedRead2.HasValue())
            {
                readdata.Add(new string[]
                {
                    "2",metrics.ReadMetrics.TotalAlignedRead2.ToFormattedValueString(),
                    metrics.ReadMetrics.PercentAlignedRead2.ToFormattedValueString()
                });
            }

            AddTable(readertitle.ToArray(), readdata);
        }

        /// <summary>
        /// Add base level summary
        /// </summary>
        public void AddBaseLevelSummarySection(WorkflowSummaryMetrics metrics)
        {
            // Columns are the read number, aligned total, percent aligned, percent Q30 and
            // mismatch rate. The optional second-read row follows the same rule as the read-level
            // table.
            AddSubsectionTitle("Base Level Statistics");

            List<string> basetitle = new List<string>();
            basetitle.AddRange(new[]
            {
            "Read",
            metrics.BaseMetrics.TotalAligned.Name,
            metrics.BaseMetrics.PercentAligned.Name,
            metrics.BaseMetrics.PercentQ30.Name,
            metrics.BaseMetrics.MismatchRate.Name
            });

            List<string[]> basedata = new List<string[]>
            {
                new string[]
                {
                    "1",
                    metrics.BaseMetrics.TotalAlignedRead1.ToFormattedValueString(),
                    metrics.BaseMetrics.PercentAlignedRead1.ToFormattedValueString(),
                    metrics.BaseMetrics.PercentQ30Read1.ToFormattedValueString(),
                    metrics.BaseMetrics.MismatchRateRead1.ToFormattedValueString(),
                }
            };

            if (metrics.BaseMetrics.TotalAlignedRead2.HasValue())
            {
                basedata.Add(new string[]
                {
                    "2",
                    metrics.BaseMetrics.TotalAlignedRead2.ToFormattedValueString(),
                    metrics.BaseMetrics.PercentAlignedRead2.ToFormattedValueString(),
                    metrics.BaseMetrics.PercentQ30Read2.ToFormattedValueString(),
                    metrics.BaseMetrics.MismatchRateRead2.ToFormattedValueString(),
                });
            }

            AddTable(basetitle.ToArray(), basedata);
        }

        public void AddSmallVariantsSection(WorkflowSummaryMetrics metrics)
        {
            // The first header cell is blank because that column holds the row labels. The same
            // header array is reused for both optional tables further down.
            AddSectionTitle("Small Variants Summary");

            List<string> table = new List<string>();
            List<string[]> rows = new List<string[]>();

            table.AddRange(new[]
            {
            "", 
            metrics.VariantMetrics.SNV.TotalPassing.Name, 
            metrics.VariantMetrics.Insertion.TotalPassing.Name, 
            metrics.VariantMetrics.Deletion.TotalPassing.Name
            });  // Header 

            rows.Add(new[]
            {
                "Total Passing", 
                metrics.VariantMetrics.SNV.TotalPassing.ToFormattedValueString(), 
                metrics.VariantMetrics.Insertion.TotalPassing.ToFormattedValueString(),
                metrics.VariantMetrics.Deletion.TotalPassing.ToFormattedValueString()
            });

            // The database-percentage row depends only on the SNV value. When it is shown, the
            // insertion and deletion cells are formatted whether or not they have values.
            if (metrics.VariantMetrics.SNV.PercentPassingInDbSnp.HasValue())
            {
                rows.Add(new[]
                { 
                    "Percent Found in dbSNP",
                    metrics.VariantMetrics.SNV.PercentPassingInDbSnp.ToFormattedValueString(),
                    metrics.VariantMetrics.Insertion.PercentPassingInDbSnp.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.PercentPassingInDbSnp.ToFormattedValueString()
                });
            }

            rows.Add(new[] 
            { 
                "Het/Hom Ratio",
                metrics.VariantMetrics.SNV.HetHomRatio.ToFormattedValueString(),
                metrics.VariantMetrics.Insertion.HetHomRatio.ToFormattedValueString(),
                metrics.VariantMetrics.Deletion.HetHomRatio.ToFormattedValueString()
            });

            // Ts/Tv only applies to SNVs, so the insertion and deletion columns show a dash.
            rows.Add(new[] 
            { 
                "Ts/Tv Ratio",
                 metrics.VariantMetrics.SNV.TsTvRatio.ToFormattedValueString(), 
                 "-", 
                 "-"
            });

            AddTable(table.ToArray(), rows);

            // The sequence-context and consequence tables, with their notes, appear only when the
            // small-variant statistics flag is set.
            if ( metrics.VariantMetrics.SmallVariantStatisticsFlag)
            {
                AddSpace();
                AddSubsectionTitle("Variants by Sequence Context");

                rows = new List<string[]>
                {
                    new[]
                {
                "In Genes",
                metrics.VariantMetrics.SNV.InGenes.ToFormattedValueString(),
                metrics.VariantMetrics.Insertion.InGenes.ToFormattedValueString(), 
                metrics.VariantMetrics.Deletion.InGenes.ToFormattedValueString()
                    },

                    new[]
                {
                    "In Exons", 
                    metrics.VariantMetrics.SNV.InExons.ToFormattedValueString(), 
                    metrics.VariantMetrics.Insertion.InExons.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.InExons.ToFormattedValueString()
                    },
                    new[]
                {
                    "In Coding Regions", 
                    metrics.VariantMetrics.SNV.InCodingRegions.ToFormattedValueString(), 
                    metrics.VariantMetrics.Insertion.InCodingRegions.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.InCodingRegions.ToFormattedValueString()
                    },
                    new[]
                {
                    "In UTR Regions",
                    metrics.VariantMetrics.SNV.InUtrRegions.ToFormattedValueString(), 
                    metrics.VariantMetrics.Insertion.InUtrRegions.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.InUtrRegions.ToFormattedValueString()
                    },
                    new[]
                {
                    "In Splice Site Regions", 
                    metrics.VariantMetrics.SNV.InSpliceSiteRegions.ToFormattedValueString(), 
                    metrics.VariantMetrics.Insertion.InSpliceSiteRegions.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.InSpliceSiteRegions.ToFormattedValueString()
                    }
                };

                // The microRNA row is included when at least one of the three variant types has
                // the metric and its value is not zero. A null value also passes, since a lifted
                // comparison with zero is true for null. When every present value is zero, or none
                // is present, the row is omitted.
                if ((metrics.VariantMetrics.SNV.InMatureMicroRNA.HasValue() &&
                     (metrics.VariantMetrics.SNV.InMatureMicroRNA.Value != 0 ||
                      !metrics.VariantMetrics.SNV.InMatureMicroRNA.Value.HasValue)) ||
                    (metrics.VariantMetrics.Insertion.InMatureMicroRNA.HasValue() &&
                     (metrics.VariantMetrics.Insertion.InMatureMicroRNA.Value != 0 ||
                      !metrics.VariantMetrics.Insertion.InMatureMicroRNA.Value.HasValue)) ||
                    (metrics.VariantMetrics.Deletion.InMatureMicroRNA.HasValue() &&
                     (metrics.VariantMetrics.Deletion.InMatureMicroRNA.Value != 0 ||
                      !metrics.VariantMetrics.Deletion.InMatureMicroRNA.Value.HasValue)))
                {
                    rows.Add(new[]
                {
                    "In Mature microRNA",
                    metrics.VariantMetrics.SNV.InMatureMicroRNA.ToFormattedValueString(),
                    metrics.VariantMetrics.Insertion.InMatureMicroRNA.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.InMatureMicroRNA.ToFormattedValueString()
                    });
                }

                AddTable(table.ToArray(), rows);
                AddNote("Genes include exons, introns and UTR regions. Exons include coding and UTR regions. UTR regions include 5' and 3' UTR regions. Splice site regions include regions annotated as splice acceptor, splice donor, splice site or splice region.");
                AddSpace();
                AddSubsectionTitle("Variants by Consequence");

                rows = new List<string[]>
                {     
                    new[]
                {
                    "Frameshifts", 
                    "-", 
                    metrics.VariantMetrics.Insertion.Frameshift.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.Frameshift.ToFormattedValueString()            
                    },

                    new[]
                {
                    "Non-synonymous", 
                    metrics.VariantMetrics.SNV.NonSynonymous.ToFormattedValueString(),
                    metrics.VariantMetrics.Insertion.NonSynonymous.ToFormattedValueString(), 
                    metrics.VariantMetrics.Deletion.NonSynonymous.ToFormattedValueString()
                    },

                    new[]
                {
                    "Synonymous", 
                    metrics.VariantMetrics.SNV.Synonymous.ToFormattedValueString(), 
                    "-", 
                    "-"
                    },

                    new[]
                {
                    "Stop Gained", 
                    metrics.VariantMetrics.SNV.StopGained.ToFormattedValueString(), 
                    metrics.VariantMetrics.Insertion.StopGained.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.StopGained.ToFormattedValueString()
                    },

                    new[]
                {
                    "Stop Lost", 
                    metrics.VariantMetrics.SNV.StopLost.ToFormattedValueString(), 
                    metrics.VariantMetrics.Insertion.StopLost.ToFormattedValueString(),
                    metrics.VariantMetrics.Deletion.StopLost.ToFormattedValueString()
                    }
                };

                // A dash marks combinations that have no value for that variant type, such as
                // synonymous indels or SNV frameshifts.
                AddTable(table.ToArray(), rows);
                AddNote("Variation consequences are calculated following the guidelines at http://uswest.ensembl.org/info/genome/variation/predicted_data.html#consequences");
            }
        }

        public void AddLargeVariantsSection(WorkflowSummaryMetrics metrics)
        {
            // Nothing is added unless SV or CNV statistics are flagged. The In Genes column
            // appears only when the SV insertion in-genes metric has a value, and that choice
            // applies to every row, CNV included.
            if (metrics.VariantMetrics.SVStatisticsFlag || metrics.VariantMetrics.CNVStatisticsFlag)
            {
                AddSectionTitle("Structural Variants Summary");

                string[] table;
                List<string[]> rows = new List<string[]>();
                if (metrics.VariantMetrics.SVInsertion.InGenes.HasValue())
                {
                    table = new[] { "Variant Type", "Total", "In Genes" };
                    if (metrics.VariantMetrics.SVStatisticsFlag)
                    {
                        rows.AddRange(new List<string[]>
                    {
                        new[]
                    { 
                        metrics.VariantMetrics.SVInsertion.Total.Name, 
                        metrics.VariantMetrics.SVInsertion.Total.ToFormattedValueString(), 
                        metrics.VariantMetrics.SVInsertion.InGenes.ToFormattedValueString()
                        },

                        new[]
                    {
                        metrics.VariantMetrics.SVDeletion.Total.Name, 
                        metrics.VariantMetrics.SVDeletion.Total.ToFormattedValueString(), 
                        metrics.VariantMetrics.SVDeletion.InGenes.ToFormattedValueString()
                        },
                        new[]
                    {
                        metrics.VariantMetrics.SVTandemDuplication.Total.Name, 
                        metrics.VariantMetrics.SVTandemDuplication.Total.ToFormattedValueString(),
                        metrics.VariantMetrics.SVTandemDuplication.InGenes.ToFormattedValueString() 
                        },
                        new[]
                    { 
                        metrics.VariantMetrics.SVInversion.Total.Name,
                        metrics.VariantMetrics.SVInversion.Total.ToFormattedValueString(), 
                        metrics.VariantMetrics.SVInversion.InGenes.ToFormattedValueString()
                        }
                    });
                    }

                    if (metrics.VariantMetrics.CNVStatisticsFlag)
                    {
                        // The CNV row is inserted at index 0 after the SV rows, so it always comes
                        // first. With only the CNV flag set, it is the only row.
                        rows.Insert(0, new[]
                    { 
                        metrics.VariantMetrics.CNV.Total.Name,
                        metrics.VariantMetrics.CNV.Total.ToFormattedValueString(), 
                        metrics.VariantMetrics.CNV.InGenes.ToFormattedValueString()
                    });
                    }                }
                else
                {
                    table = new[] { "Variant Type", "Total" };
                    if (metrics.VariantMetrics.SVStatisticsFlag)
                    {
                        rows.AddRange(new List<string[]>
                    {
                        new[]
                    {
                        metrics.VariantMetrics.SVInsertion.Total.Name,
                        metrics.VariantMetrics.SVInsertion.Total.ToFormattedValueString()
                        },

                        new[]
                    {
                        metrics.VariantMetrics.SVDeletion.Total.Name, 
                        metrics.VariantMetrics.SVDeletion.Total.ToFormattedValueString()
                        },

                        new[]
                    { 
                        metrics.VariantMetrics.SVTandemDuplication.Total.Name,
                        metrics.VariantMetrics.SVTandemDuplication.Total.ToFormattedValueString()
                        },

                        new[]
                    { 
                        metrics.VariantMetrics.SVInversion.Total.Name,
                        metrics.VariantMetrics.SVInversion.Total.ToFormattedValueString()
                        }
                    });
                    }

                    if (metrics.VariantMetrics.CNVStatisticsFlag)
                    {
                        // Same placement as above, for the two-column layout without In Genes.
                        rows.Insert(0, new[]
                    { 
                        metrics.VariantMetrics.CNV.Total.Name, 
                        metrics.VariantMetrics.CNV.Total.ToFormattedValueString()
                    });
                    }
                }

                AddTable(table, rows);
            }
        }

        public void AddFragmentLengthSection(WorkflowSummaryMetrics metrics)
        {
            // The section is skipped entirely when the maximum fragment length has no value.
            // Otherwise a single row shows median, minimum, maximum and standard deviation, each
            // with bp appended.
            if (metrics.FragmentLengthMetrics.Max.Value.HasValue)
            {
                AddSectionTitle("Fragment Length Summary");
                string[] tableheaders = new[]{metrics.FragmentLengthMetrics.Median.Name.ToString(), "Minimum",  "Maximum", "Standard deviation" };
                AddTable(tableheaders, new [] { String.Format("{0} bp", metrics.FragmentLengthMetrics.Median.ToFormattedValueString()),
                    String.Format("{0} bp", metrics.FragmentLengthMetrics.Min.ToFormattedValueString()), 
                    String.Format("{0} bp", metrics.FragmentLengthMetrics.Max.ToFormattedValueString()), 
                    String.Format("{0} bp", metrics.FragmentLengthMetrics.SD.ToFormattedValueString()) });
            }
        }

        public void AddDuplicateSection(WorkflowSummaryMetrics metrics)
        {
            // The title is always added. The duplicate percentage table replaces the explanatory
            // text only when that metric has a value.
            AddSectionTitle("Duplicate Information");

            if (metrics.ReadMetrics.PercentDuplicateClusters.HasValue())
            {
                //prepare header when duplicates are in workflow summary metrics
                string[] tableheaders = new[]
                { 
                    // Header:
                    metrics.ReadMetrics.PercentDuplicateClusters.Name
                };

                AddTable(tableheaders, new[] { metrics.ReadMetrics.PercentDuplicateClusters.ToFormattedValueString() });
            }
            else
                AddTextEntry("Duplicates are only reported for paired-end reads and if PCR duplicate flagging was selected in the settings.");
        }

        public void AddAnalysisDetailsSection(WorkflowSummaryMetrics metrics,
            SecondaryAnalysisWorkflow workflow,
            int sampleIndex, List<string[]> additionalSettings = null)
        {
            // workflow may be null, which leaves out every workflow-derived row and gives
            // SoftwareVersion null for custom executable paths. When workflow is not null, the
            // code reads workflow.WorkflowSettings without a null check.
            SoftwareVersion softwareVer = new SoftwareVersion(workflow == null ? null : workflow.WorkflowSettings.CustomExecutablePaths);

            // The VCF path is AlignmentFolder joined with the filename-safe sample name plus .vcf,
            // so a safe name of S1 gives S1.vcf in that folder. The annotation marker is checked
            // once here, and the result is reused by all three tables.
            string sampleName = metrics.SampleMetrics.SampleName.ToFormattedValueString();
            sampleName = FileCommon.GetStrictFilenameFriendlyName(sampleName);
            string sampleString = string.Format("{0}.", sampleName);
            string vcfPathPrefix = Path.Combine(AnalysisInfo.AlignmentFolder, sampleString);
            string vcfFile = vcfPathPrefix + "vcf";
            bool IasAnnotationFlag = CheckforIasAnnotationInVcf(vcfFile);

            AddSectionTitle("Analysis Details");
            AddSubsectionTitle("Settings");

            // Add Analysis Settings table:
            string[] settingstableheaders = new[]
            {
                // Settings Table, Setting Name, Value
                "Setting Name",
                "Value"
            };
            List<string[]> settingstabledata = new List<string[]>();
            // Each of the three tables has its own try block, so a failure drops only that table
            // and replaces it with a note, leaving the others intact.
            try
            {
                if (metrics.SampleMetrics.ReferenceGenome.HasValue())
                {
                    settingstabledata.Add(new[]
                { // Setting Name, Value
                    "Reference Genome",
                    SplitStringOnce(metrics.SampleMetrics.ReferenceGenome.ToFormattedValueString(),55)
                });
                }

                if (workflow != null)
                {
                    string annotationSourceString = "None";
                    // Annotation rows need both the annotator setting and the marker line in the
                    // VCF. When the configured source is empty, a fixed default name is shown
                    // instead.
                    if (workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.IAS)
                    {
                        if (IasAnnotationFlag)
                        {
                            if (!string.IsNullOrEmpty(workflow.WorkflowSettings.VarCallerSettings.AnnotationSource))
                            {
                                annotationSourceString = workflow.WorkflowSettings.VarCallerSettings.AnnotationSource;
                            }
                            else
                            {
                                annotationSourceString = "RefSeq";
                            }

                            settingstabledata.Add(new[]
                        { // Setting Name, Value
                            "Annotation Source",
                            UseTitleCase(annotationSourceString)
                        });                  

                            settingstabledata.Add(new[]
                        { // Setting Name, Value
                            "Annotation URI",
                            SplitStringOnce(softwareVer.GetVersion("annotationuri", vcfFile),55)
                        });
                        }
                    }

                    // A depth cutoff of zero or less counts as unset and is left out.
                    if (workflow.WorkflowSettings.VarCallerSettings != null && workflow.WorkflowSettings.VarCallerSettings.Filters.MinimumDepthCutoff > 0)
                    {
                        settingstabledata.Add(new[]
                    { // Setting Name, Value
                        "Depth Threshold",
                        workflow.WorkflowSettings.VarCallerSettings.Filters.MinimumDepthCutoff.ToString()
                    });
                    }

                    if (workflow.ResequencingSettings != null)
                    {
                        settingstabledata.Add(new[] 
                    { // Setting Name, Value
                        "Flag PCR Duplicates", 
                        workflow.ResequencingSettings.FlagPCRDuplicates.ToString() 
                    });
                    }
                }

                if (additionalSettings != null && additionalSettings.Count > 0)
                    settingstabledata.AddRange(additionalSettings);
            }
            catch (Exception e)
            {
                OnError("Unable to provide settings: " + e);

                AddNote("Unable to provide settings.");
                settingstabledata.Clear();
            }

            if (settingstabledata != null && settingstabledata.Count > 0)
                AddTable(settingstableheaders, settingstabledata);

            AddSpace();
            AddSubsectionTitle("Software Versions");

            // Add Software Versions table:
            string[] versiontableheaders = new[]
            {
                // Version Table, Name, Version
                "Software",
                "Version"
            };
            List<string[]> versiontabledata = new List<string[]>();
            try
            {
                // An app row heads the table only when _isBaseSpace is on and an app name was
                // read; a missing app version shows NA.
                if (_isBaseSpace && !String.IsNullOrEmpty(_appName))
                {
                    versiontabledata.Add(new[]
                { // Name, Version
                    String.Format("{0} (BaseSpace Workflow)", _appName),
                    String.IsNullOrEmpty(_appVersion) ? "NA" : _appVersion
                });
                }

                // The analysis software row is always present; it shows NA when the assembly
                // version could not be read.
                versiontabledata.Add(new[] 
                { 
                    // Name, Version
                    "Isis (Analysis Software)",
                    String.IsNullOrEmpty(_analysisSoftwareVersion) ? "NA" : _analysisSoftwareVersion
                });
                                
                versiontabledata.Add(new[]
                { 
                    // Name, Version
                    String.Format("{0}", UseTitleCase("SAMtools")),
                    softwareVer.GetVersion("samtools")
                });

                if (workflow != null)
                {
                    if (workflow.ResequencingSettings != null)
                    {
                        // The aligner's enum name serves as both the display name and the key for
                        // the version lookup.
                        string alignerEnum = workflow.ResequencingSettings.Aligner.ToString();
                        versiontabledata.Add(new[]
                    { // Name, Version
                        String.Format("{0} (Aligner)", UseTitleCase(alignerEnum)),
                        softwareVer.GetVersion(alignerEnum)
                    });

                        // This row is added only when HS metrics calculation is enabled.
                        if (workflow.ResequencingSettings.PicardHsMetrics)
                        {
                            versiontabledata.Add(new[]
                        { // Name, Version
                            String.Format("{0} (Calculate HS Metrics)", UseTitleCase("picard")),
                            softwareVer.GetVersion("picard")
                        });
                        }
                    }

                    if (workflow.WorkflowSettings != null)
                    {
                        string variantCallerEnum;
                        variantCallerEnum = variantCallerEnum = workflow.WorkflowSettings.VariantCaller.ToString();

                        // One variant caller gets a fixed display name, and the others use their
                        // title-cased enum name. The version lookup searches the logs and variants
                        // folders under AlignmentFolder.
                        versiontabledata.Add(new[] 
                    { // Name, Version
                        (variantCallerEnum == SupportedVariantCallers.ISAAC.ToString()) 
                            ? "Isaac Variant Caller"
                            : String.Format("{0} (Variant Caller)", UseTitleCase(variantCallerEnum)),
                        softwareVer.GetVersion(variantCallerEnum, 
                        new[] 
                        { 
                            Path.Combine(AnalysisInfo.AlignmentFolder, "VariantCallingLogs"),
                            Path.Combine(AnalysisInfo.AlignmentFolder, "Variants")
                        })
                    });


                        // Without the VCF marker, the annotation service row shows None rather
                        // than a looked-up version.
                        if (workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.IAS)
                        {
                            versiontabledata.Add(new[] 
                        { String.Format("{0} (Annotation Service)", "IAS"),
                          IasAnnotationFlag ? softwareVer.GetVersion("ias", vcfFile):"None" 
                        });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OnError("Unable to provide software versions: " + e);

                AddNote("Unable to provide software versions.");
                versiontabledata.Clear();
            }

            if (versiontabledata != null && versiontabledata.Count > 0)
                AddTable(versiontableheaders, versiontabledata);

            // Add Data collection table:
            string[] datatableheaders = new[]
            {
                // Data collection Table, Name, Version
                "Data collection",
                "Version"
            };
            List<string[]> datatabledata = new List<string[]>();
            try
            {
                if (workflow != null)
                {
                    // The dataset row follows the same two conditions as the annotation settings
                    // rows.
                    if (workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.IAS)
                    {
                        if (IasAnnotationFlag)
                        {
                            datatabledata.Add(new[] 
                            { 
                                // Name, Version
                                "Annotation Dataset",
                                softwareVer.GetVersion("annotationdataset", vcfFile)
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OnError("Unable to provide data versions: " + e);

                AddNote("Unable to provide data versions.");
                datatabledata.Clear();
            }

            // The data collections subsection and its space are added only when a row exists. The
            // settings and versions subsections always get their titles.
            if (datatabledata != null && datatabledata.Count > 0)
            {
                AddSpace();
                AddSubsectionTitle("Data collections");
                AddTable(datatableheaders, datatabledata);
            }
        }

        /// <summary>
        /// Reads the VCF line by line and stops at the first line that starts with the marker; when
        /// the marker is absent, the whole file is read. A null, empty or nonexistent path returns
        /// false. Read-write sharing lets the file be read while another handle has it open for
        /// writing.
        /// </summary>
        public static bool  CheckforIasAnnotationInVcf(string VcfPath)
        {
            bool flag = false;
            if (!string.IsNullOrEmpty(VcfPath)&& File.Exists(VcfPath))
            {
                using (FileStream filestream = new FileStream(VcfPath, FileMode.Open, FileAccess.Read,FileShare.ReadWrite))
                using (var file = new StreamReader(filestream))
                {
                    string line = null;
                    while ((line=file.ReadLine())!=null)
                    {
                        if(line.StartsWith("##annotator=EldeNoService"))
                        {
                            flag = true;
                            break;
                        }
                    }
                }
            }
           return flag;
        }

        /// <summary>
        /// Coverage histogram section
        /// </summary>
        public void AddCoverageHistogram(string PathPrefix, string Title = "Depth of Coverage", string xAxixLabel = "Depth of Sequencing Coverage", 
            string yAxisLabel = "Number of Bases Covered", bool AddTargetCoverageTable = false)
        {
            // Reads <prefix>CoverageHistogram.txt. When images are not embedded, the chart is
            // saved as <prefix>report_coveragehistogram.png and referenced by its file name.
            string coverageHistogramFile = String.Format("{0}CoverageHistogram.txt", PathPrefix);
            long MinHistogramCoverage = 0;
            long IdealHistogramWidth = 300;
            // The parser always overwrites both ref values. The chart receives
            // MinHistogramCoverage plus the width and MinHistogramCoverage as its two integer
            // bounds.
            Tuple<List<long>, List<long>> coverageHistogramData = ParseCoverageHistogramFile(coverageHistogramFile, ref MinHistogramCoverage, ref IdealHistogramWidth);
            Chart coverageHistogramChart = Charts.CreateChart(SeriesChartType.Area, Title, xAxixLabel, yAxisLabel, coverageHistogramData.Item1.ToArray(), coverageHistogramData.Item2.ToArray(), false, (int)(MinHistogramCoverage + IdealHistogramWidth), "{0:N0}", (int)MinHistogramCoverage);

            string reportCoverageHIstogramImageFile = String.Format("{0}report_coveragehistogram.png", PathPrefix);
            string imageSrc = "";
            if (EmbedImages) imageSrc = ConvertChartToEmbedImageSrc(coverageHistogramChart);
            else if (!String.IsNullOrEmpty(reportCoverageHIstogramImageFile)) 
            {
                imageSrc = Path.GetFileName(reportCoverageHIstogramImageFile);
                coverageHistogramChart.SaveImage(reportCoverageHIstogramImageFile, ChartImageFormat.Png);
            } 
            else OnError("Images are not embed and no PNG file path was specified.");

            // The chart object is stored with the image so the PDF draws it directly, while the
            // HTML uses imageSrc.
            AddImage(imageSrc, "Depth of Coverage", coverageHistogramChart);

            // The depth table is built from the second list of the parsed data, which holds the
            // per-line counts.
            if (AddTargetCoverageTable)
            {
                AddSpace();
                AddSpace();
                AddTable(new[] { "Depth of Sequencing \nCoverage", "Number of Targeted Bases \nCovered at Depth", "Total Targeted Bases \nCovered", "Target Coverage" }, CreateCoverageDepthTableData(coverageHistogramData.Item2));
                AddNote("Note: Reads marked as duplicates by the aligner are removed for the statistics in this table. Results are not directly comparable to the target coverage values listed above.");
            }
        }

        /// <summary>
        /// Treats list index i as depth i. For each listed depth x, it sums entries 0 to x-1 as the
        /// bases below x, then reports the count at x, the bases at or above x, and their
        /// percentage of the total. With a total of 1000 and 100 bases below depth 10, the 10X row
        /// shows 900 and 90.0%. The list needs at least 201 entries because index 200 is read; an
        /// empty or all-zero list gives no rows.
        /// </summary>
        private List<string[]> CreateCoverageDepthTableData(List<long> coverageHistogramData)
        {
            List<string[]> tableData = new List<string[]>();
            long totalTargetedBases = 0;
            foreach(long x in coverageHistogramData) totalTargetedBases += x;
            if(totalTargetedBases > 0)
            {                
                foreach(int x in new List<int>() { 1,10,20,30,50,100,150,200 }) 
                {
                    long totalTargetedBasesAtDepth = 0;
                    for(int i = 0; i < x; i++)
                        totalTargetedBasesAtDepth += coverageHistogramData[i];

                    var row = new []
                    {
                        String.Format("{0}X", x), 
                        String.Format("{0:N0}", coverageHistogramData[x]),
                        String.Format("{0:N0}", totalTargetedBases - totalTargetedBasesAtDepth),
                        String.Format("{0:F1}%", 100 - ((double)totalTargetedBasesAtDepth * 100.0/(double)totalTargetedBases))
                    };
                    tableData.Add(row);
                }                
                                
            }
            return tableData;
        }

        /// <summary>
        /// Section to combine data from mutliple summary files for each sample into a single aggregate summary file
        /// </summary>
        public void MergeSummaryFiles(string Header = "Aggregate Summary Report", List<WorkflowSummaryMetrics.SummaryNotes> NotesForSummaryFile = null)
        {
            // Looks for <AlignmentFolder>/<safe name>_S<n>.summary.csv for each sample, with n
            // counting from 1 in sheet order, so a second sample named Tumor gives
            // Tumor_S2.summary.csv. Missing files are skipped, so the aggregate has one column per
            // file found, not one per sample.
            int SampleCount = Sheet.Samples.Count;
            List<OrderedDictionary> summaries = new List<OrderedDictionary>();
            for (int sampleIndex = 0; sampleIndex < SampleCount; sampleIndex++)
            {
                string sampleName = Sheet.Samples[sampleIndex].Name;
                sampleName = FileCommon.GetStrictFilenameFriendlyName(sampleName);
                string sampleString = string.Format("{0}_S{1}", sampleName, (sampleIndex + 1));
                string analysisFolder = Path.Combine(AnalysisInfo.AlignmentFolder, sampleString);
                string summaryFile = string.Format("{0}.summary.csv", analysisFolder);

                if (File.Exists(summaryFile))
                {
                    OrderedDictionary currSummary = ParseSummaryFileAsDictionary(summaryFile);
                    summaries.Add(currSummary);
                }
            }

            // The aggregate always goes to aggregate.summary.csv in AlignmentFolder and overwrites
            // any existing file, even when no sample files were found.
            string aggregateFilename = Path.Combine(AnalysisInfo.AlignmentFolder, "aggregate.summary.csv");
            WriteAggregateSummary(summaries, aggregateFilename, Header, NotesForSummaryFile);
        }

        /// <summary>
        ///     Read ordered array from sample summary file
        /// </summary>
        /// <param name="SummaryFilename"></param>
        /// <returns></returns>
        private OrderedDictionary ParseSummaryFileAsDictionary(string SummaryFilename)
        {
            // Keeps the first two cells of each row as header and value, in file order. Rows with
            // fewer than two cells are skipped, as are note rows with or without a leading quote.
            // A header repeated within one file makes Add throw, because OrderedDictionary keys
            // must be unique.
            OrderedDictionary Values = new OrderedDictionary();
            List<List<string>> CsvInfo = CSVReader.ParseCSVReportFile(SummaryFilename, false);
            foreach (List<string> Entry in CsvInfo)
            {
                if (!Entry[0].StartsWith("Note:")        // Skip notes
                    && !Entry[0].StartsWith("\"Note:")   // Skip notes (double quote surrounded string)
                    && Entry.Count >= 2)
                {
                    // CSV Format: <Header>,<Data>
                    Values.Add(Entry[0], Entry[1]);
                }
            }
            return Values;
        }

        /// <summary>
        ///     Store data from multiple summary files in one report file
        /// </summary>
        /// <param name="SummaryData"></param>
        /// <param name="OutputFilename"></param>
        /// <param name="NotesForSummaryFile"></param>
        /// <param name="Header"></param>
        private void WriteAggregateSummary(List<OrderedDictionary> SummaryData, string OutputFilename, string Header, List<WorkflowSummaryMetrics.SummaryNotes> NotesForSummaryFile)
        {
            // Compile keys
            List<string> KeyList = new List<string>();
            // Headers are merged in first-seen order across files, so a header found only in a
            // later file goes after all headers from earlier files.
            foreach (OrderedDictionary sampleData in SummaryData)
            {
                foreach (String headername in sampleData.Keys)
                {
                    if (!KeyList.Contains(headername))
                        KeyList.Add(headername);
                }
            }

            // Write aggregate file
            using (StreamWriter Output = new StreamWriter(OutputFilename, false))
            {
                // Layout is an optional title line, each note, a blank line, then one row per
                // header. Each row holds the header, an average, and each file's value, with NA
                // where a file lacks that header.
                if (!String.IsNullOrEmpty(Header))
                    Output.WriteLine(Header);
                if (NotesForSummaryFile != null && NotesForSummaryFile.Count > 0)
                {
                    foreach (WorkflowSummaryMetrics.SummaryNotes eachNote in NotesForSummaryFile)
                    {
                        eachNote.Write(Output);
                    }
                }

                Output.WriteLine();

                string colname = "";
                foreach (string headername in KeyList)
                {
                    List<string> columnList = new List<string>();
                    foreach (OrderedDictionary sampleData in SummaryData)
                    {
                        if (sampleData.Contains(headername))
                        {
                            columnList.Add(sampleData[headername].ToString());
                        }
                        else
                        {
                            columnList.Add("NA");
                        }
                    }

                    // The sample ID and name rows put the word Average in the second column, which
                    // labels that column for the metric rows below them.
                    if (headername.Equals("Sample ID") || headername.Equals("Sample Name"))
                        colname = "Average";
                    else
                        colname = CalculateAverage(columnList.ToArray());

                    List<string> row = new List<string>();
                    row.Add(headername);
                    row.Add(colname);
                    row.AddRange(columnList);
                    Output.WriteLine(CSVWriter.GetLine(row.ToArray()));
                }
            }
        }

        /// <summary>
        ///     Calculate metric averages to prepare for formatting
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        private string CalculateAverage(string[] values)
        {
            // The first value that is neither empty nor NA decides how all values are averaged: as
            // percentages when it ends in %, as decimals when it has a dot and no txt, otherwise
            // as whole numbers. If no such value exists, or the first one fits none of these
            // cases, the result is NA. In the chosen branch, values that fail to parse are left
            // out of both the sum and the count.
            string returnval = "NA";
            long result;
            int count = 0;

            // Check for first numeric value
            int offset = 0;
            foreach (string value in values)
            {
                if (value.Length > 0 && value.Equals("NA") == false) break;
                offset++;
            }

            // Return "NA" if can't find numeric value
            if (offset >= values.Length) return returnval;

            // For 12.5%, NA and 7.5%, NA fails to parse once its last character is removed, so the
            // result is 20 divided by 2, formatted as 10.0%.
            if (values[offset].EndsWith("%"))
            {
                double totalValue = 0;
                count = 0;
                foreach (string value in values)
                {
                    try
                    {
                        totalValue += Double.Parse(value.Substring(0, value.Length - 1));
                        count++;
                    }
                    catch
                    {
                    }
                }
                returnval = string.Format("{0:F1}%", count > 0 ? totalValue / count : 0);
            }
            else if (values[offset].Contains(".") && !values[offset].Contains("txt"))
            {
                double totalValue = 0;
                count = 0;
                foreach (string value in values)
                {
                    try
                    {
                        totalValue += Double.Parse(value);
                        count++;
                    }
                    catch
                    {
                    }
                }
                returnval = string.Format("{0:F1}", count > 0 ? totalValue / count : 0);
            }
            else if (Int64.TryParse(values[offset], out result))
            {
                long totalValue = 0;
                count = 0;
                foreach (string value in values)
                {
                    try
                    {
                        totalValue += Int64.Parse(value);
                        count++;
                    }
                    catch
                    {
                    }
                }
                returnval = string.Format("{0:0}", count > 0 ? (double)totalValue / (double)count : 0);
            }

            return returnval;
        }

        /// <summary>
        ///     Take raw data and process histogram information for output
        /// </summary>
        /// <param name="inputFile"></param>
        /// <returns></returns>
        public Tuple<List<long>, List<long>> ParseCoverageHistogramFile(string inputFile)
        {
            // Convenience overload for callers that need only the two parsed lists; the range
            // values are computed and then discarded.
            long MinHistogramCoverage = 0;
            long IdealHistogramWidth = 0;
            return ParseCoverageHistogramFile(inputFile, ref MinHistogramCoverage, ref IdealHistogramWidth);
        }

        /// <summary>
        ///     Take raw data and process histogram information for output
        /// </summary>
        /// <param name="inputFile"></param>
        /// <returns></returns>
        public Tuple<List<long>, List<long>> ParseCoverageHistogramFile(string inputFile, ref long MinHistogramCoverage, ref long IdealHistogramWidth)
        {
            List<long> coverageValues = new List<long>();
            List<long> depthValues = new List<long>();

            // A missing file gives two empty lists. Lines starting with D are skipped, and every
            // other line with at least two tab-separated fields contributes its first field, minus
            // any trailing plus sign, and its second field. An open-ended bin such as 1000+ parses
            // as 1000, and a field that is not an integer makes long.Parse throw.
            if (File.Exists(inputFile))
            {
                StreamReader reader = new StreamReader(File.OpenRead(inputFile));
                String line;

                while (reader.EndOfStream == false)
                {
                    line = reader.ReadLine();
                    if (line.StartsWith("D")) continue;
                    string[] fields = line.Split('\t');
                    if (fields.Length > 1)
                    {
                        coverageValues.Add(long.Parse(fields[0].TrimEnd('+')));
                        depthValues.Add(long.Parse(fields[1]));
                    }
                }

                reader.Close();
            }

            double percentage = 0.997;

            int roundUpTo = 25;
            // The second-field list is passed first and summed, and the first-field list is passed
            // second and supplies the result. The width is thus the first-field value at which the
            // counts above it drop to 0.3 percent of the total, rounded up to a multiple of 25.
            IdealHistogramWidth = FindIdealHistogramWidth(depthValues, coverageValues, percentage, roundUpTo);

            // Widths of 1000 or more are replaced by the range from StatisticsAnalysis, which sets
            // both the starting coverage and the width. Narrower histograms keep the caller's
            // starting value.
            if (IdealHistogramWidth >= 1000)
            {
                Dictionary<long, long> histogram = new Dictionary<long, long>(coverageValues.Count);
                for (int i = 0; i < coverageValues.Count; i++)
                {
                    // A later line with the same first field overwrites an earlier one in this
                    // map.
                    histogram[coverageValues[i]] = depthValues[i];
                }
                var idealRange = StatisticsAnalysis.GetIdealHistogramRange(histogram);
                MinHistogramCoverage = idealRange[0];
                IdealHistogramWidth = idealRange[1] - idealRange[0];
            }

            return new Tuple<List<long>, List<long>>(coverageValues, depthValues);
        }

        /// <summary>
        ///     Find width of histogram that contains most data
        /// </summary>
        /// <param name="coverageValues"></param>
        /// <param name="depthValues"></param>
        /// <param name="percentage"></param>
        /// <returns></returns>
        private static long FindIdealHistogramWidth(List<long> coverageValues, List<long> depthValues, double percentage, int roundUpTo)
        {
            // Total values in list and seed accumulator
            double accumulator = coverageValues.Aggregate(0.0, (current, t) => current + t);
            // The first list is summed, then entries are removed from the end until what remains
            // is at most the given fraction of the total. The result is the second list's value at
            // that point, rounded up to a multiple of roundUpTo. With 5, 90, 4, 1 as the first
            // list, fraction 0.997 and second list 0, 1, 2, 3, the total is 100; removing 1 leaves
            // 99, which is within 99.7, so the result is 3 rounded up to 25. An empty list returns
            // 0.
            double threshold = accumulator * percentage;

            // Subtract from right to left until reach cumalitive threshold
            long idealHistogramWidth = 0;
            for (int i = coverageValues.Count - 1; i >= 0; i--)
            {
                accumulator -= coverageValues[i];
                if (accumulator <= threshold)
                {
                    idealHistogramWidth = ((long)Math.Ceiling(depthValues[i] / (double)roundUpTo)) * roundUpTo;
                    break;
                }
            }

            return idealHistogramWidth;
        }

        #endregion

        #region Create Charts
        /// <summary>
        /// Option 1: view section with small table - good for relatively small number of metrics
        /// </summary>
        /// <param name="SectionTitle">Section title</param>
        /// <param name="TableHeader">Table header</param>
        /// <param name="TableBody">Rows in table</param>
        public void AddAggregateSection(String SectionTitle, String[] TableHeader = null, List<String[]> TableBody = null)
        {
            // Table-only form; the table is added only when both the header and the body are
            // given.
            AddSectionTitle(SectionTitle);
            if (TableHeader != null && TableBody != null)
                AddTable(TableHeader, TableBody);
        }

     
        /// <summary>
        /// Option 2: view section with chart - good for relatively large number of metrics
        /// </summary>
        /// <param name="SectionTitle">Section title</param>
        /// <param name="TableHeader">Table header</param>
        /// <param name="TableBody">Rows in table</param>
        public void AddAggregateSection(String SectionTitle, String ChartTitle, String YAxisTitle, int[] XAxisLabels, int[] YAxisValues, String[] TableHeader = null, List<String[]> TableBody = null, String YAxisFormat = null, String PngFilePath = null)
        {
            // Converts the integer values to doubles and delegates to the chart overload.
            AddAggregateSection(SectionTitle, ChartTitle, YAxisTitle, XAxisLabels, Array.ConvertAll(YAxisValues, x => Convert.ToDouble(x)), TableHeader, TableBody, YAxisFormat, PngFilePath);
        }

        public void AddAggregateSection(String SectionTitle, String ChartTitle, String YAxisTitle, int[] XAxisLabels, double[] YAxisValues, String[] TableHeader = null, List<String[]> TableBody = null, String YAxisFormat = null, String PngFilePath = null)
        {
            AddSectionTitle(SectionTitle);

            if (TableHeader != null && TableBody != null)
                AddTable(TableHeader, TableBody);

            // The chart needs a title, a y-axis title, labels and values; otherwise only the
            // section title and optional table are added. The labels form the x axis, which is
            // titled Samples.
            if (!String.IsNullOrEmpty(ChartTitle) && !String.IsNullOrEmpty(YAxisTitle) && XAxisLabels != null && YAxisValues != null)
            {
                Chart swChart = Charts.CreateChart(SeriesChartType.Column, ChartTitle, "Samples", YAxisTitle, XAxisLabels, YAxisValues, false, 0, YAxisFormat, 0);

                string imageSrc = "";
                // With embedding on, the chart becomes a data URI. Otherwise it is saved to
                // PngFilePath and referenced by file name only, so the HTML must share that
                // folder. With neither, an error is reported and the HTML gets an empty, non-null
                // src, while the PDF still draws the stored chart.
                if (EmbedImages) imageSrc = ConvertChartToEmbedImageSrc(swChart);
                else if (!String.IsNullOrEmpty(PngFilePath)) 
                {
                    imageSrc = Path.GetFileName(PngFilePath);
                    swChart.SaveImage(PngFilePath, ChartImageFormat.Png);
                } 
                else OnError("Images are not embed and no PNG file path was specified.");

                AddSpace();
                AddImage(imageSrc, ChartTitle, swChart);
            }
        }    

        #endregion

        /// <summary>
        /// Sends the message to the error handler when one was given, otherwise to the console;
        /// OnLog does the same with the log handler.
        /// </summary>
        protected void OnError(string message)
        {
            if (_error != null) _error(message); else Console.WriteLine(message);
        }
        protected void OnLog(string message)
        {
            if (_log != null) _log(message); else Console.WriteLine(message);
        }
    }
}
