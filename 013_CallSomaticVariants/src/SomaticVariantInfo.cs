/*
 * Holds one candidate variant call, with its position, alleles, read counts, frequencies, quality
 * and strand-bias result. Instances sort by position, then non-SNPs before SNPs, then by
 * alternate-minus-reference length, then by alternate text. The setters fill coverage from a
 * BlockVariantInfo, whose per-base read counts use four channel slots per base plus a separate
 * phased-SNP count. SetStrandBias reads the current coverage, variant support and neighborhood
 * quality, so it should run after those have been set.
 */
using System;

namespace CallSomaticVariants
{
    public class SomaticVariantInfo : IComparable<SomaticVariantInfo>
    {
        public enum SomaticVariantType
        {
            SNP,
            Insertion,
            Deletion,
            PhasedSNP,
        }

        public enum GenotypeEnum
        {
            HeterozygousAlt,
            HomozygousAlt,
            HomozygousRef,
            NoCall
        }
        
        public SomaticVariantInfo()
        {
        }

        /// <summary>
        /// Defaults to PASS; the position constructor replaces it with LowDP.
        /// </summary>
        public string FilterLine = "PASS";
        public string Alternate;
        public string Chromosome;
        public int Coverage;
        /// <summary>
        /// Index 0 holds forward coverage and index 1 reverse. It is null after the parameterless
        /// constructor, so ForwardCoverage and ReverseCoverage throw until a coverage setter or the
        /// position constructor assigns it.
        /// </summary>
        public int[] CoverageByStrandDirection;
        public int ForwardVarSupport;
        public GenotypeEnum GT;
        public int NeighborhoodBaseCallQuality;
        /// <summary>
        /// Stored zero-based; ToString adds one for output.
        /// </summary>
        public int Position_ZeroBased;
        public int QScore;
        public StrandBias.Results ReadDirectionStrandBias;
        public long[] ReadMutualInformation;
        public float RefFrequency;
        public string Reference;
        public int ReferenceSupport;
        public int ReverseVarSupport;
        public SomaticVariantType Type;
        public float VarFrequency;
        public int VarSupport;
        /// <summary>
        /// CompareTo reads only the calling instance's flag and applies it to both operands.
        /// </summary>
        public bool UsePrecedingBaseForPhasedSNPS;


        /// <summary>
        /// Example: with the flag false, a PhasedSNP at 99 compares as 100. Against an SNP at 100
        /// the positions tie, and the non-SNP rule returns -1, so the phased call sorts first.
        /// </summary>
        public int CompareTo(SomaticVariantInfo other)
        {
            int selfPos = Position_ZeroBased;
            int otherPos = other.Position_ZeroBased;
            if (Type == SomaticVariantType.PhasedSNP && !UsePrecedingBaseForPhasedSNPS)
            {
                selfPos += 1;
            }
            if (other.Type == SomaticVariantType.PhasedSNP && !UsePrecedingBaseForPhasedSNPS)
            {
                otherPos += 1;
            }
            if (selfPos < otherPos)
            {
                return -1;
            }
            else if (selfPos > otherPos)
            {
                return 1;
            }

            // At an equal position, an SNP sorts after any non-SNP; two non-SNPs fall through to
            // the length test.
            if (Type == SomaticVariantType.SNP && other.Type != SomaticVariantType.SNP)
            {
                return 1;
            }
            else if (other.Type == SomaticVariantType.SNP && Type != SomaticVariantType.SNP)
            {
                return -1;
            }
            
            // Deletions give negative values and insertions positive, so a two-base deletion (-2)
            // sorts before a two-base insertion (+2). Both Alternate and Reference must be
            // non-null here.
            int selfLenDiff = Alternate.Length - Reference.Length;
            int otherLenDiff = other.Alternate.Length - other.Reference.Length;
            if (selfLenDiff < otherLenDiff)
            {
                return -1;
            }
            else if (selfLenDiff > otherLenDiff)
            {
                return 1;
            }
            
            // The last tiebreak ignores case, so "a" and "A" compare as equal.
            return String.Compare(Alternate, other.Alternate, StringComparison.InvariantCultureIgnoreCase);
        }

        public override string ToString()
        {
            return string.Join("\t", Chromosome, Position_ZeroBased + 1, Reference, Alternate);
        }

