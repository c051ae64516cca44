using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralnedex.SecondaryAnalysis
{
  /// <summary>
  /// The column layout of a dbSNP table (snpNNN.txt), and its index: the byte offset of the first
  /// row of each chromosome, kept beside the table as "chromosome, tab, offset" lines.
  /// </summary>
  class DbSNPIndex
  {
    /// <summary>
    /// Zero-based column positions within a tab-separated dbSNP row.
    /// </summary>
    public const int Name = 1;
    public const int ReferenceBegin = 2;
    public const int ReferenceEnd = 3;
    public const int Rsid = 4;
    public const int Class = 11;

    private readonly Dictionary<string, long> _offsets = new Dictionary<string, long>();

    public DbSNPIndex(string indexPath)
    {
      foreach (var line in File.ReadAllLines(indexPath))
      {
        var fields = line.Split('\t');
        if (fields.Length == 2) _offsets[fields[0]] = long.Parse(fields[1]);
      }
    }

    /// <summary>
    /// The offset of the chromosome's first row; false when the table has no row for it.
    /// </summary>
    public bool GetOffset(string chromosome, ref long offset)
    {
      long found;
      if (!_offsets.TryGetValue(chromosome, out found)) return false;
      offset = found;
      return true;
    }

    /// <summary>
    /// Writes the index of a dbSNP table whose rows are grouped by chromosome.
    /// </summary>
    public static void CreateIndex(string dbSnpPath, string indexPath)
    {
      var offsets = new List<string>();
      var seen = new HashSet<string>();
      using (var stream = new BufferedStream(File.OpenRead(dbSnpPath)))
      {
        var line = new List<byte>();
        long lineStart = 0, position = 0;
        int b;
        while ((b = stream.ReadByte()) >= 0 || line.Count > 0)
        {
          position++;
          if (b >= 0 && b != '\n')
          {
            line.Add((byte)b);
            continue;
          }
          var fields = Encoding.ASCII.GetString(line.ToArray()).Split('\t');
          if (fields.Length > Name && seen.Add(fields[Name])) offsets.Add(string.Format("{0}\t{1}", fields[Name], lineStart));
          line.Clear();
          lineStart = position;
        }
      }
      File.WriteAllLines(indexPath, offsets);
    }
  }
}
