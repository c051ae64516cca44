/*
 * Tallies variant counts and quality scores from a VCF file into statistics objects the caller
 * passes in. GetVariantStatisticsForSampleRegions walks each variant across per-chromosome region
 * lists and fills every overlapping region's SNP and indel counts, then turns the collected scores
 * into DescriptiveStats. GetVariantStatisticsForSample instead sends variants to one statistics
 * object per chromosome, or one for the whole file, taken from the matching SampleStatistics
 * entries. It also passes PASS variants through CountPFVariantStats to fill the sample's
 * VariantConcordance. Both methods read only the first genotype column of each record, skip
 * reference calls, and add to counts already held by the objects they are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    public static class VariantStatisticsHelper
    {
        /// <summary>
        /// Fills counts and quality summaries for each region in regionVarStatList, keyed by
        /// chromosome name. Each region list must be ordered by StartPosition, and the VCF sorted
        /// by position within a chromosome. The scan for a variant starts at the first region the
        /// previous in-region variant hit, and it stops at the first region that starts after the
        /// variant.
        /// </summary>
        public static void GetVariantStatisticsForSampleRegions(string vcfPath, int sampleNumber, Dictionary<string, List<VariantStatistics>> regionVarStatList)
        {
            // Returning here leaves the regions untouched: their score lists are not reset and
            // Qsnp and Qindel are not rebuilt.
            if (!File.Exists(vcfPath))
            {
                // there will be no variants to count if the file doesn't exist
                return;
            }

            // Per chromosome, this holds the index of the first region that the most recent
            // in-region variant overlapped; scanning resumes there, so regions before it are not
            // rescanned.
            Dictionary<string, int> lastStat = new Dictionary<string, int>();
            foreach (string chromosome in regionVarStatList.Keys)
            {
                lastStat[chromosome] = 0;
                var regionList = regionVarStatList[chromosome];
                foreach (var sampleRegionStats in regionList)
                {
                    // Fresh score lists are needed because the final pass builds DescriptiveStats
                    // from them and then sets them to null.
                    sampleRegionStats.SNVQScores = new List<float>();
                    sampleRegionStats.IndelQScores = new List<float>();
                }
            }


            // All records are read, including non-PASS ones, so region counts and scores are not
            // limited to filtered calls.
            using (VcfReader vcfReader = new VcfReader(vcfPath, includeAllSamples: true, onlyPassVariants: false))
            {
                foreach (VcfVariant variant in vcfReader.GetVariants())
                {
                    // Variants on chromosomes with no region list are ignored.
                    if (regionVarStatList.ContainsKey(variant.ReferenceName))
                    {

                        int current = lastStat[variant.ReferenceName];
                        int count = 0;
                        var regionList = regionVarStatList[variant.ReferenceName];
                        // A variant inside several overlapping regions is counted in each of them.
                        // Example: regions 100-200 and 150-300 with a variant at 160; both regions
                        // are counted, and lastStat becomes the index of 100-200.
                        for (int ind = current; ind < regionList.Count; ind++)
                        {
                            var sampleRegionStats = regionList[ind];
                            // Regions after this one start even later, so the scan can stop here.
                            if (variant.ReferencePosition < sampleRegionStats.StartPosition)
                            {
                                break;
                            }
                            if (variant.ReferencePosition <= sampleRegionStats.EndPosition)
                            {
                                count = count + 1;
                                // Only the first overlapping region is remembered as the next
                                // start point, so overlapping regions further down the list are
                                // still reached by the following variants.
                                if (count == 1)
                                {
                                    lastStat[variant.ReferenceName] = ind;
                                }
                                // GT is split on "/" or "|", such as "0/1" or "1|2". A one-allele
                                // GT like "1" is treated as homozygous. A GT with a missing "."
                                // allele is not counted in this region.
                                string[] alleleIndexes = variant.Genotypes[0]["GT"].Split('/', '|');
                                int allele1;
                                int allele2;
                                // The continue moves to the next region, not the next variant, so
                                // the same genotype is parsed again for any further overlapping
                                // region.
                                if (!Int32.TryParse(alleleIndexes[0], out allele1) ||
                                    !Int32.TryParse(alleleIndexes[alleleIndexes.Length < 2 ? 0 : 1], out allele2))
                                {
                                    continue;
                                }
                                // Example: 1/1 is homozygous, while 0/1 and 1/2 are heterozygous;
                                // 0/0 is the reference call skipped below.
                                bool homozygous = (allele1 == allele2);
                                bool isReferenceCall = (allele1 == 0 && allele2 == 0);

                                if (!isReferenceCall)
                                {
                                    float qscore = 0.0f;
                                    // Genotype quality comes first. The site QUAL is used only
                                    // when the sample has no usable GQ.
                                    if (variant.Genotypes[0].ContainsKey("GQ"))
                                    {
                                        // A GQ that is present but unparsable also falls back to
                                        // the site QUAL.
                                        if (!Single.TryParse(variant.Genotypes[0]["GQ"], out qscore))
                                        {
                                            qscore = (float)variant.Quality;
                                        }
                                    }
                                    else
                                    {
                                        qscore = (float)variant.Quality;
                                    }
                                    // Allele index i+1 in GT names VariantAlleles[i]. Example: GT
                                    // 1/2 with two alternates takes VarType1 at i=0 and VarType2
                                    // at i=1, counting both. GT 1/1 matches only at i=0 through
                                    // allele1, so it is counted once. Alternates not named in GT
                                    // are skipped.
                                    for (int altAlleleIndex = 0; altAlleleIndex < variant.VariantAlleles.Length; altAlleleIndex++)
                                    {

                                        VariantType varType;
                                        if (allele1 == altAlleleIndex + 1)
                                        {
                                            varType = variant.VarType1;
                                        }
                                        else if (allele2 == altAlleleIndex + 1)
                                        {
                                            varType = variant.VarType2;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                        // NORef and any type not listed add nothing; only SNPs are
                                        // split into homozygous and heterozygous counts here.
                                        switch (varType)
                                        {
                                            case VariantType.NORef:
                                                continue;
                                            case VariantType.SNP:
                                                sampleRegionStats.NumberOfSNPs++;
                                                if (homozygous)
                                                {
                                                    sampleRegionStats.NumberHomozygousSNPs++;
                                                }
                                                else
                                                {
                                                    sampleRegionStats.NumberHeterozygousSNPs++;
                                                }
                                                sampleRegionStats.SNVQScores.Add(qscore);
                                                break;
                                            case VariantType.Insertion:
                                                sampleRegionStats.NumberOfIndels++;
                                                sampleRegionStats.NumberOfInsertions++;
                                                sampleRegionStats.IndelQScores.Add(qscore);
                                                break;
                                            case VariantType.Deletion:
                                                sampleRegionStats.NumberOfIndels++;
                                                sampleRegionStats.NumberOfDeletions++;
                                                sampleRegionStats.IndelQScores.Add(qscore);
                                                break;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }

                // This runs after the whole file is read, so every region in every chromosome,
                // even one with no variants, gets Qsnp and Qindel built from its possibly empty
                // score list.
                foreach (var regionList in regionVarStatList.Values)
                {
                    foreach (var sampleRegionStats in regionList)
                    {
                        sampleRegionStats.Qsnp = new DescriptiveStats(sampleRegionStats.SNVQScores.ToArray(), 1);
                        sampleRegionStats.Qindel = new DescriptiveStats(sampleRegionStats.IndelQScores.ToArray(), 1);
                        // The raw score lists are dropped once summarized, leaving only Qsnp and
                        // Qindel on each region.
                        sampleRegionStats.SNVQScores = null;
                        sampleRegionStats.IndelQScores = null;
                    }
                }
            }
            return;
        }
        
        /// <summary>
        /// Counts variants from the first sample column into SampleStatistics entries whose
        /// SampleNumber equals sampleNumber, and counts PASS variants into overallSample.Variants.
        /// With reportPerChromosome, each chromosome goes to the entry whose Chromosome matches;
        /// otherwise one entry collects the whole file. Scores for a segment are summarized when
        /// its chromosome ends or after the last record.
        /// </summary>
        public static void GetVariantStatisticsForSample(string vcfPath, int sampleNumber, List<SampleStatistics> samples, 
            SummarizedSampleStatistics overallSample, bool reportPerChromosome)
        {
            // An early return leaves overallSample.Variants unassigned and the samples without the
            // default stats a normal run gives them.
            if (!File.Exists(vcfPath))
            {
                // there will be no variants to count if the file doesn't exist
                return;
            }

            // A new VariantConcordance replaces any earlier one, so concordance counts start from
            // zero on each call.
            overallSample.Variants = new VariantConcordance();
            VariantConcordance varConcordance = overallSample.Variants;
            string curChromosome = null;
            VariantStatistics curGenomeSegment = null;
            // Scores for the current segment; in whole-genome mode they build up across every
            // chromosome.
            List<float> pdSNVQScores = new List<float>();
            List<float> pdINDELQScores = new List<float>();
            using (VcfReader vcfReader = new VcfReader(vcfPath, includeAllSamples: true, onlyPassVariants: false))
            {
                foreach (VcfVariant variant in vcfReader.GetVariants())
                {
                    // In whole-genome mode, once a segment is found the inner block is skipped and
                    // curChromosome is not updated, so later chromosomes keep feeding the same
                    // segment.
                    if(variant.ReferenceName != curChromosome)
                    {
                        // new chromosome, use a new VariantStatistics object
                        if(curGenomeSegment == null || reportPerChromosome)
                        {
                            // store the q-scores for the previous chromosome
                            if(curGenomeSegment != null)
                            {
                                if (reportPerChromosome)
                                {
                                    curGenomeSegment.Qsnp = new DescriptiveStats(pdSNVQScores.ToArray(), 1);
                                    curGenomeSegment.Qindel = new DescriptiveStats(pdINDELQScores.ToArray(), 1);
                                    pdINDELQScores = new List<float>();
                                    pdSNVQScores = new List<float>();
                                }              
                            }
                            curChromosome = variant.ReferenceName;
                            // Cleared before the search, so in per-chromosome mode a chromosome
                            // with no matching entry leaves it null and that chromosome's variants
                            // are not counted. When several entries match, the last one in samples
                            // wins.
                            curGenomeSegment = null;
                            foreach (SampleStatistics sampleStatistics in samples)
                            {
                                if (sampleStatistics.SampleNumber == sampleNumber)
                                {
                                    if (sampleStatistics.Chromosome == variant.ReferenceName || !reportPerChromosome)
                                    {
                                        // An existing VariantStats is reused as is, so counts from
                                        // an earlier call are added to, not replaced.
                                        if (sampleStatistics.VariantStats == null)
                                        {
                                            sampleStatistics.VariantStats = new VariantStatistics();
                                            if (reportPerChromosome)
                                            {
                                                sampleStatistics.VariantStats.ChromosomeName = variant.ReferenceName;
                                            }
                                        }
                                        curGenomeSegment = sampleStatistics.VariantStats;
                                    }
                                }
                            }
                        }
                    }

                    // A segment whose StartPosition equals its EndPosition is treated as unbounded
                    // and takes every variant; otherwise only positions within the inclusive range
                    // are counted.
                    if (curGenomeSegment != null && 
                        (curGenomeSegment.StartPosition == curGenomeSegment.EndPosition ||
                         (variant.ReferencePosition >= curGenomeSegment.StartPosition && variant.ReferencePosition <= curGenomeSegment.EndPosition)))
                    {
                        // assume here that the sample of interest will be first.
                        try
                        {

                            // Alleles are read as single characters at offsets 0 and 2: "0/1"
                            // gives 0 and 1, and a one-character GT like "1" gives 1/1. A
                            // non-digit, as in "./.", makes Int32.Parse throw, and the catch below
                            // logs the error and moves on to the next record.
                            string genotype = variant.Genotypes[0]["GT"];
                            int allele1 = Int32.Parse(genotype.Substring(0, 1));
                            int allele2 = genotype.Length < 3 ? allele1 : Int32.Parse(genotype.Substring(2, 1));
                            bool homozygous = (allele1 == allele2);
                            bool isReferenceCall = (allele1 == 0 && allele2 == 0);

                            if (isReferenceCall)
                            {
                                // Reference calls add nothing to counts, scores or concordance.
                                continue;
                            }
                            float qscore = 0.0f;
                            if (variant.Genotypes[0].ContainsKey("GQ"))
                            {
                                // Unlike the region method, an unparsable GQ throws here instead
                                // of falling back to QUAL.
                                qscore = Single.Parse(variant.Genotypes[0]["GQ"]);
                            }
                            else
                            {
                                qscore = (float)variant.Quality;
                            }
                            // This uses the same allele-to-alternate mapping as the region method:
                            // GT allele i+1 selects VariantAlleles[i].
                            for (int altAlleleIndex = 0; altAlleleIndex < variant.VariantAlleles.Length; altAlleleIndex++)
                            {

                                VariantType varType;
                                if (allele1 == altAlleleIndex + 1)
                                {
                                    varType = variant.VarType1;
                                }
                                else if (allele2 == altAlleleIndex + 1)
                                {
                                    varType = variant.VarType2;
                                }
                                else
                                {
                                    continue;
                                }
                                // The alternate allele text is passed on so CountPFVariantStats
                                // can classify SNPs as transitions or transversions.
                                string SNVAltAllele = variant.VariantAlleles[altAlleleIndex];
                                switch (varType)
                                {
                                    case VariantType.NORef:
                                        continue;
                                    case VariantType.SNP:
                                        curGenomeSegment.NumberOfSNPs++;
                                        pdSNVQScores.Add(qscore);
                                        if (homozygous)
                                        {
                                            curGenomeSegment.NumberHomozygousSNPs++;
                                        }
                                        else
                                        {
                                            curGenomeSegment.NumberHeterozygousSNPs++;
                                        }
                                        // Only records whose FILTER is exactly PASS reach the
                                        // concordance counts; per-segment counts and scores
                                        // include every record.
                                        if (variant.Filters == "PASS")
                                        {

                                            CountPFVariantStats(variant, varType, varConcordance, homozygous, SNVAltAllele);
                                        }
                                        break;
                                    case VariantType.Insertion:
                                        curGenomeSegment.NumberOfIndels++;
                                        curGenomeSegment.NumberOfInsertions++;
                                        pdINDELQScores.Add(qscore);
                                        if (variant.Filters == "PASS")
                                        {
                                            CountPFVariantStats(variant, varType, varConcordance, homozygous, SNVAltAllele);
                                        }
                                        break;
                                    case VariantType.Deletion:
                                        curGenomeSegment.NumberOfIndels++;
                                        curGenomeSegment.NumberOfDeletions++;
                                        pdINDELQScores.Add(qscore);
                                        if (variant.Filters == "PASS")
                                        {
                                            CountPFVariantStats(variant, varType, varConcordance, homozygous, SNVAltAllele);
                                        }
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A record that fails to parse is reported to standard error and
                            // skipped, while counts made for earlier records stay.
                            Console.Error.WriteLine("Error parsing vcf entry {0}:{1} from {2} - {3}", variant.ReferenceName, variant.ReferencePosition, vcfPath, ex.ToString());
                        }
                    }
                }
            }
            // The segment still open at the end of the file gets its summary here; in whole-genome
            // mode this is the only place scores are summarized.
            if (curGenomeSegment != null)
            {
                curGenomeSegment.Qsnp = new DescriptiveStats(pdSNVQScores.ToArray(), 1);
                curGenomeSegment.Qindel = new DescriptiveStats(pdINDELQScores.ToArray(), 1);
            }
            // Calculate runs on the concordance that CountPFVariantStats filled during the loop.
            overallSample.Variants.Calculate();
            // Every entry in samples, whatever its SampleNumber or chromosome, ends with non-null
            // VariantStats, Qsnp and Qindel, so entries with no variants get empty defaults.
            foreach (var stats in samples)
            {
                if (stats.VariantStats == null)
                {
                    stats.VariantStats = new VariantStatistics();
                }
                if (stats.VariantStats.Qsnp == null)
                {
                    stats.VariantStats.Qsnp = new DescriptiveStats();
                }
                if (stats.VariantStats.Qindel == null)
                {
                    stats.VariantStats.Qindel = new DescriptiveStats();
                }
            }
        }

        /// <summary>
        /// Adds one PASS variant to the SNP, insertion or deletion tallies of varConcordance; other
        /// types add nothing. An ID column other than "." is counted as present in dbSNP.
        /// </summary>
        private static void CountPFVariantStats(VcfVariant variant, VariantType varType, VariantConcordance varConcordance, bool isHomozygous, string altAllele)
        {
            switch (varType)
            {
                case VariantType.Insertion:
                    varConcordance.Insertions.NumPassingVariants++;
                    if (variant.Identifier != ".")
                    {
                        varConcordance.Insertions.NumVariantsInDbSnp++;
                    }
                    else
                    {
                        varConcordance.Insertions.NumVariantsNotInDbSnp++;
                    }
                    if (isHomozygous)
                    {
                        varConcordance.Insertions.NumHomozygousVariants++;
                    }
                    else
                    {
                        varConcordance.Insertions.NumHeterozygousVariants++;
                    }
                    break;
                case VariantType.Deletion:
                    varConcordance.Deletions.NumPassingVariants++;
                    if (variant.Identifier != ".")
                    {
                        varConcordance.Deletions.NumVariantsInDbSnp++;
                    }
                    else
                    {
                        varConcordance.Deletions.NumVariantsNotInDbSnp++;
                    }
                    if (isHomozygous)
                    {
                        varConcordance.Deletions.NumHomozygousVariants++;
                    }
                    else
                    {
                        varConcordance.Deletions.NumHeterozygousVariants++;
                    }
                    break;
                case VariantType.SNP:
                    varConcordance.SNPs.NumPassingVariants++;
                    if (variant.Identifier != ".")
                    {
                        varConcordance.SNPs.NumVariantsInDbSnp++;
                    }
                    else
                    {
                        varConcordance.SNPs.NumVariantsNotInDbSnp++;
                    }
                    if (isHomozygous)
                    {
                        varConcordance.SNPs.NumHomozygousVariants++;
                    }
                    else
                    {
                        varConcordance.SNPs.NumHeterozygousVariants++;
                    }
                    // Only the first character of the reference and the alternate is compared.
                    // Example: C to T or A to G is a transition; A to C or G to T is a
                    // transversion, as is any pair outside these four, including lowercase or N
                    // bases.
                    char refAllele = variant.ReferenceAllele[0];
                    char altChar = altAllele[0];
                    if ((refAllele == 'A' && altChar == 'G') ||
                         (refAllele == 'G' && altChar == 'A') ||
                          (refAllele == 'C' && altChar == 'T') ||
                           (refAllele == 'T' && altChar == 'C'))
                    {
                        varConcordance.NumTransitions++;
                    }
                    else
                    {
                        varConcordance.NumTransversions++;
                    }
                    break;
            }
        }
    }
}
