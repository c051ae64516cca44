namespace Ralnedex.SecondaryAnalysis
{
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
  }
}
