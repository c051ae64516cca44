/*
 * Static lookups for translating DNA into protein: TheTable maps all 64 codons to one-letter amino
 * acids, with the three stop codons sharing X, and OneToThreeLetterLookup turns any letter
 * TheTable yields into its three-letter name.
 */
using System.Collections.Generic;

namespace Annotator
{
    /// <summary>
    /// The standard genetic code: each DNA codon to its one-letter amino acid (X for a stop
    /// codon), and each one-letter code to its three-letter name (X, the stop, to Xaa).
    /// </summary>
    public static class CodonTable
    {
        /// <summary>
        /// Keys are uppercase DNA spelled with T and the default comparer is case-sensitive, so a
        /// lowercase or U-containing codon is absent and the indexer throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, string> TheTable = new Dictionary<string, string>
        {
            {"TTT", "F"}, {"TTC", "F"}, {"TTA", "L"}, {"TTG", "L"},
            {"TCT", "S"}, {"TCC", "S"}, {"TCA", "S"}, {"TCG", "S"},
            {"TAT", "Y"}, {"TAC", "Y"}, {"TAA", "X"}, {"TAG", "X"},
            {"TGT", "C"}, {"TGC", "C"}, {"TGA", "X"}, {"TGG", "W"},
            {"CTT", "L"}, {"CTC", "L"}, {"CTA", "L"}, {"CTG", "L"},
            {"CCT", "P"}, {"CCC", "P"}, {"CCA", "P"}, {"CCG", "P"},
            {"CAT", "H"}, {"CAC", "H"}, {"CAA", "Q"}, {"CAG", "Q"},
            {"CGT", "R"}, {"CGC", "R"}, {"CGA", "R"}, {"CGG", "R"},
            {"ATT", "I"}, {"ATC", "I"}, {"ATA", "I"}, {"ATG", "M"},
            {"ACT", "T"}, {"ACC", "T"}, {"ACA", "T"}, {"ACG", "T"},
            {"AAT", "N"}, {"AAC", "N"}, {"AAA", "K"}, {"AAG", "K"},
            {"AGT", "S"}, {"AGC", "S"}, {"AGA", "R"}, {"AGG", "R"},
            {"GTT", "V"}, {"GTC", "V"}, {"GTA", "V"}, {"GTG", "V"},
            {"GCT", "A"}, {"GCC", "A"}, {"GCA", "A"}, {"GCG", "A"},
            {"GAT", "D"}, {"GAC", "D"}, {"GAA", "E"}, {"GAG", "E"},
            {"GGT", "G"}, {"GGC", "G"}, {"GGA", "G"}, {"GGG", "G"},
        };

        /// <summary>
        /// Its 21 keys are the 20 amino-acid letters plus X, so every TheTable value has an entry
        /// and a stop codon reads as Xaa.
        /// </summary>
        public static readonly Dictionary<string, string> OneToThreeLetterLookup = new Dictionary<string, string>
        {
            {"A", "Ala"}, {"R", "Arg"}, {"N", "Asn"}, {"D", "Asp"}, {"C", "Cys"}, {"Q", "Gln"},
            {"E", "Glu"}, {"G", "Gly"}, {"H", "His"}, {"I", "Ile"}, {"L", "Leu"}, {"K", "Lys"},
            {"M", "Met"}, {"F", "Phe"}, {"P", "Pro"}, {"S", "Ser"}, {"T", "Thr"}, {"W", "Trp"},
            {"Y", "Tyr"}, {"V", "Val"}, {"X", "Xaa"},
        };
    }
}
