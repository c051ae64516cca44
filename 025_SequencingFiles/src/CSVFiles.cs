using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Reads comma-separated files: a cell may be quoted, and inside quotes a comma is text and ""
    /// is one quote.
    /// </summary>
    public static class CSVReader
    {
        /// <summary>Every non-empty line as its cells, after the first line when skipHeader is set.</summary>
        public static List<List<string>> ParseCSVReportFile(string path, bool skipHeader = false)
        {
            var rows = new List<List<string>>();
            foreach (string line in File.ReadLines(path).Skip(skipHeader ? 1 : 0))
            {
                if (line.Trim().Length > 0)
                    rows.Add(SplitLine(line));
            }
            return rows;
        }

        public static List<string> SplitLine(string line)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c != '"')
                        cell.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                        cell.Append(line[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    cells.Add(cell.ToString());
                    cell.Clear();
                }
                else
                    cell.Append(c);
            }
            cells.Add(cell.ToString());
            return cells;
        }
    }

    public static class CSVWriter
    {
        /// <summary>The cells joined by commas, each escaped.</summary>
        public static string GetLine(params string[] cells)
        {
            return string.Join(",", cells.Select(Escape));
        }

        /// <summary>The cell quoted, with quotes doubled, when it holds a comma, quote or line break.</summary>
        public static string Escape(string cell)
        {
            if (cell == null)
                return "";
            if (cell.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
                return cell;
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        }
    }
}
