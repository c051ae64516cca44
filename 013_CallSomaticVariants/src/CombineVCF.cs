/*
 * Loads both pool VCFs into position-keyed maps, then walks the union of their positions and
 * rebuilds SomaticVariantInfo calls from the summed pool counts for GenomeVcfWriter. NewCall gives
 * each rebuilt call its no-call starting state, and Depth and AlleleDepths read the DP and AD
 * fields that the sums use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using SequencingFiles;
using GenotypeEnum = CallSomaticVariants.SomaticVariantInfo.GenotypeEnum;

namespace CallSomaticVariants
{
    /// <summary>
    /// Merges the genome VCFs of a sample's two probe pools into one genome VCF of the sample.
    /// </summary>
    public static class CombineVCF
    {
        /// <summary>
        /// Each position of either pool gets the calls of both: depths and variant support are
        /// summed (a pool that did not call a variant adds its depth there), the score is worked
        /// out again from the sums at the lower noise level of the two, and the genotype and
        /// filters follow the caller's emit cut-offs in settings. A variant called in one pool
        /// while the other covers it at the depth cut-off gets PB; SB carries over from the pools.
        /// </summary>
        public static void CombineProbePoolVcfFiles(string sampleName, string combinedVcfPath, string vcfPathA, string vcfPathB,
            SecondaryAnalysisWorkflow.VariantCallerSettings settings, ApplicationOptions options, Action<string> onError, Action<string> onLog)
        {
            // Stops at the first missing pool file, reports only that one, and writes no combined
            // file.
            foreach (string path in new[] { vcfPathA, vcfPathB }.Where(p => !File.Exists(p)))
            {
                onError(string.Format("Error: probe pool VCF {0} not found; the calls of {1} are not combined", path, sampleName));
                return;
            }
            // Chromosomes are ordered by first appearance, pool A's first and then any that only
            // pool B has; the output follows this order.
            var chromosomes = new List<string>();
            string reference = "";
            var pools = new[] { new Dictionary<(string, int), List<VcfVariant>>(), new Dictionary<(string, int), List<VcfVariant>>() };
            for (int pool = 0; pool < 2; pool++)
            {
                using (var reader = new VcfReader(pool == 0 ? vcfPathA : vcfPathB, false, false))
                {
                    // The reference header comes from pool A alone; 12 is the length of the
                    // ##reference= prefix, and a missing header gives an empty string.
                    if (pool == 0)
                        reference = reader.HeaderLines.Where(l => l.StartsWith("##reference=")).Select(l => l.Substring(12)).FirstOrDefault() ?? "";
                    foreach (VcfVariant variant in reader.GetVariants())
                    {
                        if (!chromosomes.Contains(variant.ReferenceName))
                            chromosomes.Add(variant.ReferenceName);
                        // Lines that share a chromosome and position, such as a reference line and
                        // its variant lines, are grouped under one key.
                        var key = (variant.ReferenceName, variant.ReferencePosition);
                        if (!pools[pool].ContainsKey(key))
                            pools[pool][key] = new List<VcfVariant>();
                        pools[pool][key].Add(variant);
                    }
                }
            }

            VariantCallingFilterSettings filters = settings.Filters;
            int variantCount = 0;
            using (var vcf = new GenomeVcfWriter(combinedVcfPath, sampleName, reference, filters.MinimumQualityEmitCutoff, true))
            {
                foreach (var key in pools[0].Keys.Union(pools[1].Keys).OrderBy(k => chromosomes.IndexOf(k.Item1)).ThenBy(k => k.Item2))
                {
                    // A pool with nothing at this position gets an empty list, so its depth below
                    // is 0 and it adds nothing to the sums.
                    var lines = pools.Select(p => p.ContainsKey(key) ? p[key] : new List<VcfVariant>()).ToArray();
                    var depths = lines.Select(l => l.Count == 0 ? 0 : l.Max(Depth)).ToArray();
                    // Every key comes from at least one pool, so this minimum over both pools' NL
                    // values always has a line to read.
                    int noise = lines.SelectMany(l => l).Min(v => int.Parse(v.Genotypes[0]["NL"]));
                    var calls = new List<SomaticVariantInfo>();
                    // Builds one call per distinct pair of reference and first alternate allele
                    // seen in either pool; reference-only lines, whose ALT is '.', are skipped.
                    foreach (var allele in lines.SelectMany(l => l).Where(v => v.VariantAlleles[0] != ".")
                        .Select(v => (v.ReferenceAllele, v.VariantAlleles[0])).Distinct())
                    {
                        var called = lines.Select(l => l.FirstOrDefault(v => v.ReferenceAllele == allele.Item1 && v.VariantAlleles[0] == allele.Item2)).ToArray();
                        var call = NewCall(key.Item1, key.Item2, allele.Item1, noise);
                        call.Alternate = allele.Item2;
                        for (int pool = 0; pool < 2; pool++)
                        {
                            // Example: pool A called the allele with DP 500 and AD 480,20, and
                            // pool B did not but has DP 300. This gives Coverage 800, VarSupport
                            // 20 and ReferenceSupport 780.
                            call.Coverage += called[pool] != null ? Depth(called[pool]) : depths[pool];
                            call.VarSupport += called[pool] != null ? AlleleDepths(called[pool])[1] : 0;
                        }
                        call.ReferenceSupport = Math.Max(0, call.Coverage - call.VarSupport);
                        SomaticVariantCaller.SetFrequencies(call);
                        call.QScore = Stats.VariantQScore(call.VarSupport, call.Coverage, noise, options.MaximumVariantQScore, options.QualityModel);
                        // The bias score is the larger SB of the pools that made the call, parsed
                        // independently of culture.
                        call.ReadDirectionStrandBias.BiasScore = called.Where(c => c != null).Max(c => double.Parse(c.Genotypes[0]["SB"], System.Globalization.CultureInfo.InvariantCulture));
                        // When the reference frequency falls below VariantFrequencyEmitCutoff the
                        // call is homozygous alternate, otherwise heterozygous.
                        call.GT = call.RefFrequency < filters.VariantFrequencyEmitCutoff ? GenotypeEnum.HomozygousAlt : GenotypeEnum.HeterozygousAlt;

                        var filterNames = new List<string>();
                        if (call.QScore < filters.MinimumQualityEmitCutoff)
                            filterNames.Add("q" + filters.MinimumQualityEmitCutoff);
                        if (called.Any(c => c != null && c.Filters.Split(';').Contains("SB")))
                            filterNames.Add("SB");
                        if (call.Coverage < filters.MinimumCoverageDepthEmitCutoff)
                            filterNames.Add("LowDP");
                        // PB needs a pool that lacks the call yet still reaches the depth cut-off;
                        // a pool with no lines here has depth 0 and never triggers it.
                        if (Enumerable.Range(0, 2).Any(p => called[p] == null && depths[p] >= filters.MinimumCoverageDepthEmitCutoff))
                            filterNames.Add("PB");
                        call.FilterLine = filterNames.Count == 0 ? "PASS" : string.Join(";", filterNames);
                        calls.Add(call);
                    }
                    // A reference-only position gives a single call: the depths of both pools are
                    // summed, and each pool's reference support is the first AD value of its first
                    // line here.
                    if (calls.Count == 0)
                    {
                        var call = NewCall(key.Item1, key.Item2, lines.First(l => l.Count > 0)[0].ReferenceAllele, noise);
                        call.Coverage = depths.Sum();
                        call.ReferenceSupport = lines.Sum(l => l.Count == 0 ? 0 : AlleleDepths(l[0])[0]);
                        SomaticVariantCaller.ScoreReferenceCall(call, filters.VariantFrequencyEmitCutoff, options.MaximumVariantQScore, filters.MinimumCoverageDepthEmitCutoff);
                        calls.Add(call);
                    }
                    // Calls at one position are put in SomaticVariantInfo's own order before
                    // writing.
                    calls.Sort();
                    calls.ForEach(vcf.Write);
                    // Only calls with an alternate allele are counted for the log line.
                    variantCount += calls.Count(c => c.Alternate != ".");
                }
            }
            onLog(string.Format("Combined the probe pools of {0}: {1} variants in {2}", sampleName, variantCount, combinedVcfPath));
        }

        /// <summary>
        /// Starts every rebuilt call as a LowDP no-call with ALT '.' and converts the 1-based VCF
        /// position to the zero-based field; callers overwrite whatever applies.
        /// </summary>
        private static SomaticVariantInfo NewCall(string chromosome, int position, string reference, int noise)
        {
            return new SomaticVariantInfo
            {
                Chromosome = chromosome,
                Position_ZeroBased = position - 1,
                Reference = reference,
                Alternate = ".",
                GT = GenotypeEnum.NoCall,
                FilterLine = "LowDP",
                NeighborhoodBaseCallQuality = noise,
                ReadDirectionStrandBias = new StrandBias.Results()
            };
        }

        /// <summary>
        /// The total depth of a line, taken from its DP INFO field.
        /// </summary>
        private static int Depth(VcfVariant variant)
        {
            return int.Parse(variant.InfoFields["DP"]);
        }

        private static int[] AlleleDepths(VcfVariant variant)
        {
            // The first sample's AD values in VCF order: index 0 is the reference allele and index
            // 1 the first alternate.
            return variant.Genotypes[0]["AD"].Split(',').Select(int.Parse).ToArray();
        }
    }
}