        /// <summary>
        /// Copies only the coverage total, strand coverage array, neighborhood quality and mutual
        /// information. The two arrays are shared references, not new arrays. All other fields keep
        /// their defaults, including FilterLine "PASS".
        /// </summary>
        public SomaticVariantInfo(SomaticVariantInfo baseSNP)
        {
            Coverage = baseSNP.Coverage;
            CoverageByStrandDirection = baseSNP.CoverageByStrandDirection;
            NeighborhoodBaseCallQuality = baseSNP.NeighborhoodBaseCallQuality;
            ReadMutualInformation = baseSNP.ReadMutualInformation;
        }
        /// <summary>
        /// Builds a no-call placeholder: alternate ".", NoCall genotype, LowDP filter, zero strand
        /// coverage, and neighborhood quality set to the minimum base call quality.
        /// </summary>
        public SomaticVariantInfo(int Pos_ZeroBased, string Chr, string Ref, ApplicationOptions options)
        {
            int minimumBaseCallQuality = options.MinimumBaseCallQuality;
            Alternate = ".";
            GT = GenotypeEnum.NoCall;
            FilterLine = "LowDP";
            Reference = Ref;
            Position_ZeroBased = Pos_ZeroBased;
            Chromosome = Chr;
            CoverageByStrandDirection = new int[2];
            NeighborhoodBaseCallQuality = minimumBaseCallQuality;
            ReadDirectionStrandBias = new StrandBias.Results();
            // This must follow the array allocation above, because SetStrandBias reads
            // ForwardCoverage and ReverseCoverage.
            SetStrandBias(options); //set to defaul value
        }

        public int ForwardCoverage { get { return CoverageByStrandDirection[0]; } }
        public int ReverseCoverage { get { return CoverageByStrandDirection[1]; } }

        /// <summary>
        /// Sums the four channel slots for baseIndex on each strand, then adds that base's
        /// phased-SNP count. Example: baseIndex 2 reads slots 8 to 11. The strand array is
        /// replaced, not updated in place.
        /// </summary>
        public void SetCoverageTotals(BlockVariantInfo block, int baseIndex)
        {
            int forwardCoverage = 0;
            int reverseCoverage = 0;
            for (int channel = 0; channel < 4; channel++)
            {
                forwardCoverage += block.ForwardReadCounts[baseIndex*4+channel];
                reverseCoverage += block.ReverseReadCounts[baseIndex*4+channel];
            }
            forwardCoverage += block.PhasedSnpForwardReadCounts[baseIndex];
            reverseCoverage += block.PhasedSnpReverseReadCounts[baseIndex];

            Coverage = forwardCoverage + reverseCoverage;
            CoverageByStrandDirection = new int[] { forwardCoverage, reverseCoverage };

        }

        /// <summary>
        /// Averages coverage at the anchor base and the first base after the deleted span. Example:
        /// baseIndex 5 with 2 deleted bases gives nextPosition 8.
        /// </summary>
        public void SetCoverageTotalsIndel(BlockVariantInfo block, BlockVariantInfo nextBlock, int baseIndex, int NumDeletedBases)
        {
            int forwardCoverage = 0;
            int reverseCoverage = 0;
            int nextPosition = baseIndex + 1 + NumDeletedBases;
            for (int channel = 0; channel < 4; channel++)
            {
                forwardCoverage += block.ForwardReadCounts[baseIndex * 4 + channel];
                reverseCoverage += block.ReverseReadCounts[baseIndex * 4 + channel];
                // The block's base count is taken from the length of PhasedSnpForwardReadCounts,
                // which holds one entry per base.
                if (nextPosition < block.PhasedSnpForwardReadCounts.Length)
                {
                    forwardCoverage += block.ForwardReadCounts[nextPosition * 4 + channel];
                    reverseCoverage += block.ReverseReadCounts[nextPosition * 4 + channel];
                }
                else if (nextBlock != null)
                {
                    // When the span runs past this block, the position is offset by this block's
                    // length to index into the next block.
                    forwardCoverage += nextBlock.ForwardReadCounts[(nextPosition - block.PhasedSnpForwardReadCounts.Length)*4+channel];
                    reverseCoverage += nextBlock.ReverseReadCounts[(nextPosition - block.PhasedSnpForwardReadCounts.Length)*4+channel];
                }
            }
            forwardCoverage += block.PhasedSnpForwardReadCounts[baseIndex];
            reverseCoverage += block.PhasedSnpReverseReadCounts[baseIndex];
            if (nextPosition < block.PhasedSnpForwardReadCounts.Length)
            {
                forwardCoverage += block.PhasedSnpForwardReadCounts[nextPosition];
                reverseCoverage += block.PhasedSnpReverseReadCounts[nextPosition];
            }
            else if (nextBlock != null)
            {
                forwardCoverage += nextBlock.PhasedSnpForwardReadCounts[nextPosition - block.PhasedSnpForwardReadCounts.Length];
                reverseCoverage += nextBlock.PhasedSnpReverseReadCounts[nextPosition - block.PhasedSnpForwardReadCounts.Length];
            }
            // Halving uses integer division, so a forward sum of 31 becomes 15. When baseIndex is
            // the block's last base and there is no next block, only the anchor counts and nothing
            // is halved.
            if (baseIndex + 1 < block.PhasedSnpForwardReadCounts.Length || nextBlock != null)
            {
                forwardCoverage /= 2;
                reverseCoverage /= 2;
            }

            Coverage = forwardCoverage + reverseCoverage;
            CoverageByStrandDirection = new int[] { forwardCoverage, reverseCoverage };
        }

