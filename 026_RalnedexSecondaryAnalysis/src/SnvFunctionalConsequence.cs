using System;
using Annotator;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
  public partial class VariantAnnotator
  {
    /// <summary>
    /// The effect of an SNV on one transcript: "Splicing" within two bases of an exon boundary,
    /// "Noncoding" off the coding bases, else the codon change named as 006's HGVS code names it,
    /// e.g. "Missense_R17W" ("Synonymous_", "Nonsense_" when it makes a stop codon, X), with the
    /// codon counted from the transcript's coding start.
    /// </summary>
    private static string GetSnvFunctionalConsequence(VcfVariant variant, VariantDetails details, RefGeneEntry rgEntry)
    {
      int position = variant.ReferencePosition;
      for (int i = 0; i < rgEntry.NumberOfExons; i++)
      {
        if (Math.Abs(rgEntry.ExonStart[i] - position) < 3 || Math.Abs(rgEntry.ExonEnd[i] - position) < 3)
          return "Splicing";
      }

      var codingPositions = GetCodingPositions(rgEntry);
      bool reverse = rgEntry.Strand == '-';
      if (reverse) codingPositions.Reverse();
      int index = codingPositions.IndexOf(position);
      if (index < 0 || details.UpstreamBases == null) return "Noncoding";

      // The codon lies within two bases of the variant (it is not near a splice site), so the
      // flanking bases hold it: the window runs from position - 2 to position + 2.
      string upstream = details.UpstreamBases.PadLeft(2, 'N');
      string downstream = details.DownstreamBases.PadRight(2, 'N');
      string window = upstream.Substring(upstream.Length - 2) + variant.ReferenceAllele + downstream.Substring(0, 2);
      string alternate = details.IsHaplotype1Ref ? details.HaplotypeAllele2 : details.HaplotypeAllele1;

      int codonStart = index - index % 3;
      if (codonStart + 2 >= codingPositions.Count) return "Noncoding";
      var refCodon = new char[3];
      var altCodon = new char[3];
      for (int i = 0; i < 3; i++)
      {
        int genomePosition = codingPositions[codonStart + i];
        refCodon[i] = window[genomePosition - position + 2];
        altCodon[i] = genomePosition == position ? alternate[0] : refCodon[i];
      }
      string refAminoAcid = Translate(new string(refCodon), reverse);
      string altAminoAcid = Translate(new string(altCodon), reverse);
      if (refAminoAcid == null || altAminoAcid == null) return "Noncoding";

      string kind = refAminoAcid == altAminoAcid ? "Synonymous" : altAminoAcid == "X" ? "Nonsense" : "Missense";
      return string.Format("{0}_{1}{2}{3}", kind, refAminoAcid, index / 3 + 1, altAminoAcid);
    }

    private static string Translate(string codon, bool reverseStrand)
    {
      if (reverseStrand) codon = SequenceUtilities.GetComplement(codon);
      string aminoAcid;
      return CodonTable.TheTable.TryGetValue(codon.ToUpperInvariant(), out aminoAcid) ? aminoAcid : null;
    }
  }
}
