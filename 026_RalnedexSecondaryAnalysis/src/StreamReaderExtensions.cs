using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
  public static class StreamReaderExtensions
  {
    /// <summary>
    /// Moves the reader to a byte offset of its stream, dropping what it had read ahead, so the
    /// next ReadLine starts there.
    /// </summary>
    public static void TrueSeek(this StreamReader reader, long offset, SeekOrigin origin)
    {
      reader.BaseStream.Seek(offset, origin);
      reader.DiscardBufferedData();
    }
  }
}
