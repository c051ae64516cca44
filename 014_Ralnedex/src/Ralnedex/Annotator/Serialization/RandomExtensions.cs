/*
 * Converts between a group name and its position in a fixed table of eight names, in both
 * directions.
 */
namespace Ralnedex.Annotator.Serialization
{
  internal static class RandomExtensions
  {
    internal static readonly string[] GroupNameLookup = { "Allelic", "ClinVar", "Cosmic", "Ensembl", "Hgmd", "Positional", "RefSeq", "Regulatory" };
	
    public static string ToEnum(this ushort index)
    {
      return GroupNameLookup[index];
    }

    public static ushort ToIndex(this string groupName)
    {
      // An unknown name gives IndexOf's -1, which the cast turns into 65535.
      return (ushort)System.Array.IndexOf(GroupNameLookup, groupName);
    }
  }
}