        /// <summary>
        /// The Flat model uses a fixed level, where -1 means the minimum base call quality. Other
        /// models average per-read p-values over a window of bases and convert the mean to a Q
        /// score.
        /// </summary>
        public void SetNeighborhoodBaseCallQuality(ApplicationOptions options, BlockVariantInfo block, int baseIndex)
        {
            if(options.NoiseModel == ApplicationOptions.NoiseModelEnum.Flat)
            {
                if (options.AppliedNoiseLevel == -1)
                {
                    NeighborhoodBaseCallQuality = options.MinimumBaseCallQuality;
                }
                else
                {
                    NeighborhoodBaseCallQuality = options.AppliedNoiseLevel;
                }
            }
            else
            {
                double sumPValues = 0;
                double numValues = 0;
                // The upper bound is exclusive. With half-window 2 at baseIndex 5 in a 100-base
                // block, i runs over 3, 4, 5 and 6.
                for (int i = Math.Max(baseIndex - options.NoiseModelHalfWindow, 0); 
                    i < Math.Min(baseIndex + options.NoiseModelHalfWindow, block.SumPValues.Length - 1); 
                    i++)
                {
                    //check for no base calls
                    double theseReads = 0;
                    // The divisor is the total read count at baseIndex, summed over both strands
                    // and all four channels, not the count at i.
                    for (int j = 0; j < 4; j++)
                    {
                        theseReads += block.ForwardReadCounts[baseIndex * 4 + j];
                        theseReads += block.ReverseReadCounts[baseIndex * 4 + j];
                    }
                    if (theseReads == 0)
                    {
                        // A base with no reads gets quality 0 and skips the average.
                        NeighborhoodBaseCallQuality = 0;
                        return;
                    }

                    sumPValues += (block.SumPValues[i]/theseReads);
                    numValues += 1;

                }
                // The mean p-value is converted by Stats.PtoQ and truncated to an int.
                NeighborhoodBaseCallQuality = (int)Stats.PtoQ(sumPValues/numValues);
            }
        }

        public void SetStrandBias(ApplicationOptions options)
        {
            // Uses whatever support, coverage and neighborhood quality are set now, so call it
            // after SetCoverageTotals and SetNeighborhoodBaseCallQuality.
            ReadDirectionStrandBias = StrandBias.CalculateStrandBiasResults(ForwardVarSupport, ForwardCoverage, ReverseVarSupport, ReverseCoverage,
                NeighborhoodBaseCallQuality, options.StrandBiasAcceptanceCriteria, options.StrandBiasModel);
        }

        /// <summary>
        /// Maps the reference base, in either case, to channel 0 to 3 for A, C, G, T. Sets
        /// ReferenceSupport from that slot of calls and returns whether channelIndex is the
        /// reference channel. N returns true and leaves ReferenceSupport unchanged. Any other
        /// character returns false and also leaves it unchanged.
        /// </summary>
        public bool SetRefCallsForSNP(int[] calls, char referenceBase, int channelIndex)
        {
            bool isRef = false;
            switch (referenceBase)
            {
                case 'a':
                case 'A':
                    isRef = (channelIndex == 0);
                    ReferenceSupport = calls[0];
                    break;
                case 'c':
                case 'C':
                    isRef = (channelIndex == 1);
                    ReferenceSupport = calls[1];
                    break;
                case 'g':
                case 'G':
                    isRef = (channelIndex == 2);
                    ReferenceSupport = calls[2];
                    break;
                case 't':
                case 'T':
                    isRef = (channelIndex == 3);
                    ReferenceSupport = calls[3];
                    break;
                case 'n':
                case 'N':
                    isRef = true;
                    break;
            }
            return isRef;
        }

        public void SetRefCallsForIndel()
        {
            // Coverage and VarSupport must already be set, because the result is derived from
            // both.
            ReferenceSupport = Coverage - VarSupport;
        }

        public void SetMutualInformationMetrics(int[] calls, ApplicationOptions options)
        {
            // When the option is off, ReadMutualInformation keeps its earlier value: null, or the
            // array shared by the copy constructor.
            if (options.OutputMutualInformationFiles)
            {
                ReadMutualInformation = MutualInformation.CalculateMutualInformation(calls);
            }
        }


    }

}
