/*
 * Describes one gene's location and naming prefixes, along with a table of fixed variant rewrites.
 * SetCFTRGeneData fills one instance with fixed coordinates and four special-case pairs.
 * FindHandlingforSpecialCase matches a variant allele against the first string of each pair and
 * returns the second as tokens, which IsPhasedSNP then inspects.
 */
using System;
using System.Collections.Generic;
using SequencingFiles;

namespace AnnotateVariants
{
    public class GeneData
    {
        /// <summary>
        /// Each entry holds two tab-separated VCF-style strings: the variant as it appears, and its
        /// replacement with comma-separated positions and alleles followed by a protein
        /// description.
        /// </summary>
        public List<string[]> SpecialCases = new List<string[]>();
        public int ChrNumber;
        public string ChrString;
        public int GeneLastIndex;
        public int GeneLength;
        public int GeneStartIndex;
        public string GeneStartSequence;
        public string NCprefix;
        public string NGprefix;
        public string NMprefix;
        public string NPprefix;
        public int TranscriptionStart;

        /// <summary>
        /// GeneLength equals GeneLastIndex minus GeneStartIndex: 117310719 - 117115016 = 195703.
        /// </summary>
        public static GeneData SetCFTRGeneData()
        {
            
            GeneData returnValue = new GeneData
            {
                GeneStartSequence =
                    "aaatgattttacaattgcaagagtacttgatttacccctttacatttagttcaaataccaaaaatttcttaaggaatgagaaattccaatgttcctgagaattctgatagcttttagagagttcagttttctgtagcattccattttgcaatcctatacaaatttctaatttataaccagtggtatgtaatgataatttctaatatttattaagtgtttattgggttctaagtgctttacgtctgatatatgtatcacatttaatttatttcatccagtggttcttaactggggacaactttgtacctctctccccaacatatttggcaatctctggagatagtcctggatctccagatctatctgtcacaacctaggatgtatgtggtcctacgagcatccagtgaatagaagctagagatactgctgaacattccacagtacaagggcaacccccacatcaaagaattatccacacccaaatgtcagtagtactgaggtagagagaccctaacttaatctgttcaacaatcctatgaggtgattttttttttttttttgagataaggtcttactctgtcacctaaactggagtgcagtggcatgatcacagctcactgcagcctcgatctcccaggctcaagccatccacctgcctcagcctcccaagtagctgagatcagaagcatgcaccaccacacctggctattttttttatttttttgtagagacaaggtcttactgtgttgcccaggctgatctcaaactcctgagctcaagcaatcctcctgcctcagcttctcaaagttctgggattacaggcatgagccatggcacctg",
                GeneStartIndex = 117115016,
                GeneLastIndex = 117310719,
                TranscriptionStart = 117120017,
                GeneLength = 195703,
                ChrNumber = 7,
                ChrString = "chr7",
                NCprefix = "000007",
                NGprefix = "016465",
                NMprefix = "000492",
                NPprefix = "000483"
            };
            returnValue.SpecialCases.Add(new string[] {"chr7\t117180358\t.\tACAAAC\tAAAAAA",
                "chr7\t117180359,117180363\t.\tC,C\tA,A p.[Gln359Lys;Thr360Lys]" });

            returnValue.SpecialCases.Add(new string[] {"chr7\t117304854\t.\tCTGTT\tCAA",
                "chr7\t117304854,117304854\t.\tCTGTT,C\tC,CAA p.Val1360delfsX?" });

            returnValue.SpecialCases.Add(new string[] {"chr7\t117171003\t.\tCTAT\tCG",
                "chr7\t117171003,117171003\t.\tCTAT,C\tC,CG p.Tyr109GlyfsX4" });

            returnValue.SpecialCases.Add(new string[] {"chr7\t117232271\t.\tAAA\tAG",
                "chr7\t117232271,117232271\t.\tAAA,A\tA,AG p.Lys684SerfsX38" });
            return returnValue;
        }

        public string[] FindHandlingforSpecialCase(VcfVariant vcfVariant, int variantAlleleIndex)
        {
            foreach (var specialCase in SpecialCases)
            {
                // Split() with no arguments splits on any whitespace, so the tabs and the space
                // before the protein text all separate tokens; in these entries pre has five
                // tokens and post has six.
                string[] pre = specialCase[0].Split();
                string[] post = specialCase[1].Split();
                // Needs an exact match on chromosome name, position as decimal text, reference
                // allele and the chosen alternate allele, and ignores the third column; the first
                // match in list order wins, and null means no special case.
                if (pre[0] == vcfVariant.ReferenceName &&
                    pre[1] == vcfVariant.ReferencePosition.ToString() &&
                    pre[3] == vcfVariant.ReferenceAllele &&
                    pre[4] == vcfVariant.VariantAlleles[variantAlleleIndex])
                {
                    return post;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the tokens returned by FindHandlingforSpecialCase and reads the fourth and fifth
        /// as comma-separated allele lists; it returns true only if every allele in both lists is
        /// at most one character. E.g. "C,C" and "A,A" give true, while "CTGTT,C" gives false.
        /// </summary>
        public bool IsPhasedSNP(string[] howToHandleSpecialCase)
        {
            string[] listOfPreVariants = howToHandleSpecialCase[3].Split(',');
            string[] listOfPostVariants = howToHandleSpecialCase[4].Split(',');

            foreach (string variant in listOfPreVariants)
            {
                if (variant.Length > 1)
                {
                    return false;
                }
            }
            foreach (string variant in listOfPostVariants)
            {
                if (variant.Length > 1)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
