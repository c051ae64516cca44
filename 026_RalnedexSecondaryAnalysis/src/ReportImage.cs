/*
 * Holds what a report needs to show one image: its source path, alt text, an embed flag and an
 * optional chart; each constructor assigns only the properties it takes and leaves the others null
 * or false.
 */
using System.Web.UI.DataVisualization.Charting;

namespace Ralnedex.SecondaryAnalysis
{
    public class ReportImage
    {
        public ReportImage()
        {
        }

        public ReportImage(string src, bool embedImage)
        {
            Src = src;
            EmbedImage = embedImage;
        }

        public ReportImage(string src, string alt, bool embedImage)
        {
            Src = src;
            Alt = alt;
            EmbedImage = embedImage;
        }

        public ReportImage(string src, string alt, bool embedImage, Chart chart)
        {
            Src        = src;
            Alt        = alt;
            EmbedImage = embedImage;
            Chart      = chart;
        }

        public string       Alt        { get; set; }
        public string       Src        { get; set; }
        public bool         EmbedImage { get; set; }
        /// <summary>
        /// Set only by the four-argument constructor or by this setter.
        /// </summary>
        public Chart Chart      { get; set; }
    }
}
