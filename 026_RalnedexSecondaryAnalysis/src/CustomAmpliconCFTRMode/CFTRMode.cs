/*
 * Genotypes the poly-TG/poly-T repeat and two large deletions on chr7 from aligned reads, and
 * turns each result into a VCF record. CFTRData holds the fixed coordinates, the reference allele
 * and the target-name tables that the tests read. CFTRPolyTGPolyTTest and LargeDeletionTest follow
 * the same order: call ProcessRead for each read to build counts, then GetGenotype to score a
 * small set of genotypes by log-likelihood plus log-prior, then the static Get...VcfLocus method
 * to format the result. DeletionCounter separately tallies deletion-amplicon reads per sample
 * number and writes them as a tab-separated table. Utilities supplies target-name matching that
 * tolerates a trailing ".1", plus file-name parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using Ralnedex.SecondaryAnalysis.ProbabilityModel;
using SequencingFiles;
using IO = System.IO;
using VU = SequencingFiles.VCFUtil;

namespace Ralnedex.SecondaryAnalysis.CustomAmpliconCFTRMode
{
    public static class CFTRDataExternal
    {
        public const int MinAlignBandWidth = 25;

        /// <summary>
        /// Directory of the executing assembly, computed once on first use of the class; the indel
        /// VCF path is built relative to it.
        /// </summary>
        static readonly string DataPath = IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Builds a new one-element list on every call, so a caller can change it without affecting
        /// later calls.
        /// </summary>
        public static List<string> GetInputIndels()
        {
            return new List<string>
            {
                IO.Path.Combine(DataPath, @"CFTRInputIndels.vcf.gz")
            };
        }
    }

    /// <summary>
    /// CFTR specific data
    /// </summary>
    internal static class CFTRData
    {
        public const string PolyTGTestTargetName = "CFTR_Ex10.chr7.117188685.117188887_tile_1";

        /// <summary>
        /// Reference positions that bound the repeat. ExtractPolyAllele maps them into each read,
        /// walking forward from the begin anchor and backward from the end anchor, so both must
        /// fall inside the read's aligned span for an allele to be extracted.
        /// </summary>
        public const uint PolyTGBeginAnchor = 117188660;
        public const uint PolyTGEndAnchor = 117188697;

        public const string PolyTGChromName = "chr7";
        /// <summary>
        /// VCF POS of the reported repeat locus, one past the begin anchor.
        /// </summary>
        public const uint PolyTGStartPos = 117188661;
        /// <summary>
        /// Reference haplotype in the same first-TG-to-last-TTT form that ExtractPolyAllele
        /// produces, so plain string equality picks out reference reads; SummarizePolyTGAllele
        /// renders it as (TG)11(T)7.
        /// </summary>
        public const string PolyTGReferenceAllele = "TGTGTGTGTGTGTGTGTGTGTGTTTTTTT";

        /// <summary>
        /// One large deletion: its reference span, the base just before it (used as the VCF REF),
        /// and the tiles that inform it, each classified by TargetTypeEnum.
        /// </summary>
        public class LargeDeletionAllele
        {
            public string ChromName;
            /// <summary>
            /// Keys are target names as written in the static constructor; lookups through
            /// Utilities.IsContainsTargetName also accept a query that carries one extra trailing
            /// ".1".
            /// </summary>
            public Dictionary<string, TargetTypeEnum> TargetNameMap = new Dictionary<string, TargetTypeEnum>();
            public uint StartPos;
            public uint EndPos;
            public char PreceedingBase;
        }

        /// <summary>
        /// LargeDeletionTest.GetGenotype finds deletion tiles by testing for byte value 0, so
        /// Deletion must stay first. Size doubles as the width of the per-class count arrays and as
        /// the "not found" default passed to lookups.
        /// </summary>
        public enum TargetTypeEnum : byte
        {
            Deletion,
            UpstreamBnd,
            DownstreamBnd,
            Internal,
            Size
        }
        /// <summary>
        /// A deletion's position in this list is the deletionIndex used by LargeDeletionTest and
        /// its VCF output, so insertion order matters.
        /// </summary>
        public static List<LargeDeletionAllele> Deletions;

        static CFTRData()
        {
            Deletions = new List<LargeDeletionAllele>();
            {
                var del = new LargeDeletionAllele
                {
                    ChromName = PolyTGChromName,
                    StartPos = 117138367,
                    EndPos = 117159446,
                    PreceedingBase = 'T'
                };
                // This allele has one Deletion tile and five others, so GetGenotype works with T =
                // 6 and A = 1.
                del.TargetNameMap.Add("CFTR_Ldel D1.chr7.117138297.117159472_tile_1", TargetTypeEnum.Deletion);
                del.TargetNameMap.Add("CFTR_Intr1.chr7.117138297.117138437_tile_1", TargetTypeEnum.UpstreamBnd);
                del.TargetNameMap.Add("CFTR_Intr3.chr7.117159422.117159472_tile_1", TargetTypeEnum.DownstreamBnd);
                del.TargetNameMap.Add("CFTR_Ex2.chr7.117144282.117144434_tile_1", TargetTypeEnum.Internal);
                del.TargetNameMap.Add("CFTR_Ex3.chr7.117149063.117149221_tile_1", TargetTypeEnum.Internal);
                del.TargetNameMap.Add("CFTR_Ex3.chr7.117149063.117149221_tile_2", TargetTypeEnum.Internal);
                Deletions.Add(del);
            }
            {
                var del = new LargeDeletionAllele
                {
                    ChromName = PolyTGChromName,

                    StartPos = 117304664,
                    EndPos = 117306195,
                    PreceedingBase = 'T'
                };
                // This allele has one Deletion tile and six others, giving T = 7 and A = 1.
                del.TargetNameMap.Add("CFTR_Ldel 2.chr7.117304717.117306258_tile_1", TargetTypeEnum.Deletion);
                del.TargetNameMap.Add("CFTR_Ex25.chr7.117304717.117304939_tile_1", TargetTypeEnum.UpstreamBnd);
                del.TargetNameMap.Add("CFTR_Intr26.chr7.117306121.117306258_tile_1", TargetTypeEnum.DownstreamBnd);
                del.TargetNameMap.Add("CFTR_Ex25.chr7.117304717.117304939_tile_2", TargetTypeEnum.Internal);
                del.TargetNameMap.Add("CFTR_Ex25.chr7.117304717.117304939_tile_3", TargetTypeEnum.Internal);
                del.TargetNameMap.Add("CFTR_Ex26.chr7.117305488.117305643_tile_1", TargetTypeEnum.Internal);
                del.TargetNameMap.Add("CFTR_Ex26.chr7.117305488.117305643_tile_2", TargetTypeEnum.Internal);
                Deletions.Add(del);
            }
        }
    }

    public static class Utilities
    {
        /// <summary>
        /// Compares target names with one trailing ".1" treated as optional on either side. "X.1"
        /// matches "X", "X" matches "X.1", equal strings match, and "X.1" does not match "Y".
        /// </summary>
        public static bool IsTargetNameMatch(this string a, string b)
        {
            // Handle .1 version numbers for NG non-custom amplicons
            if (a.EndsWith(".1"))
            {
                if (b.EndsWith(".1"))
                {
                    return a == b;
                }
                else
                {
                    // The string ends with ".1", so LastIndexOf finds that suffix, and cutting
                    // there leaves the bare name.
                    return b == a.Substring(0, a.LastIndexOf(".1"));
                }
            }
            else if (b.EndsWith(".1"))
            {
                return a == b.Substring(0, b.LastIndexOf(".1"));
            }
            else
            {
                return a == b;
            }
        }

        /// <summary>
        /// Tries the key as given, then, only if it ends in ".1", tries again without that suffix.
        /// The stripping applies only to the query, so a dictionary key ending in ".1" is not found
        /// by a bare query. On a miss, value is left untouched, which lets callers preset a
        /// sentinel such as TargetTypeEnum.Size.
        /// </summary>
        public static bool IsContainsTargetName<TV>(IDictionary<string, TV> dict, string key, ref TV value)
        {
            if (dict.ContainsKey(key))
            {
                value = dict[key];
                return true;
            }

            bool retval = false;
            if (key.EndsWith(".1"))
            {
                retval = dict.ContainsKey(key.Substring(0, key.Length - ".1".Length));
                if (retval)
                {
                    value = dict[key.Substring(0, key.Length - ".1".Length)];
                }
            }

            return retval;
        }

        /// <summary>
        /// Returns silently for an existing directory. It throws one message when the path names a
        /// file and a different one when nothing exists there.
        /// </summary>
        public static void CheckDir(string dir, string label)
        {
            if (IO.Directory.Exists(dir)) return;
            if (IO.File.Exists(dir))
            {
                throw new Exception(string.Format(@"{0} directory argument is not a directory: '{1}'",
                    label,
                    dir));
            }

            throw new Exception(string.Format(@"Can't find {0} directory: '{1}'",
                label,
                dir));
        }

        #region Helper Functions for filenames

        /// <summary>
        /// Two patterns are tried in turn. "Sample_S12_L001.bam" gives the tokens Sample, S12 and
        /// L001; the second token minus its first character, "12", parses to 12.
        /// </summary>
        public static int GetSampleNumberFromFilePath(string filePath)
        {
            // Check for an underscore
            int ret;

            string[] parts = IO.Path.GetFileNameWithoutExtension(filePath).Split('_');
            if (parts.Length > 1)
            {
                // Substring(1) drops the leading letter of the second token, for example "S12"
                // becomes "12".
                if (int.TryParse(parts[1].Substring(1), out ret))
                {
                    return ret;
                }
            }

            // Check for a dot
            parts = IO.Path.GetFileName(filePath).Split('.');
            if (parts.Length > 1)
            {
                if (int.TryParse(parts[1], out ret))
                {
                    return ret;
                }
            }

            // -1 means neither pattern produced an integer.
            return -1;
        }

        /// <summary>
        /// Returns the text before the first underscore, so "Sample_S12_L001.bam" yields "Sample";
        /// it returns null when the name has no underscore.
        /// </summary>
        public static string GetSampleNameFromFilePath(string filePath)
        {
            // Check for an underscore
            string[] parts = IO.Path.GetFileNameWithoutExtension(filePath).Split('_');
            if (parts.Length > 1)
            {
                return parts[0];
            }

            return null;
        }

        #endregion
    }

    #region CFTR Polymorphic TG/T Counting

    /// <summary>
    /// Result of CFTRPolyTGPolyTTest.GetGenotype: the Phred quality of the chosen genotype, the
    /// number of reads processed, the called alleles with their read counts, and the uncalled ones.
    /// </summary>
    internal class PolyTGResult
    {
        public int QMaxGT;
        public int TotalDepth;

        /// <summary>
        /// Holds one entry for a homozygous call and two for a heterozygous call; an empty key
        /// marks a padded or non-spanning slot.
        /// </summary>
        public List<KeyValuePair<string, UInt32>> MaxGTAlleles = new List<KeyValuePair<string, uint>>();
        /// <summary>
        /// Top-three alleles left out of the called genotype, plus the reference with its count
        /// when it was not among the top three.
        /// </summary>
        public List<KeyValuePair<string, UInt32>> RejectedAlleles = new List<KeyValuePair<string, uint>>();
    }

    internal class CFTRPolyTGPolyTTest
    {
        private static class PolyConst
        {
            /// <summary>
            /// Cross-talk weight: in GetGenotype, each slot's expected frequency also receives 0.25
            /// times every other slot's expected share.
            /// </summary>
            public const double Error = 0.25;
            public static double LnError = Math.Log(Error);
            public static double LnErrorComp = Math.Log(1.0 - Error);
        }

        /// <summary>
        /// Precise specification of a distribution over a specialized genotype model
        /// for detecting a polymorphic segment on the reference sequence.
        /// 
        /// This is a special case in that the prior distro is defined down to the level of the phased haplotypes.
        /// Expected HapFreq distro contributions are grouped to a specific haplotype mapping Key: { ref, alt, other }.
        /// </summary>
        private static class PolyTG
        {
            /// <summary>
            /// Seven genotypes over three haplotype slots, the three most-counted alleles. Rows 0–2
            /// are single-slot homozygous, rows 3–5 are two-slot heterozygous, and row 6 is an even
            /// three-way mix.
            /// </summary>
            public const int Size = 7;
            /// <summary>
            /// Indexed by the ExpectKey codes: 0 is absent, 1 is the whole share, 2 is half and 3
            /// is a third.
            /// </summary>
            private static readonly double[] ExpectVal = new []
            {
                0.0,
                1.0,
                0.5,
                1.0/3.0
            };

            /// <summary>
            /// Natural logs of ExpectVal; entry 0 is Math.Log(0.0), which is negative infinity.
            /// </summary>
            private static readonly double[] ExpectLnVal;

            // Expected HapFreq distro grouped to specific haplotype mapping
            private static readonly byte[,] ExpectKey = new byte[,]
            {
                { 1, 0, 0 },
                { 0, 1, 0 },
                { 0, 0, 1 },
                { 2, 2, 0 },
                { 2, 0, 2 },
                { 0, 2, 2 },
                { 3, 3, 3 },
            };

            /// <summary>
            /// Each Stripe {0,1,other}.{0,1,other} can have equal value as we compensate in the Expected distro.
            /// </summary>
            private static readonly double[] PriorLnVal = new []{Math.Log(1.0/9.0), Math.Log(1.0)};

            /// <summary>
            /// Rows 0–5 get ln(1/9) and row 6 gets ln(1) = 0, so the three-way mix starts with the
            /// largest prior. GetGenotype still never reports it.
            /// </summary>
            private static readonly byte[] PriorKey = new byte[] { 0, 0, 0, 0, 0, 0, 1 };

            static PolyTG()
            {
                ExpectLnVal = new double[ExpectVal.Length];
                for (int i = 0; i < ExpectVal.Length; i++)
                {
                    ExpectLnVal[i] = Math.Log(ExpectVal[i]);
                }
            }

            /// <summary>
            /// Returns the raw ExpectKey code; GetGenotype only tests it against zero to decide
            /// whether a slot belongs to the chosen genotype.
            /// </summary>
            public static double GetKey(int gtIndex, int alleleIndex)
            {
                return ExpectKey[gtIndex, alleleIndex];
            }

            public static double GetExpect(int gtIndex, int alleleIndex)
            {
                return ExpectVal[ExpectKey[gtIndex, alleleIndex]];
            }

            public static double GetLnExpect(int gtIndex, int alleleIndex)
            {
                return ExpectLnVal[ExpectKey[gtIndex, alleleIndex]];
            }

            public static double GetLnPrior(int gtIndex)
            {
                return PriorLnVal[PriorKey[gtIndex]];
            }
        }

        private static class Utilities
        {
            /// <summary>
            /// Haplotype anchor name that indicates that the read doesn't overlap the PG/PT-polymorphic region.
            /// </summary>
            public const string NullAllele = "";

            /// <summary>
            /// Maps a 1-based reference coordinate to an index into read.Bases. For example,
            /// Position 117188600 with anchor 117188660 gives rangePos 59.
            /// </summary>
            private static Int32 GetReadAnchor(BamAlignment read, int anchorPos, bool isWalkForward)
            {
                // convert to 0-based inclusive
                var rangePos = anchorPos - (read.Position + 1);

                var readSpan = (int)read.CigarData.GetReferenceSpan();
                while (rangePos >= 0 && rangePos < readSpan)
                {
                    int readCoord = read.CigarData.TranslateReferenceToReadOffset(rangePos);
                    if (readCoord >= 0)
                    {
                        return readCoord;
                    }
                    // A negative offset means no read base sits at this reference offset, for
                    // example inside a deletion, so the search steps one base in the walk
                    // direction. It gives -1 once it leaves the aligned span.
                    if (isWalkForward) rangePos++;
                    else               rangePos--;
                }

                return -1;
            }

            private static Int32 GetReadAnchorBegin(BamAlignment read)
            {
                return GetReadAnchor(read, (int)CFTRData.PolyTGBeginAnchor, true);
            }

            private static Int32 GetReadAnchorEnd(BamAlignment read)
            {
                return GetReadAnchor(read, (int)CFTRData.PolyTGEndAnchor, false);
            }

            /// <summary>
            /// The candidate polymorphic region is delineated by 2 reference anchor positions.
            /// The extracted allele runs from the first TG to the end of the last TTT
            /// of the read sequence between the anchors.
            /// </summary>
            public static string ExtractPolyAllele(BamAlignment read)
            {
                // The begin anchor walks forward and the end anchor backward, so each lands on the
                // nearest aligned read base on the inner side.
                var anchorBegin = GetReadAnchorBegin(read);
                var anchorEnd = GetReadAnchorEnd(read);

                if (anchorBegin == -1 || anchorEnd == -1)
                {
                    return NullAllele;
                }

                // Crossed anchors leave nothing to slice, so the read counts under NullAllele.
                if (anchorEnd < anchorBegin)
                {
                    return NullAllele;
                }

                // Slices the inclusive span between the two anchors.
                var readSeq = read.Bases.Substring(anchorBegin, 1 + anchorEnd - anchorBegin);

                // For the slice "ATGTGTTTC", tgBegin is 1 and the last TTT starts at 5, moved to 8
                // below, so the result is "TGTGTTT". A slice lacking TG, or lacking a TTT after
                // it, gives NullAllele.
                var tgBegin = readSeq.IndexOf(@"TG");
                var tLastTriple = readSeq.LastIndexOf(@"TTT");

                if (tgBegin == -1 || tLastTriple == -1 || tLastTriple <= tgBegin)
                {
                    return NullAllele;
                }

                tLastTriple += @"TTT".Length;

                return readSeq.Substring(tgBegin, tLastTriple - tgBegin);
            }
        }

        /// <summary>
        /// Read count per extracted allele string; every read that does not span the region adds to
        /// the "" key.
        /// </summary>
        private readonly Dictionary<string, UInt32> _hapCounts = new Dictionary<string, uint>();
        /// <summary>
        /// Counts every processed read, spanning or not; it is reported as DP.
        /// </summary>
        private int _totalCountedReads;

        /// <summary>
        /// Renders an allele as (TG)n(T)m, or "." when it is empty or any non-T base follows the T
        /// run.
        /// </summary>
        private static string SummarizePolyTGAllele(string allele)
        {
            if (string.IsNullOrEmpty(allele))
            {
                return ".";
            }

            int ptgIndex = 0;
            // The strict "<" never takes the final two bases as TG. For the reference allele, the
            // scan stops at index 22 on "TT", giving 11 TG pairs; the T scan then runs to 29,
            // giving 7.
            for (; ptgIndex + 2 < allele.Length; ptgIndex += 2)
            {
                if (allele.Substring(ptgIndex, 2) != @"TG")
                {
                    break;
                }
            }

            var polyTgCount = ptgIndex / 2;

            for (; ptgIndex < allele.Length; ptgIndex++)
            {
                if (allele[ptgIndex] != 'T')
                {
                    break;
                }
            }

            // The T count is every base consumed after the TG pairs.
            var polyTCount = ptgIndex - polyTgCount*2;
            
            if (ptgIndex != allele.Length)
            {
                return ".";
            }

            return string.Format(@"(TG){0}(T){1}", polyTgCount, polyTCount);
        }

        /// <summary>
        /// Builds the repeat's VCF record, with REF the reference haplotype and ALT the
        /// non-reference alleles. It returns null when there is no result or when the genotype
        /// would be "./.".
        /// </summary>
        public static SequencingFiles.VCFUtil.VCFLocus GetPolyTGVcfLocus(PolyTGResult pgt)
        {
            if (pgt == null)
            {
                //we got no data for this sample/read
                return null; 
            }
            
            // GetGenotype never returns genotype 6, so a result holds one allele for a homozygous
            // call or two for a heterozygous one.
            if (pgt.MaxGTAlleles.Count < 1 || pgt.MaxGTAlleles.Count > 2)
            {
                //Shouldn't be zero here unless there's an error  in the test.
                throw new Exception(string.Format(@"Unexpected PolyTG allele count: {0}", pgt.MaxGTAlleles.Count));
            }

            VU.VCFLocus vcfLocus = new VU.VCFLocus
                                   {
                                       ChromName = CFTRData.PolyTGChromName,
                                       Pos = CFTRData.PolyTGStartPos,
                                       Ref = CFTRData.PolyTGReferenceAllele
                                   };

            var gtAlleleCount = pgt.MaxGTAlleles.Count;
            // Ordinals are 0 for the reference and 1, 2 for alternates in the order met. An empty
            // key gets -1 and the GT text ".".
            var ordinals = new int[gtAlleleCount];
            var alleleCounts = new string[gtAlleleCount];
            var summaryAlleles = new string[gtAlleleCount];
            // AD starts with a reference depth of "0", which is replaced whenever the reference
            // allele is met among called or rejected alleles.
            var ad = new List<string> {@"0"};

            int count = 0;

            for (int i = 0; i < gtAlleleCount; i++)
            {
                var al = pgt.MaxGTAlleles[i];
                var hap = al.Key;

                summaryAlleles[i] = SummarizePolyTGAllele(hap);

                if (string.IsNullOrEmpty(hap))
                {
                    ordinals[i] = -1;
                    alleleCounts[i] = ".";
                }
                else if (hap == CFTRData.PolyTGReferenceAllele)
                {
                    ordinals[i] = 0;
                    alleleCounts[i] = ordinals[i].ToString();
                    ad[0] = pgt.MaxGTAlleles[i].Value.ToString();
                }
                else
                {
                    ordinals[i] = count += 1;
                    alleleCounts[i] = ordinals[i].ToString();
                    ad.Add(pgt.MaxGTAlleles[i].Value.ToString());
                    vcfLocus.Alt.Add(hap);
                }
            }

            // Among rejected alleles, a reference entry always sets AD[0]. A non-reference entry
            // is appended as an extra ALT only while no earlier rejected entry, reference or not,
            // has been taken. Empty keys are ignored.
            var foundAltAlleles = 0;
            foreach (var reject in pgt.RejectedAlleles)
            {
                if (string.IsNullOrEmpty(reject.Key))
                {
                    continue;
                }

                if (reject.Key == CFTRData.PolyTGReferenceAllele)
                {
                    ad[0] = reject.Value.ToString();
                    ++foundAltAlleles;
                }
                else if (foundAltAlleles <= 0)
                {
                    vcfLocus.Alt.Add(reject.Key);
                    ad.Add(reject.Value.ToString());
                    ++foundAltAlleles;
                }
            }

            // A genotype quality below 20 adds the GQ20 filter but still emits the record.
            if (pgt.QMaxGT < 20)
            {
                vcfLocus.Filter.Add(@"GQ20");
            }

            string gt;
            string summary;

            if (gtAlleleCount == 1)
            {
                gt = string.Format(@"{0}/{0}", alleleCounts[0]);
                summary = string.Format(@"{0}/{0}", summaryAlleles[0]);
            }
            else
            {
                // The reference is placed first: alleles [alt, ref] give GT "0/1", and PolySum
                // follows the same order.
                var order = new[] { 0, 1 };
                // !(The highest frequency allele is not Ref)?
                if (alleleCounts[1] == @"0")
                {
                    order = new[] { 1, 0 };
                }

                gt = string.Format(@"{0}/{1}", alleleCounts[order[0]], alleleCounts[order[1]]);
                summary = string.Format(@"{0}/{1}", summaryAlleles[order[0]], summaryAlleles[order[1]]);
            }

            // Two empty slots, or a single empty homozygous slot, produce "./.", and no record is
            // emitted.
            if (gt == @"./.")
            {
                return null;
            }

            vcfLocus.AddSampleValue(@"GT", gt);
            vcfLocus.AddSampleValue(@"GQ", pgt.QMaxGT.ToString());
            vcfLocus.AddSampleValue(@"DP", pgt.TotalDepth.ToString());
            vcfLocus.AddSampleValue(@"AD", string.Join(@",", ad.ToArray()));
            vcfLocus.AddSampleValue(@"PolySum", summary);

            return vcfLocus;
        }

        /// <summary>
        /// Every read is counted, including non-spanning reads under the "" key, so the null allele
        /// can occupy one of the top three slots.
        /// </summary>
        public void ProcessRead(BamAlignment read)
        {
            // Count the haplotypes
            var allele = Utilities.ExtractPolyAllele(read);
            if (_hapCounts.ContainsKey(allele))
            {
                ++_hapCounts[allele];
            }
            else
            {
                _hapCounts.Add(allele, 1);
            }

            ++_totalCountedReads;
        }

        public PolyTGResult GetGenotype()
        {
            // Takes the three highest counts and pads with ("", 0) entries, so later loops can
            // always index three slots.
            var maxGT = _hapCounts.OrderByDescending(x => x.Value).Take(3).ToList();
            while (maxGT.Count < 3)
            {
                maxGT.Add(new KeyValuePair<string, UInt32>(string.Empty, 0));
            }

            var distroLn = new double[PolyTG.Size];

            // Log-likelihood of each genotype: the sum over slots of count times the log of that
            // slot's expected frequency.
            for (int gti = 0; gti < PolyTG.Size; ++gti)
            {
                distroLn[gti] = 0;
                for (var hi = 0; hi < 3; ++hi)
                {
                    var expLn = 0.0;
                    for (var hj = 0; hj < 3; ++hj)
                    {
                        if (hi == hj)
                        {
                            // expLn holds a plain probability that is logged only at the end. For
                            // genotype 3, slot 0 gets 0.5 + 0.25·0.5 = 0.625 and slot 2 gets
                            // 0.25·(0.5+0.5) = 0.25. The cross-talk term keeps every value
                            // positive, so no log is infinite.
                            expLn += PolyTG.GetExpect(gti, hj);
                        }
                        else
                        {
                            expLn += PolyConst.Error * PolyTG.GetExpect(gti, hj);
                        }
                    }

                    distroLn[gti] += maxGT[hi].Value*Math.Log(expLn);
                }
            }

            var distroPosterior = new double[PolyTG.Size];
            for (var gti = 0; gti < PolyTG.Size; gti++)
            {
                distroPosterior[gti] = distroLn[gti] + PolyTG.GetLnPrior(gti);
            }

            // The returned index is taken as the chosen genotype.
            var maxIndex = distroPosterior.NormalizeLnDistro();
            // If the three-way mix wins, the best of rows 0–5 is chosen instead. maxIndex starts
            // at 0, so row 0 is a candidate too.
            if (maxIndex == PolyTG.Size - 1)
            {
                maxIndex = 0;
                for (var gti = 1; gti < PolyTG.Size - 1; ++gti)
                {
                    if (distroPosterior[gti] > distroPosterior[maxIndex])
                    {
                        maxIndex = gti;
                    }
                }
            }

            var retval = new PolyTGResult
            {
                QMaxGT = (distroPosterior.GetComplement(maxIndex)).ErrorProbToQphred()
            };

            bool found = false;
            for (var hi = 0; hi < 3; ++hi)
            {
                var hap = maxGT[hi];
                if (hap.Key == CFTRData.PolyTGReferenceAllele)
                {
                    found = true;
                }

                // Slots with a non-zero code in the chosen genotype are called. Other slots are
                // rejected unless empty, so padding and the null allele never appear as rejected.
                if (PolyTG.GetKey(maxIndex, hi) != 0)
                {
                    retval.MaxGTAlleles.Add(maxGT[hi]);
                }
                else if (maxGT[hi].Key != Utilities.NullAllele)
                {
                    retval.RejectedAlleles.Add(maxGT[hi]);
                }
            }

            // Adds the reference to the rejected list with its count, 0 if no read matched it, so
            // the VCF can report a reference depth.
            if (!found)
            {
                UInt32 refValue = 0;
                if (_hapCounts.ContainsKey(CFTRData.PolyTGReferenceAllele))
                {
                    refValue = _hapCounts[CFTRData.PolyTGReferenceAllele];
                }

                retval.RejectedAlleles.Add(new KeyValuePair<string, UInt32>(CFTRData.PolyTGReferenceAllele, refValue));
            }

            retval.TotalDepth = _totalCountedReads;

            return retval;
        }
    }
    #endregion

    #region Large Deletion

    internal class LargeDeletionResult
    {
        public int QMaxGT;
        /// <summary>
        /// Index 0 is the mean read count per non-deletion tile and index 1 is the mean per
        /// deletion tile, stored before the 500 cap is applied.
        /// </summary>
        public double[] AlleleCounts = new double[2];
        /// <summary>
        /// Stays Size until GetGenotype sets it; GetDeletionVcfLocus throws on Size.
        /// </summary>
        public LargeDeletionTest.DelGT.GTEnum MaxGT = LargeDeletionTest.DelGT.GTEnum.Size;
    }

    internal class LargeDeletionTest
    {
        /// <summary>
        /// Cross-talk weight, as in the repeat model: each allele slot's expected frequency also
        /// gets 0.001 times the other slot's share.
        /// </summary>
        private const double ObsError = 0.001;
        /// <summary>
        /// Caps each allele's mean count in the likelihood, limiting how sharply very deep coverage
        /// separates genotypes.
        /// </summary>
        private const int MaxObs = 500;

        /// <summary>
        /// Writes a symbolic &lt;DEL&gt; record at StartPos − 1, with the preceding base as REF,
        /// END set to EndPos and a negative SVLEN.
        /// </summary>
        static public SequencingFiles.VCFUtil.VCFLocus GetDeletionVcfLocus(int deletionIndex, LargeDeletionResult dgt)
        {
            if (dgt == null)
            {
                return null;
            }

            var structDef = CFTRData.Deletions[deletionIndex];
            var vcfLocus = new VU.VCFLocus
                {
                    ChromName = structDef.ChromName, 
                    Pos = structDef.StartPos - 1, 
                    Ref = structDef.PreceedingBase.ToString()
                };

            vcfLocus.Alt.Add(@"<DEL>");
            vcfLocus.AddInfo(@"SVTYPE", @"DEL");
            vcfLocus.AddInfo(@"END", structDef.EndPos.ToString());
            // For the first deletion, 117159446 − 117138367 + 1 = 21080, so SVLEN is "-21080".
            vcfLocus.AddInfo(@"SVLEN", (-(long)(structDef.EndPos - structDef.StartPos + 1)).ToString());

            if (dgt.QMaxGT < 20)
            {
                vcfLocus.Filter.Add(@"GQ20");
            }

            string gt;
            switch (dgt.MaxGT)
            {
                case DelGT.GTEnum.Ref: 
                    gt = @"0/0"; 
                    break;
                case DelGT.GTEnum.Het: 
                    gt = @"0/1";
                    break;
                case DelGT.GTEnum.Hom: 
                    gt = @"1/1"; 
                    break;
                default: 
                    throw new Exception(string.Format(@"Unknown deletion genotype value: '{0}'", dgt.MaxGT.ToString()));
            }

            vcfLocus.AddSampleValue(@"GT", gt);
            vcfLocus.AddSampleValue(@"GQ", dgt.QMaxGT.ToString());

            // AD is written as "ref,del" with each mean truncated; for example, 40.8 and 12.0 give
            // "40,12".
            var ol = new StringBuilder();
            foreach (var a in dgt.AlleleCounts)
            {
                var counts = a;
                if (ol.Length > 0)
                {
                    ol.Append(@",");
                }
                ol.Append(((int)counts).ToString());
            }

            vcfLocus.AddSampleValue(@"AD", ol.ToString());

            return vcfLocus;
        }

        /// <summary>
        /// Rows are deletionIndex and columns are TargetTypeEnum classes, four wide.
        /// </summary>
        private readonly int[,] _deletionCounts = new int[CFTRData.Deletions.Count, (byte)CFTRData.TargetTypeEnum.Size];
        /// <summary>
        /// A read is counted once for every deletion whose tile map contains its target name.
        /// </summary>
        public void ProcessRead(string targetName, BamAlignment read)
        {
            for (int delInd = 0; delInd < CFTRData.Deletions.Count; delInd++)
            {
                CFTRData.TargetTypeEnum bin = CFTRData.TargetTypeEnum.Size;
                if (Utilities.IsContainsTargetName(CFTRData.Deletions[delInd].TargetNameMap, targetName, ref bin))
                {
                    ++_deletionCounts[delInd, (byte)bin];
                }
            }
        }

        public LargeDeletionResult GetGenotype(int deletionIndex)
        {
            // T is the number of tiles for this deletion and A the number of Deletion-class tiles;
            // both averages below divide by one of them.
            int T = CFTRData.Deletions[deletionIndex].TargetNameMap.Count;
            int A = 0;
            foreach (var kvp in CFTRData.Deletions[deletionIndex].TargetNameMap)
            {
                if ((byte) kvp.Value == 0)
                {
                    ++A;
                }
            }

            // Both averages need at least one tile of each kind, so a deletion with no deletion
            // tile or only deletion tiles gets no result.
            if (A == 0 || T == A)
            {
                return null;
            }

            var retval = new LargeDeletionResult();

            //
            // Information missing in Exomes:
            // - del- and amp+ events are equivocal because of whole-gene-deletion events.
            // - Downstream and upstream sequences are not necessarily representative of inherent allele frequencies
            //

            //
            // Use tiles which are uniquely-mapped to determine the governing allelic ratios
            // This approach is sensitive to whole gene deletions only and does not yet
            // identify whether the event is intronic or larger.
            // In Exomes, the data necessrily will have higher depth in reference than in deleted samples.
            //
            double[] distroLn = new double[3];

            for (var gti = 0; gti < 3; ++gti)
            {
                distroLn[gti] = 0;
                for (var dhi = 0; dhi < 2; dhi++)
                {
                    double expLn = 0;
                    for (var dhj = 0; dhj < 2; dhj++)
                    {
                        if (dhi == dhj)
                        {
                            expLn += DelGT.GetExpect(gti, dhj);
                        }
                        else
                        {
                            expLn += ObsError*DelGT.GetExpect(gti, dhj);
                        }
                    }

                    // AlleleCounts is reset and recomputed identically on every genotype pass.
                    retval.AlleleCounts[dhi] = 0;
                    if (dhi == 1)
                    {
                        // With A = 1, 40 reads on the deletion tile give a mean of 40.0.
                        retval.AlleleCounts[dhi] = _deletionCounts[deletionIndex, (byte)CFTRData.TargetTypeEnum.Deletion] / (double)A;
                    }
                    else
                    {
                        for (int ti = 0; ti < (byte)CFTRData.TargetTypeEnum.Size; ti++)
                        {
                            if (ti != (byte)CFTRData.TargetTypeEnum.Deletion)
                            {
                                retval.AlleleCounts[dhi] += _deletionCounts[deletionIndex, ti];
                            }
                        }
                        // For the first deletion, T − A = 5, so 200 reads over its other tiles
                        // give 40.0.
                        retval.AlleleCounts[dhi] /= ((double)(CFTRData.Deletions[deletionIndex].TargetNameMap.Count - A));
                    }

                    // With means [40, 40], Het scores 80·ln(0.5005) ≈ −55.4, while Ref scores
                    // 40·ln(0.001) ≈ −276.3, so Het wins.
                    distroLn[gti] += Math.Min(MaxObs, retval.AlleleCounts[dhi])*Math.Log(expLn);
                }
            }

            double[] distroPosterior = new double[3];
            for (int gti = 0; gti < distroPosterior.Length; gti++)
            {
                distroPosterior[gti] = distroLn[gti] + DelGT.GetLnPrior(gti);
            }

            var maxIndex = distroPosterior.NormalizeLnDistro();

            retval.QMaxGT = distroPosterior.GetComplement(maxIndex).ErrorProbToQphred();
            // Indices map to GTEnum: 0 is Ref, 1 is Het and 2 is Hom.
            retval.MaxGT = (DelGT.GTEnum)maxIndex;

            return retval;
        }

        public static class DelGT
        {
            public const int NAlleles = 2;

            /// <summary>
            /// Indexed by ExpectKey codes: 0 is absent, 1 is the whole share and 2 is half.
            /// </summary>
            private static readonly double[] ExpectVal = new double[]
            {
                0,
                1.0,
                0.5
            };

            public static double GetExpect(int gtIndex, int alleleIndex)
            {
                return ExpectVal[ExpectKey[gtIndex, alleleIndex]];
            }

            public enum GTEnum : byte
            {
                Ref = 0,

                Het = 1,

                Hom = 2,

                Size
            };

            /// <summary>
            /// Ref puts the whole share on slot 0 (reference tiles), Het splits it evenly, and Hom
            /// puts it all on slot 1 (deletion tiles).
            /// </summary>
            private static readonly byte[,] ExpectKey = new byte[(int)GTEnum.Size, 2]
            {
                { 1, 0 },
                { 2, 2 },
                { 0, 1 }
            };

            /// <summary>
            /// The priors are 0.25 for Ref, 0.5 for Het and 0.25 for Hom.
            /// </summary>
            private static readonly double[] PriorLnVal = new[] { Math.Log(0.25), Math.Log(0.5) };
            private static readonly byte[] PriorKey = new byte[] { 0, 1, 0 };

            public static double GetLnPrior(int gtIndex)
            {
                return PriorLnVal[PriorKey[gtIndex]];
            }
        }
    }

    internal class DeletionCounter
    {
        /// <summary>
        /// Read counts per amplicon name, each list indexed by sample number.
        /// </summary>
        private readonly Dictionary<string, List<int>> _deletionAmplicons = new Dictionary<string, List<int>>();
        /// <summary>
        /// Starts at -1, so the report has no sample columns until a matching read is processed.
        /// </summary>
        private int _maxSampleNumber = -1;

        /// <summary>
        /// Counts only amplicons found in some deletion's tile map, stored under the name exactly
        /// as passed, including any ".1".
        /// </summary>
        public void ProcessRead(int sampleNumber, string ampliconName)
        {
            CFTRData.TargetTypeEnum bin;

            // Check the deletion amplicon list
            foreach (CFTRData.LargeDeletionAllele del in CFTRData.Deletions)
            {
                bin = CFTRData.TargetTypeEnum.Size;
                if (Utilities.IsContainsTargetName(del.TargetNameMap, ampliconName, ref bin))
                {
                    _maxSampleNumber = Math.Max(_maxSampleNumber, sampleNumber);

                    if (!_deletionAmplicons.ContainsKey(ampliconName))
                    {
                        _deletionAmplicons[ampliconName] = new List<int>();
                    }
                    // Grows the list with zeros so that sampleNumber is a valid index; sample 3 on
                    // an empty list gives [0,0,0,1].
                    while (sampleNumber >= _deletionAmplicons[ampliconName].Count)
                    {
                        _deletionAmplicons[ampliconName].Add(0);
                    }

                    ++_deletionAmplicons[ampliconName][sampleNumber];
                }
            }
        }

        /// <summary>
        /// Writes CFTRReport.txt in the given folder, replacing any existing file. The header is
        /// "Amplicon" followed by sample numbers 0.._maxSampleNumber, and each cell, including the
        /// last, is followed by a tab.
        /// </summary>
        public void WriteOutput(string alignmentFolder)
        {
            var reportPath = IO.Path.Combine(alignmentFolder, @"CFTRReport.txt");

            using (var reportWriter = new IO.StreamWriter(reportPath))
            {
                reportWriter.Write(@"Amplicon" + '\t');
                for (int i = 0; i <= _maxSampleNumber; ++i)
                {
                    reportWriter.Write(@"{0}" + '\t', i);
                }

                reportWriter.WriteLine();

                foreach (string ampliconName in _deletionAmplicons.Keys)
                {
                    reportWriter.Write(@"{0}" + '\t', ampliconName);

                    for (var i = 0; i <= _maxSampleNumber; ++i)
                    {
                        var value = 0;
                        // Lists shorter than the widest sample are padded with 0 in the output.
                        if (i < _deletionAmplicons[ampliconName].Count)
                        {
                            value = _deletionAmplicons[ampliconName][i];
                        }
                        reportWriter.Write(@"{0}" + '\t', value); 
                    }

                    reportWriter.WriteLine();
                }
            }
        }

    }

    #endregion
}
