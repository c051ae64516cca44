using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Isis.Shared
{
    /// <summary>
    /// Layouts of a data access file.
    /// </summary>
    public enum DataAccessFileType
    {
        /// <summary>
        /// Coverage by position: position, coverage, mismatches and mean quality.
        /// </summary>
        Csv,
    }

    /// <summary>
    /// A data access file (.daf): named columns of numbers, written as comma-separated text with a
    /// header line of the column names.
    /// </summary>
    public class DataAccessFile
    {
        public List<string> Columns;
        private readonly string _path;

        public DataAccessFile(string path, DataAccessFileType type)
        {
            _path = path;
            Columns = new List<string> { "Position", "Coverage", "Mismatch", "MeanQScore" };
        }

        public DataAccessFile(string path, List<string> columns)
        {
            _path = path;
            Columns = columns;
        }

        /// <summary>
        /// One array per column; rows run to the longest array and a shorter column is left
        /// empty below its end.
        /// </summary>
        public void SaveData(float[][] data)
        {
            string folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            int rows = data.Max(column => column == null ? 0 : column.Length);
            using (var writer = new StreamWriter(_path))
            {
                writer.WriteLine(string.Join(",", Columns));
                for (int row = 0; row < rows; row++)
                {
                    writer.WriteLine(string.Join(",", data.Select(column =>
                        column != null && row < column.Length ? column[row].ToString(CultureInfo.InvariantCulture) : "")));
                }
            }
        }
    }
}
