using System;
using System.Collections.Generic;

namespace Isis.Shared
{
    /// <summary>
    /// Variant counts of one sample over a genome segment or region (1-based, inclusive), with a
    /// summary of the variant qualities. The score lists only buffer the qualities while a VCF is
    /// read.
    /// </summary>
    [Serializable]
    public class VariantStatistics
    {
        public string ChromosomeName;
        public int StartPosition;
        public int EndPosition;

        public int NumberOfSNPs;
        public int NumberHomozygousSNPs;
        public int NumberHeterozygousSNPs;
        public int NumberOfIndels;
        public int NumberOfInsertions;
        public int NumberOfDeletions;

        public DescriptiveStats Qsnp;
        public DescriptiveStats Qindel;
        public List<float> SNVQScores;
        public List<float> IndelQScores;
    }

    /// <summary>
    /// The variants called within one sequence (an amplicon): counts, positions, calls and
    /// qualities.
    /// </summary>
    [Serializable]
    public class VariantsForSequence
    {
        public int NumberOfSNPs;
        public int NumberHomozygousSNPs;
        public int NumberHeterozygousSNPs;
        public int NumberOfIndels;
        public int NumberOfInsertions;
        public int NumberOfDeletions;

        public List<int> SNVPositions = new List<int>();
        public List<string> Genotype = new List<string>();
        public List<float> Qsnp = new List<float>();
        public List<int> IndelPositions = new List<int>();
        public List<string> Indel = new List<string>();
        public List<float> Qindel = new List<float>();

        public DescriptiveStats QsnpStats;
        public DescriptiveStats QindelStats;
    }

    /// <summary>
    /// How a sample's passing variants compare with dbSNP, by variant class. The counts are made
    /// while a VCF is read; Calculate then fills the percentages and ratios (0 where the
    /// denominator is 0).
    /// </summary>
    [Serializable]
    public class VariantConcordance
    {
        public VariantClassCounts SNPs = new VariantClassCounts();
        public VariantClassCounts Insertions = new VariantClassCounts();
        public VariantClassCounts Deletions = new VariantClassCounts();
        public int NumTransitions;
        public int NumTransversions;
        public float TransitionTransversionRatio;

        public void Calculate()
        {
            TransitionTransversionRatio = NumTransversions == 0 ? 0 : (float)NumTransitions / NumTransversions;
            SNPs.Calculate();
            Insertions.Calculate();
            Deletions.Calculate();
        }

        [Serializable]
        public class VariantClassCounts
        {
            public int NumPassingVariants;
            public int NumVariantsInDbSnp;
            public int NumVariantsNotInDbSnp;
            public int NumHomozygousVariants;
            public int NumHeterozygousVariants;
            public float PercentVariantsInDbSnp;
            public float HeterozygoteToHomozygoteRatio;

            internal void Calculate()
            {
                PercentVariantsInDbSnp = NumPassingVariants == 0 ? 0 : 100f * NumVariantsInDbSnp / NumPassingVariants;
                HeterozygoteToHomozygoteRatio = NumHomozygousVariants == 0 ? 0 : (float)NumHeterozygousVariants / NumHomozygousVariants;
            }
        }
    }
}
