/*
 * Calls one BAM against one genome. CallVariants walks each chromosome's regions, or each whole
 * chromosome present in the BAM, in blocks: Pileup fills a block's strand counts and candidates
 * from the reads, and CallBlock scores them through Evaluate, adds reference records through
 * ScoreReferenceCall in genome VCF mode, then sorts and writes them. The next block is piled up
 * before the current one is called, since indel coverage can cross the boundary. The options are
 * only read, so one instance serves several BAMs at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SequencingFiles;
using VariantType = CallSomaticVariants.SomaticVariantInfo.SomaticVariantType;
using GenotypeEnum = CallSomaticVariants.SomaticVariantInfo.GenotypeEnum;

namespace CallSomaticVariants
{
    /// <summary>
    /// Calls the SNVs, insertions, deletions and phased SNPs of one BAM: its reads are piled up a
    /// block at a time over the regions, each candidate is scored and filtered, and the calls
    /// (with a reference record for each other position when writing a genome VCF) go to the VCF.
    /// </summary>
    public class SomaticVariantCaller
    {
        /// <summary>
        /// Maximum positions per block; a region of 25000 positions is called as blocks of 10000,
        /// 10000 and 5000.
        /// </summary>
        public const int BlockSize = 10000;
        private readonly ApplicationOptions _options;

        public SomaticVariantCaller(ApplicationOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Calls over regions (chromosome to 0-based start and end-exclusive pairs), or over every
        /// position with reads when regions is null. Returns the number of variants called.
        /// </summary>
        public int CallVariants(string bamPath, GenomeMetadata genome, string genomeFolder,
            Dictionary<string, List<int[]>> regions, string outputPath)
        {
            // The BAM name without extension is the VCF sample column and the prefix of the
            // mutual-information file.
            string sampleName = Path.GetFileNameWithoutExtension(bamPath);
            int count = 0;
            using (var reader = new BamReader(bamPath))
            using (var vcf = new GenomeVcfWriter(outputPath, sampleName, genomeFolder, _options.FilteredVariantQScore, false))
            using (var mutualInformation = _options.OutputMutualInformationFiles
                ? new StreamWriter(Path.Combine(Path.GetDirectoryName(outputPath), sampleName + ".MutualInformation.txt")) : null)
            {
                foreach (GenomeMetadata.SequenceMetadata chromosome in genome.Sequences)
                {
                    int refId = reader.GetReferenceIndex(chromosome.Name);
                    List<int[]> chromosomeRegions;
                    // Without regions, a chromosome missing from the BAM is skipped; with regions
                    // it is still called wherever listed, its blocks empty, so a genome VCF still
                    // gets its reference records.
                    if (regions == null)
                        chromosomeRegions = refId < 0 ? null : new List<int[]> { new[] { 0, (int)chromosome.Length } };
                    else
                        regions.TryGetValue(chromosome.Name, out chromosomeRegions);
                    if (chromosomeRegions == null)
                        continue;
                    string bases = chromosome.GetBases(true);
                    foreach (int[] region in chromosomeRegions)
                    {
                        // A region running past the chromosome's end is cut at its last base.
                        int end = Math.Min(region[1], bases.Length);
                        BlockVariantInfo block = Pileup(reader, refId, chromosome.Name, bases, region[0], end);
                        while (block != null)
                        {
                            // Blocks tile the region with no gap: the next starts where this one
                            // ends, and the last block gets a null successor.
                            int nextStart = block.StartPosition_ZeroBased + block.Length;
                            BlockVariantInfo next = nextStart < end ? Pileup(reader, refId, chromosome.Name, bases, nextStart, end) : null;
                            count += CallBlock(block, next, bases, regions != null, vcf, mutualInformation);
                            block = next;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns a block of up to BlockSize positions from start; when the chromosome is not in
        /// the BAM or Jump fails, it comes back with no reads added.
        /// </summary>
        private BlockVariantInfo Pileup(BamReader reader, int refId, string chromosome, string bases, int start, int end)
        {
            var block = new BlockVariantInfo(chromosome, start, Math.Min(BlockSize, end - start));
            if (refId < 0 || !reader.Jump(refId, start))
                return block;
            int blockEnd = start + block.Length;
            var read = new BamAlignment();
            // Reading stops at the first read on another reference or starting at or past the
            // block end; that read is not added here, and the next block jumps to its own start.
            while (reader.GetNextAlignment(ref read) && read.RefID == refId && read.Position < blockEnd)
            {
                if (read.IsMapped() && read.IsMainAlignment() && !read.IsDuplicate() && !read.IsFailedQC() &&
                    (!_options.OnlyUseProperPairs || read.IsProperPair()))
                    block.AddRead(read, bases, _options);
            }
            return block;
        }

        /// <summary>
        /// Turns one piled-up block into VCF records and returns how many are variants; nextBlock,
        /// possibly null, lets indel coverage extend past the block's end.
        /// </summary>
        private int CallBlock(BlockVariantInfo block, BlockVariantInfo nextBlock, string bases, bool everyPosition,
            GenomeVcfWriter vcf, StreamWriter mutualInformation)
        {
            var calls = new List<SomaticVariantInfo>();
            var candidates = block.Candidates.ToLookup(c => c.Key.Index);
            for (int i = 0; i < block.Length; i++)
            {
                int position = block.StartPosition_ZeroBased + i;
                char referenceBase = bases[position];
                // Forward channels in 0-3 and reverse in 4-7, the layout
                // SetMutualInformationMetrics receives; block counts sit at offset*4+channel, so
                // offset 2, channel 3 is index 11.
                var strandCalls = new int[8];
                var baseCalls = new int[4];
                for (int channel = 0; channel < 4; channel++)
                {
                    strandCalls[channel] = block.ForwardReadCounts[i * 4 + channel];
                    strandCalls[channel + 4] = block.ReverseReadCounts[i * 4 + channel];
                    baseCalls[channel] = strandCalls[channel] + strandCalls[channel + 4];
                }

                // Calls made before this position, so the genome-VCF step below can tell whether a
                // variant was accepted here.
                int called = calls.Count;
                for (int channel = 0; channel < 4; channel++)
                {
                    if (baseCalls[channel] == 0)
                        continue;
                    var snv = new SomaticVariantInfo(position, block.Chromosome, referenceBase.ToString(), _options);
                    if (snv.SetRefCallsForSNP(baseCalls, referenceBase, channel))
                        continue;
                    snv.Type = VariantType.SNP;
                    snv.Alternate = BlockVariantInfo.Channels[channel].ToString();
                    snv.ForwardVarSupport = strandCalls[channel];
                    snv.ReverseVarSupport = strandCalls[channel + 4];
                    snv.SetCoverageTotals(block, i);
                    snv.SetMutualInformationMetrics(strandCalls, _options);
                    Evaluate(snv, block, i, calls);
                }
                foreach (var candidate in candidates[i])
                {
                    VariantType type = candidate.Key.Type;
                    // A phased SNP is stored one base early and GenomeVcfWriter adds the base back
                    // unless UsePrecedingBaseForPhasedSNPS is set: at 0-based 500 it is stored as
                    // 499 and written at 501, or at 500 when the preceding base is used.
                    var call = new SomaticVariantInfo(position - (type == VariantType.PhasedSNP ? 1 : 0), block.Chromosome,
                        candidate.Key.Reference, _options)
                    {
                        Type = type,
                        Alternate = candidate.Key.Alternate,
                        ForwardVarSupport = candidate.Value[0],
                        ReverseVarSupport = candidate.Value[1]
                    };
                    // Indels take coverage over the reference bases past the first, which may lie
                    // in nextBlock: a reference allele of ACG passes 2.
                    if (type == VariantType.PhasedSNP)
                        call.SetCoverageTotals(block, i);
                    else
                        call.SetCoverageTotalsIndel(block, nextBlock, i, candidate.Key.Reference.Length - 1);
                    Evaluate(call, block, i, calls);
                }

                // Reference records are made only for genome VCFs and only where no variant was
                // accepted.
                if (!_options.OutputgVCFFiles || calls.Count > called)
                    continue;
                var reference = new SomaticVariantInfo(position, block.Chromosome, referenceBase.ToString(), _options);
                reference.SetCoverageTotals(block, i);
                // Positions without coverage are kept only when specific regions were given.
                if (reference.Coverage == 0 && !everyPosition)
                    continue;
                reference.SetRefCallsForSNP(baseCalls, referenceBase, 0);
                reference.SetNeighborhoodBaseCallQuality(_options, block, i);
                ScoreReferenceCall(reference, _options.MinimumFrequency, _options.MaximumVariantQScore, _options.MinimumCoverage);
                calls.Add(reference);
            }

            // SomaticVariantInfo's own ordering decides how a block's SNVs, indels and reference
            // records are written, not the order they were made.
            calls.Sort();
            foreach (SomaticVariantInfo call in calls)
            {
                vcf.Write(call);
                // Mutual-information lines are written only for variants that have the metrics:
                // the call's text, then its terms, tab-separated.
                if (mutualInformation != null && call.ReadMutualInformation != null && call.Alternate != ".")
                    mutualInformation.WriteLine(string.Join("\t", call, string.Join("\t", call.ReadMutualInformation)));
            }
            return calls.Count(c => c.Alternate != ".");
        }

        /// <summary>
        /// Scores a candidate and adds it to calls when it reaches the minimum frequency and score
        /// (and, with FilterOutVariantsPresentOnlyOneStrand, shows on both strands).
        /// </summary>
        private void Evaluate(SomaticVariantInfo call, BlockVariantInfo block, int baseIndex, List<SomaticVariantInfo> calls)
        {
            call.VarSupport = call.ForwardVarSupport + call.ReverseVarSupport;
            if (call.Type != VariantType.SNP)
            {
                call.SetRefCallsForIndel();
                // Supporting reads whose bases beside the change fell under the base-call cut-off
                // are not in the coverage.
                call.ReferenceSupport = Math.Max(0, call.ReferenceSupport);
            }
            SetFrequencies(call);
            call.SetNeighborhoodBaseCallQuality(_options, block, baseIndex);
            call.SetStrandBias(_options);
            call.QScore = Stats.VariantQScore(call.VarSupport, call.Coverage, call.NeighborhoodBaseCallQuality,
                _options.MaximumVariantQScore, _options.QualityModel);
            if (call.VarFrequency < _options.MinimumFrequency || call.QScore < _options.MinimumVariantQScore ||
                (_options.FilterOutVariantsPresentOnlyOneStrand && !call.ReadDirectionStrandBias.VarPresentOnBothStrands))
                return;

            // With MinimumFrequency 0.01, reference support of 0 in 100 gives 1/1 and 50 in 100
            // gives 0/1.
            call.GT = call.RefFrequency < _options.MinimumFrequency ? GenotypeEnum.HomozygousAlt : GenotypeEnum.HeterozygousAlt;
            var filters = new List<string>();
            if (call.QScore < _options.FilteredVariantQScore)
                filters.Add("q" + _options.FilteredVariantQScore);
            if (!call.ReadDirectionStrandBias.BiasAcceptable)
                filters.Add("SB");
            if (call.Coverage < _options.MinimumCoverage)
                filters.Add("LowDP");
            // Filters are joined with semicolons, e.g. q20;LowDP, using the names the
            // GenomeVcfWriter header declares.
            call.FilterLine = filters.Count == 0 ? "PASS" : string.Join(";", filters);
            calls.Add(call);
        }

        /// <summary>
        /// Scores a reference call from its coverage and reference support; one covered to
        /// minimumCoverage is a passing 0/0.
        /// </summary>
        internal static void ScoreReferenceCall(SomaticVariantInfo reference, double minimumFrequency, int maximumQScore, int minimumCoverage)
        {
            // Every non-reference base counts as variant support, floored at 0: coverage 40 with
            // reference support 38 gives 2.
            reference.VarSupport = Math.Max(0, reference.Coverage - reference.ReferenceSupport);
            SetFrequencies(reference);
            reference.QScore = Stats.ReferenceQScore(reference.VarSupport, reference.Coverage, minimumFrequency, maximumQScore);
            // Below the minimum coverage the genotype and filter stay as the constructor left
            // them.
            if (reference.Coverage >= minimumCoverage)
            {
                reference.GT = GenotypeEnum.HomozygousRef;
                reference.FilterLine = "PASS";
            }
        }

        internal static void SetFrequencies(SomaticVariantInfo call)
        {
            // Zero coverage gives 0 instead of dividing; the variant frequency is capped at 1 in
            // case support exceeds coverage, and the reference frequency is not capped.
            call.VarFrequency = call.Coverage == 0 ? 0 : Math.Min(1, (float)call.VarSupport / call.Coverage);
            call.RefFrequency = call.Coverage == 0 ? 0 : (float)call.ReferenceSupport / call.Coverage;
        }
    }
}
