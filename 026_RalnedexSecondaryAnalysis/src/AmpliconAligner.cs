/*
 * Aligns FASTQ reads from one or two mate files against the amplicon targets of a sample manifest
 * and writes one BAM record per read. AlignReads opens the readers and a BamWriter, then starts
 * worker threads of one kind: single-end, paired-end, or paired-end with read stitching. Each
 * worker pulls reads under _readLock, trims the last base, and aligns with its own
 * Smith-Waterman-Gotoh aligner through AlignSequenceToManifest. It then picks the best alignment
 * or pair, sets flags, mate fields, MAPQ and tags, and writes under _writeLock. The readers, the
 * writer, the read counter and the target-hit dictionary are shared by all workers and are touched
 * only inside those two locks. The stitching worker first tries to merge overlapping mates into
 * one sequence, aligns that, and then splits its CIGAR back into one CIGAR per mate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using SequencingFiles;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Performs matching sequences to amplicons.
    /// </summary>
    public class AmpliconAligner
    {
        readonly string _mate1FastqPath;
        readonly string _mate2FastqPath;
        /// <summary>
        /// True only when the alignment set supplies a non-empty mate 2 path; it decides both
        /// whether mate 2 is read and which worker kind runs.
        /// </summary>
        readonly bool _isPairedEnd;
        readonly string _bamPath;
        readonly FastProbeLookup _lookup;
        /// <summary>
        /// Created in AlignReads and shared by every worker; GetNextFastqEntry is only called on
        /// these while _readLock is held.
        /// </summary>
        FastqReader _mate1Reader;
        FastqReader _mate2Reader;
        readonly AmpliconManifest _sampleManifest;
        readonly string _sampleID;
        readonly string _samHeader;
        readonly List<GenomeMetadata.SequenceMetadata> _referenceSequences;
        readonly bool _storeTargetHits;
        readonly bool _useReadStitching;
        /// <summary>
        /// Upper bound on candidate alignments kept per read in AlignSequenceToManifest;
        /// higher-scoring candidates displace lower ones once the bound is passed.
        /// </summary>
        const int MaximumReportedAlignments = 5;
        /// <summary>
        /// One writer shared by all workers; every WriteAlignment call happens under _writeLock so
        /// records from different threads never interleave mid-record.
        /// </summary>
        BamWriter _writer;
        /// <summary>
        /// Incremented under _readLock, by one per single-end read and by two per pair; it feeds
        /// the throughput figure logged at the end of AlignReads.
        /// </summary>
        int _readsProcessed;
        /// <summary>
        /// Serializes pulls from the FASTQ readers so each read (or mate pair) goes to exactly one
        /// worker.
        /// </summary>
        readonly object _readLock;
        /// <summary>
        /// Guards the BAM writer and the target-hit dictionary together, since both are updated in
        /// the same critical section.
        /// </summary>
        readonly object _writeLock;
        /// <summary>
        /// Caller-owned dictionary, assigned on each AlignReads call; counts mapped records per
        /// (gene, assay, amplicon) when _storeTargetHits is set.
        /// </summary>
        Dictionary<TranscriptTuple, uint> _targetHits;
        /// <summary>
        /// MAPQ given to a read whose top alignment score is unique; a tie for the top score gives
        /// 0 instead.
        /// </summary>
        const int DefaultAlignmentQuality = 40;
        /// <summary>
        /// Copied onto each worker's aligner when the worker starts, so it must be set before
        /// AlignReads.
        /// </summary>
        public bool ForbidAnchoringWithSoftClip { get; set; }

        /// <summary>
        /// These settings are read once per worker into SWGAlignerParameters, so changes after
        /// AlignReads starts do not reach running workers.
        /// </summary>
        public double MaxSubstitutionFraction = 0.04;
        public double MaxShortReadSubstitionFraction = 0.1;
        /// <summary>
        /// Used as the aligner's MaxIndelLength.
        /// </summary>
        public int Bandwidth = 10;
        private const int ShortReadLengthThreshold = 30;
        /// <summary>
        /// The two paired-end workers copy these soft-clip switches onto their aligners; the
        /// constructor overwrites both defaults.
        /// </summary>
        public bool SoftClipUnalignedStartBases = true;
        public bool SoftClipUnalignedEndBases = true;

        /// <summary>
        /// Only copies paths and settings; the FASTQ readers and the BAM writer are not opened
        /// until AlignReads.
        /// </summary>
        public AmpliconAligner(AmpliconAlignmentSet alignmentSet, FastProbeLookup lookup, AmpliconManifest sampleManifest, List<GenomeMetadata.SequenceMetadata> refSeqs, bool storeTargetHits, bool useReadStitching, bool softClipUnalignedStartBases, bool softClipUnalignedEndBases)
        {
            _mate1FastqPath = alignmentSet.Mate1FastqPath;
            _mate2FastqPath = null;
            _bamPath = alignmentSet.UncompressedBamPath;
            _lookup = lookup;
            _sampleManifest = sampleManifest;
            _sampleID = alignmentSet.SampleID;
            _samHeader = alignmentSet.SamHeader;
            _referenceSequences = refSeqs;
            _storeTargetHits = storeTargetHits;
            _useReadStitching = useReadStitching;
            SoftClipUnalignedEndBases = softClipUnalignedEndBases;
            SoftClipUnalignedStartBases = softClipUnalignedStartBases;

            if (!String.IsNullOrEmpty(alignmentSet.Mate2FastqPath))
            {
                _mate2FastqPath = alignmentSet.Mate2FastqPath;
                _isPairedEnd = true;
            }

            _readLock = new object();
            _writeLock = new object();
        }

        /// <summary>
        /// Reuses the worker's TagUtils buffer by clearing it first, so each record gets only its
        /// own tags. RG and BC are always written; SM and NM only for mapped records; XN only when
        /// a target name is present; AS only for proper pairs. It must run after CopyReadData,
        /// which sets BarcodeIndex, and after the paired MAPQ step, which sets
        /// PairedEndAlignmentQuality.
        /// </summary>
        void AddTags(ref BamAmpliconAlignment alignment, ref TagUtils tagUtils)
        {
            tagUtils.Clear();
            tagUtils.AddStringTag("RG", _sampleID);
            tagUtils.AddStringTag("BC", alignment.BarcodeIndex);
            if(alignment.Alignment.IsMapped())
            {
                tagUtils.AddIntTag("SM", alignment.SingleEndAlignmentQuality);
                tagUtils.AddIntTag("NM", alignment.EditDistance);
            }
            if (!String.IsNullOrEmpty(alignment.Target))
            {
                tagUtils.AddStringTag("XN", alignment.Target);
            }
            if(alignment.Alignment.IsProperPair())
            {
                tagUtils.AddIntTag("AS", alignment.PairedEndAlignmentQuality);
            }
            alignment.Alignment.TagData = tagUtils.ToBytes();
        }

        /// <summary>
        /// Find alignments for each read specified by each fastq file in the reads in parallel.
        /// </summary>
        /// <param name="numThreads">The number of worker threads to spawn.</param>
        /// <param name="targetHits"></param>
        public void AlignReads(int numThreads, Dictionary<TranscriptTuple, uint> targetHits, HandleThreadExceptionDelegate exceptionDelegate)
        {
            // The file name is used only for the final log line.
            string mate1Filename = Path.GetFileName(_mate1FastqPath);
            if (mate1Filename == null)
            {
                throw new NoNullAllowedException(String.Format("Unable to get the filename for the following mate 1 FASTQ path: [{0}]", _mate1FastqPath));
            }
            // Turns a mate 1 name such as sample_R1.fastq into sample_R*.fastq so the log line
            // names the pair.
            mate1Filename = mate1Filename.Replace("R1", "R*");
            _targetHits = targetHits;

            // Timing starts before the files are opened, so the reported time covers opening,
            // aligning and closing.
            Benchmark readAlignmentBenchmark = new Benchmark();
            try
            {
                _mate1Reader = new FastqReader(_mate1FastqPath);
                _mate1Reader.SkipReadNameParsing = true;
                // The using block disposes the writer only after every worker has been joined, so
                // no thread writes to a closed file.
                using (_writer = new BamWriter())
                {
                    _writer.Open(_bamPath, _samHeader, _referenceSequences);

                    if (_isPairedEnd)
                    {
                        _mate2Reader = new FastqReader(_mate2FastqPath);
                        _mate2Reader.SkipReadNameParsing = true;
                    }

                    // Each thread receives exceptionDelegate as its start argument; a worker that
                    // fails reports through it and stops, while the others keep going. With
                    // numThreads of 0 no reads are aligned and only the header is written.
                    Thread[] alignmentThreads = new Thread[numThreads];
                    for (int i = 0; i < numThreads; i++)
                    {
                        // Spawn multiple workers to parallelize the work.
                        if (_isPairedEnd)
                        {
                            if (_useReadStitching)
                                alignmentThreads[i] = new Thread(ReadStitchingPairedEndWorker);
                            else
                                alignmentThreads[i] = new Thread(PairedEndWorker);
                        }
                        else
                            alignmentThreads[i] = new Thread(SingleEndWorker);

                        alignmentThreads[i].Name = String.Format("Aligner thread {0}", i);
                        alignmentThreads[i].Start(exceptionDelegate);
                    }
                    
                    // Wait for all worker threads to finish before returning.
                    for (int i = 0; i < numThreads; i++)
                        alignmentThreads[i].Join();

                    // The readers are closed only after all joins, because any worker may still be
                    // pulling entries until then.
                    _mate1Reader.Close();
                    if (_isPairedEnd)
                    {
                        _mate2Reader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Setup failures, such as a file that cannot be opened, are passed to the delegate
                // instead of being rethrown, and the summary line below is still printed.
                exceptionDelegate(ex);
            }
            Console.WriteLine("Finished aligning {0} in {1}", mate1Filename, readAlignmentBenchmark.GetElapsedIterationTime(_readsProcessed, "reads"));
        }

        /// <summary>
        /// Find the best alignment for each read in the thread in a thread-safe manner and writes to the BAM file.
        /// </summary>
        /// <param name="data"></param>
        void SingleEndWorker(object data)
        {
            // The object passed to Thread.Start in AlignReads is the exception delegate, recovered
            // here by a cast.
            HandleThreadExceptionDelegate exceptionDelegate = (HandleThreadExceptionDelegate)data;
            try
            {
                // One BoltRead is reused for every read this worker pulls; the reader refills it
                // on each call.
                BoltRead mate1Read = new BoltRead();
                
                // Configure the Waterman algorithm to work for short reads.
                SWGAlignerParameters smithWatermanParameters = new SWGAlignerParameters { MaxIndelLength = Bandwidth, MaxSubstitutionFraction = MaxSubstitutionFraction, MaxShortReadSubstitutionFraction = MaxShortReadSubstitionFraction, ShortReadLengthThreshold = ShortReadLengthThreshold };
                // Each worker builds its own aligner, so no aligner state is shared between
                // threads.
                SmithWatermanGotoh smithWaterman = new SmithWatermanGotoh(smithWatermanParameters);
                smithWaterman.ForbidAnchoringWithSoftClip = ForbidAnchoringWithSoftClip;

                TagUtils tagUtils = new TagUtils();
                while (GetSingleEndRead(ref mate1Read))
                {
                    // Chop off the last base of the read for single end alignment
                    int chopLength = mate1Read.Bases.Length - 1;
                    // A 151-base read becomes 150 bases; the qualities are cut to the same length
                    // so bases and qualities stay paired. A zero-length read gives -1 here and
                    // Substring throws, which ends this worker through the catch below.
                    mate1Read.Bases = mate1Read.Bases.Substring(0, chopLength);
                    mate1Read.Qualities = mate1Read.Qualities.Substring(0, chopLength);

                    // Get the alignment on each strand for each read.
                    List<BamAmpliconAlignment> read1Alignments = AlignSequenceToManifest(mate1Read.Bases, true, smithWaterman);

                    BamAmpliconAlignment bestMate1Alignment;
                    // No qualifying alignments were found.
                    if (read1Alignments.Count == 0)
                    {
                        // Unmapped placeholder with RefID and Position at -1, the values used for
                        // a record with no reference placement.
                        bestMate1Alignment =  new BamAmpliconAlignment {Alignment = {RefID = -1, Position = -1}};
                        bestMate1Alignment.Alignment.SetIsUnmapped(true);
                    }
                    // single alignments were finally found
                    else
                    {
                        // GetHighestScoringAlignment has already replaced the score with 40 for a
                        // unique best or 0 for a tie, and that value becomes the MAPQ.
                        bestMate1Alignment = GetHighestScoringAlignment(read1Alignments);
                        bestMate1Alignment.Alignment.MapQuality = (uint)bestMate1Alignment.SingleEndAlignmentQuality;
                    }

                    // A single-end record has no mate, so the mate reference and position are -1.
                    bestMate1Alignment.Alignment.MateRefID = -1;
                    bestMate1Alignment.Alignment.MatePosition = -1;
                    // Runs after the placement is chosen because it reads the strand and mapped
                    // flags to orient the bases and set Position.
                    CopyReadData(mate1Read, ref bestMate1Alignment);
                    bestMate1Alignment.Alignment.SetIsFirstMate(true);

                    // Add tags indicating read group and barcode information
                    AddTags(ref bestMate1Alignment, ref tagUtils);

                    // Writing and counting share one lock, so the shared dictionary is never
                    // updated by two threads at once.
                    lock (_writeLock)
                    {
                        _writer.WriteAlignment(ref bestMate1Alignment.Alignment);
                        if (_storeTargetHits)
                            UpdateTargetHits(bestMate1Alignment);
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionDelegate(ex);
            }
        }


        /// <summary>
        /// Finishes a mate pair for the stitching worker. It sets the paired and mate flags, marks
        /// a proper pair, swaps mate info and derives MAPQ, then tags both records and writes them.
        /// Unlike PairedEndWorker, it takes mapped state from each record's flag, because the
        /// stitched path builds its records without candidate lists.
        /// </summary>
        void ProcessPairedEndReads(BoltRead mate1Read, BoltRead mate2Read, 
                                            BamAmpliconAlignment bestMate1Alignment, BamAmpliconAlignment bestMate2Alignment, ref TagUtils tagUtils)
        {
            bestMate1Alignment.Alignment.SetIsPaired(true);
            bestMate2Alignment.Alignment.SetIsPaired(true);
            // CopyReadData reverses the bases, qualities and CIGAR of a reverse-strand record, so
            // it must run exactly once per record.
            CopyReadData(mate1Read, ref bestMate1Alignment);
            CopyReadData(mate2Read, ref bestMate2Alignment);
            
            bestMate1Alignment.Alignment.SetIsFirstMate(true);
            bestMate2Alignment.Alignment.SetIsSecondMate(true);

            bool mate1Aligned = bestMate1Alignment.Alignment.IsMapped();
            bool mate2Aligned = bestMate2Alignment.Alignment.IsMapped();
            bool properPair = false;

            // Here a proper pair means both mates mapped to the same target name, not that they
            // fall within an insert-size range.
            if (mate1Aligned && mate2Aligned)
            {
                // Proper pairs means that the mated readsProcessed map to the same target
                if (bestMate1Alignment.Target == bestMate2Alignment.Target)
                {
                    properPair = true;
                    bestMate1Alignment.Alignment.SetIsProperPair(true);
                    bestMate2Alignment.Alignment.SetIsProperPair(true);
                }
            }

            // Need to poulate mate info for multi-end alignments
            ExchangeMateInfo(ref bestMate1Alignment, ref bestMate2Alignment);

            // Special MAP Q code for paired reads (which are default aligned if aligned to the same reference at all, within the tolerances of the SW aligner)
 	        if (mate1Aligned && mate2Aligned)
            {
                if (properPair)
                {
                    // Proper-pair MAPQ is the lower single-end quality plus 10: 40 and 40 give 50,
                    // while a tied mate at 0 with 40 gives 10. The same value is stored as the
                    // paired quality that AddTags writes as AS.
                    uint properPairMapQ = (uint)(Math.Min(bestMate1Alignment.SingleEndAlignmentQuality,bestMate2Alignment.SingleEndAlignmentQuality) + 10);
                    bestMate2Alignment.PairedEndAlignmentQuality = bestMate1Alignment.PairedEndAlignmentQuality 
                                                  = (int)properPairMapQ;
                    bestMate1Alignment.Alignment.MapQuality = properPairMapQ;
                    bestMate2Alignment.Alignment.MapQuality = properPairMapQ;
                }
                else
                {
                    // Mates on different targets keep their own single-end qualities as MAPQ.
                    bestMate1Alignment.Alignment.MapQuality = (uint)bestMate1Alignment.SingleEndAlignmentQuality;
                    bestMate2Alignment.Alignment.MapQuality = (uint)bestMate2Alignment.SingleEndAlignmentQuality;
                }
            }
            else if (mate1Aligned || mate2Aligned)
            {
                // When only one mate mapped, the unmapped mate is placed at the mapped mate's
                // reference and position, and the mapped mate's mate fields point to that same
                // spot. If neither mate mapped, MapQuality is not set here.
                if (!mate1Aligned)
                {
                    // Assign unmapped the location of the other mate
                    var refID = bestMate2Alignment.Alignment.RefID;
                    var position = bestMate2Alignment.Alignment.Position;
                    bestMate1Alignment.Alignment.RefID = refID;
                    bestMate1Alignment.Alignment.Position = position;
                    bestMate2Alignment.Alignment.MateRefID = refID;
                    bestMate2Alignment.Alignment.MatePosition = position;
                    bestMate2Alignment.Alignment.SetIsMateUnmapped(true);
                    bestMate2Alignment.Alignment.MapQuality = (uint) bestMate2Alignment.SingleEndAlignmentQuality;
                }
                else
                {
                    var refID = bestMate1Alignment.Alignment.RefID;
                    var position = bestMate1Alignment.Alignment.Position;
                    // Assign unmapped the location of the other mate
                    bestMate1Alignment.Alignment.MateRefID = refID;
                    bestMate1Alignment.Alignment.MatePosition = position;
                    bestMate2Alignment.Alignment.RefID = refID;
                    bestMate2Alignment.Alignment.Position = position;
                    bestMate1Alignment.Alignment.SetIsMateUnmapped(true);
                    bestMate1Alignment.Alignment.MapQuality = (uint) bestMate1Alignment.SingleEndAlignmentQuality;
                }
            }
            // Tags are added after MAPQ and proper-pair flags are final, because AddTags reads
            // both.
            AddTags(ref bestMate1Alignment, ref tagUtils);
            AddTags(ref bestMate2Alignment, ref tagUtils);

            // Write the best alignment to the output file.
            lock (_writeLock)
            {
                // Both mates are written inside one lock so they appear next to each other in the
                // BAM file.
                _writer.WriteAlignment(ref bestMate1Alignment.Alignment);
                _writer.WriteAlignment(ref bestMate2Alignment.Alignment);
                if (_storeTargetHits)
                    UpdateTargetHits(bestMate1Alignment);
                if (_storeTargetHits)
                    UpdateTargetHits(bestMate2Alignment);
            }
        }

        /// <summary>
        /// Looks for the single overlap where the end of mate 1 matches the reverse complement of
        /// mate 2, and on success sets stitchedRead.Bases to mate 1 followed by the non-overlapping
        /// part of mate 2, reverse-complemented. On failure Bases stays null, which is the caller's
        /// signal to align the mates separately.
        /// </summary>
        void StitchReads(BoltRead mate1Read, BoltRead mate2Read, ref BoltRead stitchedRead)
        {
            stitchedRead.Bases = null;

            var bestScoringRatio = -1F;
            var nextBestScoringRatio = -1F;
            var bestOverlapPosition = 0;

            var minLength = Math.Min(mate1Read.Bases.Length, mate2Read.Bases.Length);
            // When mate 1 is longer, the scan starts at the length difference; with equal lengths
            // it starts at 0.
            var startOverlapPosition = Math.Max(0, mate1Read.Bases.Length - mate2Read.Bases.Length);
            // The scan stops short of the last 10 positions; with two 100-base mates the final
            // position tried is 89, which compares 11 bases.
            for (var overlapPos = startOverlapPosition; overlapPos < mate1Read.Bases.Length - 10; overlapPos++)
            {
                var scorableBases = 0;
                var mismatches = 0;
                // Compares mate 1 from overlapPos forward with mate 2 from its last base backward,
                // which is the same as comparing with mate 2's reverse complement.
                for (var i = 0; overlapPos + i < minLength; i++)
                {
                    var mate1Base = mate1Read.Bases[overlapPos + i];
                    var mate2Base = mate2Read.Bases[mate2Read.Bases.Length - 1 - i];
                    // Only exact Watson-Crick pairs of A, C, G and T count as scorable; an N or
                    // any other character on either side counts as a mismatch.
                    if (mate1Base == 'A' && mate2Base == 'T' || mate1Base == 'C' && mate2Base =='G' ||
                        mate1Base == 'G' && mate2Base =='C' || mate1Base == 'T' && mate2Base =='A' )
                    {
                        scorableBases++;
                    }
                    else
                    {
                        mismatches++;
                    }

                    // Stops early once mismatches exceed both 2 and a tenth of the matches so far,
                    // since such a position cannot pass the test below.
                    if (mismatches > 2 && mismatches > scorableBases/10)
                    {
                        break;
                    }
                }

                // Integer division sets the limit: 30 matches allow 1 mismatch, 40 allow 2, and
                // fewer than 20 allow none. A position with nothing compared gives 0/0, a NaN
                // ratio that never beats the stored ratios.
                if (mismatches > scorableBases/20) 
                    continue;

                // Any position that passed has at most one mismatch per 20 matches, so its ratio
                // is at least 20/21, about 0.952.
                var scoringRatio = (float)scorableBases / (scorableBases + mismatches);
                if (scoringRatio > bestScoringRatio)
                {
                    nextBestScoringRatio = bestScoringRatio;
                    bestScoringRatio = scoringRatio;
                    bestOverlapPosition = overlapPos;
                }
                else if (scoringRatio > nextBestScoringRatio)
                {
                    nextBestScoringRatio = scoringRatio;
                }
            }

            // Because every passing ratio is at least about 0.952, two passing positions can never
            // differ by more than 0.1. So stitching succeeds only when exactly one overlap
            // position passes, and then nextBestScoringRatio is still -1.
            if (bestScoringRatio < 0.95 || bestScoringRatio - nextBestScoringRatio <= 0.1) return;

            // Together with the loop below this copies all of mate 1; mate1ReadBasesLength ends as
            // the overlap length.
            var sb = new StringBuilder(mate1Read.Bases.Substring(0, bestOverlapPosition));
            var mate1ReadBasesLength = 0;
            for (var i = bestOverlapPosition; i < mate1Read.Bases.Length; i++)
            {
                sb.Append(mate1Read.Bases[i]);
                mate1ReadBasesLength++;
            }
            // the read 2 sequence we want to append is the read1 sequence minus the overlapped region
            for (var i = mate2Read.Bases.Length - mate1ReadBasesLength - 1; i >= 0; i--)
            {
                 switch (mate2Read.Bases[i])
                 {
                     case 'A':
                     sb.Append('T');
                     break;
                     case 'C':
                     sb.Append('G');
                     break;
                     case 'G':
                     sb.Append('C');
                     break;
                     case 'T':
                     sb.Append('A');
                     break;
                     default:
                     // Any base other than A, C, G or T becomes N in the stitched sequence.
                     sb.Append('N');
                     break;
                 }
            }
            stitchedRead.Bases = sb.ToString();
        }

        /// <summary>
        /// Builds the CIGAR for one mate by walking the stitched alignment's CIGAR until the mate's
        /// length in read bases is used up. For mate 2 the walk starts from the stitched read's far
        /// end, so the returned CIGAR is in reversed order. It also sets the mate's
        /// ClippedReferenceBegin and Position. It returns the mate's starting offset into the full
        /// amplicon sequence, which the caller uses to count edit distance.
        /// </summary>
        int UnStitchCigarString(BamAmpliconAlignment alignment, BamAmpliconAlignment readAlignment, ref BoltRead mateRead, bool isRead1)
        {
            bool stitchedReadToStrandMatch = false;

            int currentPosition = 0;
            int currentProbePosition;

            if (!isRead1)
            {
                // Mate 2 covers the tail of the stitched read, so reversing lets the walk start
                // from that end; the CIGAR is restored below.
                alignment.Alignment.CigarData.Reverse();
            }

            // Determine whether the stitched strand matches the corresponding read direction.
            if (isRead1 && alignment.Alignment.IsReverseStrand()
                || !isRead1 && !alignment.Alignment.IsReverseStrand())
            {
                stitchedReadToStrandMatch = true;
            }
            foreach (CigarOp cigar in alignment.Alignment.CigarData)
            {
                // Only I, M and S consume read bases; a D adds nothing to the running read
                // position.
                currentProbePosition = currentPosition;
                switch (cigar.Type)
                {
                    case 'I':
                    case 'M':
                    case 'S':
                        currentProbePosition = currentPosition + (int)cigar.Length;
                        break;
                }

                // scenario where the CIGAR is clipped
                if (currentProbePosition < mateRead.Bases.Length)
                {
                    readAlignment.Alignment.CigarData.Add(new CigarOp(cigar.Type, cigar.Length));
                    currentPosition = currentProbePosition;
                }
                // scenario where CIGAR needs an additional piece
                else
                {
                    // If an insertion is the last part, it won't be preceded by a deletion. Set to soft clip.
                    char typeToAdd = (cigar.Type == 'I') ? 'S' : cigar.Type;
                    readAlignment.Alignment.CigarData.Add(new CigarOp(
                        typeToAdd,
                        ((uint) (mateRead.Bases.Length - currentPosition))));
                    break;
                }
            }
            // Restore original CIGAR
            if (!isRead1)
            {
                // The stitched CIGAR is shared by both calls and read again after them, so its
                // original order must be restored.
                alignment.Alignment.CigarData.Reverse();
            }

            // With no strand match the mate starts where the stitched alignment starts. Otherwise
            // it starts at the stitched alignment's end, and the loop below subtracts the mate's
            // own M and D lengths. Example: begin 1000, span 160, mate 99M gives 1000 + 160 - 99 =
            // 1061.
            readAlignment.ClippedReferenceBegin = (!stitchedReadToStrandMatch)
                ? alignment.ClippedReferenceBegin
                : (alignment.ClippedReferenceBegin +
                   ((int) alignment.Alignment.CigarData.GetReferenceSpan()));

            // Need to adjust pos for right transcript strand to stitched read
            if (stitchedReadToStrandMatch)
            {
                foreach (CigarOp cigar in readAlignment.Alignment.CigarData)
                {
                    switch (cigar.Type)
                        {
                            case 'D':
                                readAlignment.ClippedReferenceBegin -= (int)cigar.Length;
                                break;
                            case 'M':
                                readAlignment.ClippedReferenceBegin -= (int)cigar.Length;
                                break;
                        }
                }
            }
            // ClippedReferenceBegin is 1-based, so the zero-based position is one less.
            readAlignment.Position = readAlignment.ClippedReferenceBegin-1;

            // Mate 1 starts at the stitched alignment's prefix clip in the amplicon. Mate 2 starts
            // at the amplicon length minus the suffix clip minus mate 2's reference span, which is
            // where its span must begin to end at the stitched alignment's end.
            return (isRead1)
                ? alignment.NumClippedPrefixBases
                : (alignment.ProbeTarget.FullAmpliconSequence.Length - alignment.NumClippedSuffixBases - (int)readAlignment.Alignment.CigarData.GetReferenceSpan());
        }

        /// <summary>
        /// Worker for paired reads with stitching enabled. It stitches and aligns the merged read,
        /// falls back to aligning each mate separately if needed, and passes every pair to
        /// ProcessPairedEndReads.
        /// </summary>
        void ReadStitchingPairedEndWorker(Object data)
        {
            HandleThreadExceptionDelegate exceptionDelegate = (HandleThreadExceptionDelegate)data;
            try
            {
                BoltRead mate1Read = new BoltRead();
                BoltRead mate2Read = new BoltRead();
                BoltRead stitchedRead = new BoltRead();
                TagUtils tagUtils = new TagUtils();

                // Configure the Waterman algorithm to work for short reads.
                SWGAlignerParameters smithWatermanParameters = new SWGAlignerParameters { MaxIndelLength = Bandwidth, MaxSubstitutionFraction = MaxSubstitutionFraction, MaxShortReadSubstitutionFraction = MaxShortReadSubstitionFraction, ShortReadLengthThreshold = ShortReadLengthThreshold };
                SmithWatermanGotoh smithWaterman = new SmithWatermanGotoh(smithWatermanParameters);
                smithWaterman.ForbidAnchoringWithSoftClip = ForbidAnchoringWithSoftClip;
                smithWaterman.SoftClipUnalignedStartBases = SoftClipUnalignedStartBases;
                smithWaterman.SoftClipUnalignedEndBases = SoftClipUnalignedEndBases;


                while (GetPairedEndRead(ref mate1Read, ref mate2Read))
                {
                    // Chop off the last base of each read.
                    int mate1ChopLength = mate1Read.Bases.Length - 1;
                    int mate2ChopLength = mate2Read.Bases.Length - 1;
                    mate1Read.Bases = mate1Read.Bases.Substring(0, mate1ChopLength);
                    mate1Read.Qualities = mate1Read.Qualities.Substring(0, mate1ChopLength);
                    mate2Read.Bases = mate2Read.Bases.Substring(0, mate2ChopLength);
                    mate2Read.Qualities = mate2Read.Qualities.Substring(0, mate2ChopLength);

                    // Starts as a failure and is cleared only when stitching succeeds; it is set
                    // again if every stitched alignment is dropped below.
                    bool stitchedReadIsFailure = true;
                    StitchReads(mate1Read, mate2Read, ref stitchedRead);

                    string stitchedStrand = null;
                    var stitchedAlignments = new List<BamAmpliconAlignment>();
                    if (stitchedRead.Bases != null)
                    {
                        // Mate 2 in stitched-read orientation, used when mate 2's edit distance is
                        // counted against the amplicon.
                        stitchedStrand = SequenceUtilities.GetReverseComplement(mate2Read.Bases);
                        stitchedReadIsFailure = false;

                        // Get the alignment of the stitched read.
                        stitchedAlignments = AlignSequenceToManifest(stitchedRead.Bases, true, smithWaterman);

                        if (stitchedAlignments.Count > 0)
                        {
                            // Drops targets whose amplicon is shorter than the stitched read. If
                            // all are dropped, the mates are aligned separately instead.
                            stitchedAlignments.RemoveAll(x => x.ProbeTarget.FullAmpliconSequence.Length < stitchedRead.Bases.Length);
                            if (stitchedAlignments.Count == 0) stitchedReadIsFailure = true;
                        }
                    }

                    BamAmpliconAlignment bestRead1Alignment;
                    BamAmpliconAlignment bestRead2Alignment;
                    if (stitchedReadIsFailure)
                    {
                        // Get the alignment each read that failed readStitching.
                        var read1Alignments = AlignSequenceToManifest(mate1Read.Bases, true, smithWaterman);
                        var read2Alignments = AlignSequenceToManifest(mate2Read.Bases, false, smithWaterman);

                        GetHighestScoringAlignmentPair(read1Alignments, read2Alignments, out bestRead1Alignment, out bestRead2Alignment);
                    }
                    else if (stitchedAlignments.Count == 0)
                    {
                        bestRead1Alignment = new BamAmpliconAlignment { Alignment = { RefID = -1, Position = -1 } };
                        bestRead1Alignment.Alignment.SetIsUnmapped(true);
                        bestRead2Alignment = new BamAmpliconAlignment { Alignment = { RefID = -1, Position = -1 } };
                        bestRead2Alignment.Alignment.SetIsUnmapped(true);
                    }
                    else
                    {
                        var bestStitchedAlignment = GetHighestScoringAlignment(stitchedAlignments);

                        // Gives the chosen stitched alignment the merged sequence.
                        bestStitchedAlignment.Alignment.Bases = stitchedRead.Bases;

                        // Each mate gets a new record carrying the stitched alignment's identity,
                        // target and qualities, with an empty CIGAR that UnStitchCigarString
                        // fills.
                        bestRead1Alignment = new BamAmpliconAlignment
                                                  {
                                                      Alignment = new BamAlignment()
                                                                      {
                                                                          CigarData = new CigarAlignment(),
                                                                          RefID = bestStitchedAlignment.Alignment.RefID
                                                                      },
                                                      AmpliconID = bestStitchedAlignment.AmpliconID,
                                                      AssayID = bestStitchedAlignment.AssayID,
                                                      GeneName = bestStitchedAlignment.GeneName,
                                                      BarcodeIndex = bestStitchedAlignment.BarcodeIndex,
                                                      SingleEndAlignmentQuality =
                                                          bestStitchedAlignment.SingleEndAlignmentQuality,
                                                      PairedEndAlignmentQuality =
                                                          bestStitchedAlignment.PairedEndAlignmentQuality,
                                                      Target = bestStitchedAlignment.Target
                                                  };
                        int stitchedReadCurrentPos = UnStitchCigarString(bestStitchedAlignment, bestRead1Alignment, ref mate1Read, true);

                        // Align the CIGAR string of the read against its corresponding probe sequence
                        int refBasesIndex = 0;
                        foreach (CigarOp cigar in bestRead1Alignment.Alignment.CigarData)
                        {
                            switch (cigar.Type)
                            {
                                case 'D':
                                    // Each deleted or inserted base adds 1 to the edit distance; a
                                    // deletion advances only the amplicon index and an insertion
                                    // only the read index.
                                    bestRead1Alignment.EditDistance += (int)cigar.Length;
                                    stitchedReadCurrentPos += (int)cigar.Length;
                                    break;
                                case 'I':
                                    bestRead1Alignment.EditDistance += (int)cigar.Length;
                                    refBasesIndex += ((int)cigar.Length);
                                    break;
                                case 'M':
                                    for(var i = 0; i < cigar.Length; i++)
                                    {
                                        var readBase = mate1Read.Bases[refBasesIndex + i];
                                        if (readBase != bestStitchedAlignment.ProbeTarget.FullAmpliconSequence[stitchedReadCurrentPos + i])
                                            bestRead1Alignment.EditDistance++;
                                    }
                                    refBasesIndex += ((int)cigar.Length);
                                    stitchedReadCurrentPos += (int)cigar.Length;
                                    break;
                                // Soft-clipped bases are skipped in the read and add nothing to
                                // the edit distance.
                                case 'S':
                                    refBasesIndex += ((int)cigar.Length);
                                    break;
                            }
                        }


                        bestRead2Alignment = new BamAmpliconAlignment
                        {
                            Alignment = new BamAlignment()
                            {
                                CigarData = new CigarAlignment(),
                                RefID = bestStitchedAlignment.Alignment.RefID
                            },
                            AmpliconID = bestStitchedAlignment.AmpliconID,
                            AssayID = bestStitchedAlignment.AssayID,
                            GeneName = bestStitchedAlignment.GeneName,
                            BarcodeIndex = bestStitchedAlignment.BarcodeIndex,
                            SingleEndAlignmentQuality =
                                bestStitchedAlignment.SingleEndAlignmentQuality,
                            PairedEndAlignmentQuality =
                                bestStitchedAlignment.PairedEndAlignmentQuality,
                            Target = bestStitchedAlignment.Target
                        };
                        stitchedReadCurrentPos = UnStitchCigarString(bestStitchedAlignment, bestRead2Alignment, ref mate2Read, false);
                        // Align the CIGAR string of the read against its corresponding probe sequence
                        refBasesIndex = 0;
                        // Mate 2's CIGAR came back in reversed order; flipping it puts it in
                        // amplicon order to match stitchedStrand and the forward amplicon index,
                        // and it is flipped back after counting.
                        bestRead2Alignment.Alignment.CigarData.Reverse();
                        foreach (CigarOp cigar in bestRead2Alignment.Alignment.CigarData)
                        {
                            switch (cigar.Type)
                            {
                                case 'D':
                                    bestRead2Alignment.EditDistance += (int)cigar.Length;
                                    stitchedReadCurrentPos += (int)cigar.Length;
                                    break;
                                case 'I':
                                    bestRead2Alignment.EditDistance += (int)cigar.Length;
                                    refBasesIndex += ((int)cigar.Length);
                                    break;
                                case 'M':
                                    for(var i = 0; i < cigar.Length; i++)
                                    {
                                        var readBase = stitchedStrand[refBasesIndex + i];
                                        if (readBase != bestStitchedAlignment.ProbeTarget.FullAmpliconSequence[stitchedReadCurrentPos + i])
                                            bestRead2Alignment.EditDistance++;
                                    }
                                    refBasesIndex += ((int)cigar.Length);
                                    stitchedReadCurrentPos += (int)cigar.Length;
                                    break;
                                case 'S':
                                    refBasesIndex += ((int)cigar.Length);
                                    break;
                            }
                        }
                        bestRead2Alignment.Alignment.CigarData.Reverse();

                        // Reverse strand of unstitched read to probe.
                        if (bestStitchedAlignment.ProbeTarget.ReverseStrand)
                        {
                            bestRead1Alignment.Alignment.SetIsReverseStrand(true);
                        }
                        else
                        {
                            bestRead2Alignment.Alignment.SetIsReverseStrand(true);
                        }

                        // Restates the 1-based begin from Position; CopyReadData later derives the
                        // BAM position from it.
                        bestRead1Alignment.ClippedReferenceBegin = bestRead1Alignment.Position + 1;
                        bestRead2Alignment.ClippedReferenceBegin = bestRead2Alignment.Position + 1;
                    }
                    // All three branches meet here, so stitched, fallback and unmapped pairs are
                    // finished and written the same way.
                    ProcessPairedEndReads(mate1Read, mate2Read, bestRead1Alignment, bestRead2Alignment, ref tagUtils);
                }
            }
            catch (Exception ex)
            {
                exceptionDelegate(ex);
            }
        }



        /// <summary>
        /// Find the best alignment for each read pair in a thread-safe manner and writes to the BAM file.
        /// </summary>
        /// <param name="data"></param>
        void PairedEndWorker(object data)
        {
            // Worker for paired reads without stitching. It aligns each mate on its own, pairs the
            // results, and writes both records with the same flag, mate and MAPQ rules as
            // ProcessPairedEndReads.
            HandleThreadExceptionDelegate exceptionDelegate = (HandleThreadExceptionDelegate)data;
            try
            {
                BoltRead mate1Read = new BoltRead();
                BoltRead mate2Read = new BoltRead();

                // Configure the Waterman algorithm to work for short reads.
                SWGAlignerParameters smithWatermanParameters = new SWGAlignerParameters { MaxIndelLength = Bandwidth, MaxSubstitutionFraction = MaxSubstitutionFraction, MaxShortReadSubstitutionFraction = MaxShortReadSubstitionFraction, ShortReadLengthThreshold = ShortReadLengthThreshold };
                SmithWatermanGotoh smithWaterman = new SmithWatermanGotoh(smithWatermanParameters);
                smithWaterman.ForbidAnchoringWithSoftClip = ForbidAnchoringWithSoftClip;
                smithWaterman.SoftClipUnalignedStartBases = SoftClipUnalignedStartBases;
                smithWaterman.SoftClipUnalignedEndBases = SoftClipUnalignedEndBases;

                TagUtils tagUtils = new TagUtils();

                while (GetPairedEndRead(ref mate1Read, ref mate2Read))
                {
                    // Chop off the last base of the read
                    int chopLength = mate1Read.Bases.Length - 1;
                    int mate2ChopLength = mate2Read.Bases.Length - 1;
                    mate1Read.Bases = mate1Read.Bases.Substring(0, chopLength);
                    mate1Read.Qualities = mate1Read.Qualities.Substring(0, chopLength);
                    mate2Read.Bases = mate2Read.Bases.Substring(0, mate2ChopLength);
                    mate2Read.Qualities = mate2Read.Qualities.Substring(0, mate2ChopLength);

                    // Get the alignment on each strand for each read.
                    var read1Alignments = AlignSequenceToManifest(mate1Read.Bases, true, smithWaterman);
                    // Mate 2 is aligned with read1Flag false, which selects the probe's Read2Tag
                    // and the target's reverse sequence.
                    var read2Alignments = AlignSequenceToManifest(mate2Read.Bases, false, smithWaterman);

                    BamAmpliconAlignment bestMate1Alignment;
                    BamAmpliconAlignment bestMate2Alignment;
                    GetHighestScoringAlignmentPair(read1Alignments, read2Alignments, out bestMate1Alignment, out bestMate2Alignment);

                    bestMate1Alignment.Alignment.SetIsPaired(true);
                    bestMate2Alignment.Alignment.SetIsPaired(true);
                    CopyReadData(mate1Read, ref bestMate1Alignment);
                    CopyReadData(mate2Read, ref bestMate2Alignment);
                    
                    bestMate1Alignment.Alignment.SetIsFirstMate(true);
                    bestMate2Alignment.Alignment.SetIsSecondMate(true);

                    // An empty candidate list is exactly the case where
                    // GetHighestScoringAlignmentPair returns an unmapped placeholder, so these
                    // counts agree with the mapped flags.
                    bool mate1Aligned = read1Alignments.Count != 0;
                    bool mate2Aligned = read2Alignments.Count != 0;
                    bool properPair = false;

                    if (mate1Aligned && mate2Aligned)
                    {
                        // Proper pairs means that the mated readsProcessed map to the same target
                        if (bestMate1Alignment.Target == bestMate2Alignment.Target)
                        {
                            properPair = true;
                            bestMate1Alignment.Alignment.SetIsProperPair(true);
                            bestMate2Alignment.Alignment.SetIsProperPair(true);
                        }
                    }

                    // Need to poulate mate info for multi-end alignments
                    ExchangeMateInfo(ref bestMate1Alignment, ref bestMate2Alignment);

                    // Special MAP Q code for paired reads (which are default aligned if aligned to the same reference at all, within the tolerances of the SW aligner)
                    if (mate1Aligned && mate2Aligned)
                    {
                        if (properPair)
                        {
                            uint properPairMapQ = (uint)(Math.Min(bestMate1Alignment.SingleEndAlignmentQuality,bestMate2Alignment.SingleEndAlignmentQuality) + 10);
                            bestMate2Alignment.PairedEndAlignmentQuality = bestMate1Alignment.PairedEndAlignmentQuality
                                                          = (int)properPairMapQ;
                            bestMate1Alignment.Alignment.MapQuality = properPairMapQ;
                            bestMate2Alignment.Alignment.MapQuality = properPairMapQ;
                        }
                        else
                        {
                            bestMate1Alignment.Alignment.MapQuality = (uint)bestMate1Alignment.SingleEndAlignmentQuality;
                            bestMate2Alignment.Alignment.MapQuality = (uint)bestMate2Alignment.SingleEndAlignmentQuality;
                        }
                    }
                    else if (mate1Aligned || mate2Aligned)
                    {
                        if (!mate1Aligned)
                        {
                            // Assign unmapped the location of the other mate
                            var refID = bestMate2Alignment.Alignment.RefID;
                            var position = bestMate2Alignment.Alignment.Position;
                            bestMate1Alignment.Alignment.RefID = refID;
                            bestMate1Alignment.Alignment.Position = position;
                            bestMate2Alignment.Alignment.MateRefID = refID;
                            bestMate2Alignment.Alignment.MatePosition = position;
                            bestMate2Alignment.Alignment.SetIsMateUnmapped(true);
                            bestMate2Alignment.Alignment.MapQuality = (uint) bestMate2Alignment.SingleEndAlignmentQuality;
                        }
                        else
                        {
                            var refID = bestMate1Alignment.Alignment.RefID;
                            var position = bestMate1Alignment.Alignment.Position;
                            // Assign unmapped the location of the other mate
                            bestMate1Alignment.Alignment.MateRefID = refID;
                            bestMate1Alignment.Alignment.MatePosition = position;
                            bestMate2Alignment.Alignment.RefID = refID;
                            bestMate2Alignment.Alignment.Position = position;
                            bestMate1Alignment.Alignment.SetIsMateUnmapped(true);
                            bestMate1Alignment.Alignment.MapQuality = (uint) bestMate1Alignment.SingleEndAlignmentQuality;
                        }
                    }
                    AddTags(ref bestMate1Alignment, ref tagUtils);
                    AddTags(ref bestMate2Alignment, ref tagUtils);

                    // Write the best alignment to the output file.
                    lock(_writeLock)
                    {
                        _writer.WriteAlignment(ref bestMate1Alignment.Alignment);
                        _writer.WriteAlignment(ref bestMate2Alignment.Alignment);
                        if (_storeTargetHits)
                            UpdateTargetHits(bestMate1Alignment);
                        if (_storeTargetHits)
                            UpdateTargetHits(bestMate2Alignment);
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionDelegate(ex);
            }
        }
        

        /// <summary>
        /// Must be called with _writeLock held. Unmapped records are not counted; a mapped record
        /// adds one to its (gene, assay, amplicon) key, starting at 1 for a new key.
        /// </summary>
        void UpdateTargetHits(BamAmpliconAlignment alignment)
        {
            if (alignment.Alignment.IsMapped())
            {
                TranscriptTuple targetIdentifier = new TranscriptTuple(alignment.GeneName, alignment.AssayID, alignment.AmpliconID);
                uint hits;
                if (_targetHits.TryGetValue(targetIdentifier, out hits))
                {
                    _targetHits[targetIdentifier] = hits + 1;
                }
                else
                {
                    _targetHits[targetIdentifier] = 1;
                }
            }
        }

        /// <summary>
        /// Process the next paired end read in a thread-safe manner.
        /// </summary>
        bool GetPairedEndRead(ref BoltRead mate1Read, ref BoltRead mate2Read)
        {
            // Both mates are read in one critical section so a pair is never split between two
            // threads.
            bool result1, result2;
            lock(_readLock)
            {
                result1 = _mate1Reader.GetNextFastqEntry(ref mate1Read);
                result2 = _mate2Reader.GetNextFastqEntry(ref mate2Read);
                if (result1)
                {
                    if (result2)
                    {
                        _readsProcessed += 2;
                    }
                    else
                    {
                        // Mate 1 has an entry but mate 2 does not; the exception ends the calling
                        // worker through its catch. If mate 1 ends first, the result is simply
                        // false and any further mate 2 entries are left unread.
                        throw new ApplicationException("Unable to get the next FASTQ entry from the mate 2 file when an entry was found in the mate 1 file.");
                    }
                }
            }
            return result1;
        }

        /// <summary>
        /// Process the next single end read in a thread-safe manner.
        /// </summary>
        bool GetSingleEndRead(ref BoltRead mate1Read)
        {
            bool result;
            lock (_readLock)
            {
                // Returns false once the file is exhausted, which ends the worker's loop.
                result = _mate1Reader.GetNextFastqEntry(ref mate1Read);
                if (result)
                    _readsProcessed++;
            }
            return result;
        }

        /// <summary>
        /// Get the alignments for the given sequence for each amplicon.
        /// Note: This function should not modify any state that is not thread safe as it will be executed by multiple threads.
        /// </summary>
        /// <returns></returns>
        List<BamAmpliconAlignment> AlignSequenceToManifest(string sequence, bool read1Flag, SmithWatermanGotoh smithWaterman)
        {
            // No alignments without a manifest to compare against
            if (_sampleManifest == null)
            {
                return new List<BamAmpliconAlignment>();
            }
            var alignments = new List<BamAmpliconAlignment>();
            // Only a null from the lookup triggers the scan below; an empty list means no probes
            // and no alignments.
            var probes = _lookup.GetProbes(sequence, read1Flag);

            // fallback to brute force probes alignments if no probes were returned.
            if (probes == null)
            {
                probes = new List<ProbeSet>();
                foreach (ProbeSet probe in _sampleManifest.Probes)
                {
                    // The brute-force fallback compares the probe tag with the read's first bases
                    // position by position, with no gaps. A 22-base tag is accepted with up to 4
                    // mismatches and rejected at 5; reads shorter than the tag are skipped.
                    var tag = read1Flag ? probe.Read1Tag : probe.Read2Tag;
                    var numErrors = 0;
                    if (sequence.Length < tag.Length) continue;
                    for (var i = 0; i < tag.Length; i++)
                    {
                        if (sequence[i] != tag[i])
                        {
                            numErrors++;
                        }
                    }
                    if (numErrors <= 4)
                    {
                        probes.Add(probe);
                    }
                }
            }

            foreach (var probe in probes)
            {
                var targets = probe.Targets;
                // The lengths of this read's tag and of the opposite mate's tag are passed to the
                // aligner together.
                var tag = read1Flag ? probe.Read1Tag.Length : probe.Read2Tag.Length;
                var tagRev = read1Flag ? probe.Read2Tag.Length : probe.Read1Tag.Length;
                foreach (var target in targets)
                {
                    // A probe can list targets from other manifests; only this sample's manifest
                    // is aligned against.
                    if (target.Manifest != _sampleManifest) continue;
                    var alignSeq = read1Flag ? target.FullAmpliconSequence : target.FullReverseSequence;
                    // The alignment is on the reverse strand when read 1 meets a reverse-strand
                    // target or read 2 meets a forward-strand target.
                    var reverseStrand = (target.ReverseStrand && read1Flag) ||
                                        (!target.ReverseStrand && !read1Flag);

                    var res = smithWaterman.Align(alignSeq, sequence, tag, tagRev, reverseStrand);

                    // A null result means the aligner found no alignment within its limits for
                    // this target.
                    if (res == null) continue;
                    res.GeneName = target.GeneName;
                    res.AssayID = target.AssayID;
                    res.AmpliconID = target.AmpliconID;
                    res.Target = target.Name;
                    res.ProbeTarget = target;
                    res.Alignment.RefID = target.ReferenceIndex;

                    // The target's reference alignment adds deletions to the CIGAR. For read 2 it
                    // is deep-copied before reversing, so the shared target data is never changed
                    // across threads. ReferenceEnd grows by the extra span those deletions add.
                    if (target.ReferenceAlignment != null)
                    {
                        var refAlignment = target.ReferenceAlignment;
                        if (!read1Flag)
                        {
                            refAlignment = refAlignment.DeepCopy();
                            refAlignment.Reverse();
                        }
                        var oldCigarSpan = (int)res.Alignment.CigarData.GetReferenceSpan();
                        res.Alignment.CigarData = CigarAlignmentUtil.AddDeletionsToAlignment(res.Alignment.CigarData, refAlignment);
                        var extraRefSpan = (int) res.Alignment.CigarData.GetReferenceSpan() - oldCigarSpan;
                        res.ReferenceEnd += extraRefSpan;
                    }
                    
                    // Clipping runs before positions are computed because it changes the
                    // clipped-base counts used just below.
                    SoftClipAlignmentAwayFromBadRegions(target, reverseStrand, res);
                    
                    if (reverseStrand)
                    {
                        // Reverse-strand placement counts back from the target end: EndPosition
                        // 2000 and ReferenceEnd 150 give Position 1851, and the clipped begin then
                        // adds the suffix clip count.
                        res.Position = target.EndPosition + 1 - res.ReferenceEnd;
                        res.ClippedReferenceBegin = res.Position + res.NumClippedSuffixBases;
                    }
                    else
                    {
                        // Forward placement is the target start plus the alignment's start; the
                        // clipped begin adds the prefix clip count.
                        res.Position = target.StartPosition + res.ReferenceBegin;
                        res.ClippedReferenceBegin = res.Position + res.NumClippedPrefixBases;
                    }

                    alignments.Add(res);
                    // Keeps the MaximumReportedAlignments best-scoring entries by sorting from the
                    // highest score down and trimming once the list grows one past the cap.
                    if (alignments.Count > MaximumReportedAlignments)
                    {
                        alignments.Sort((x, y) => y.CompareTo(x));
                        alignments.RemoveRange(MaximumReportedAlignments, alignments.Count - MaximumReportedAlignments);
                    }
                }
            }
            return alignments;
        }

        /// <summary>
        /// Acts only when the target's SoftClipReadDirection matches the alignment strand ("+"
        /// forward, "-" reverse). It soft-clips the bases that fall before SoftClipUpstream or
        /// after SoftClipDownstream in genomic coordinates, then adds the clipped counts to the
        /// alignment's prefix and suffix totals.
        /// </summary>
        static void SoftClipAlignmentAwayFromBadRegions(ProbeSetTarget target, bool onReverseStrand, BamAmpliconAlignment alignment)
        {
            if (target.SoftClipReadDirection == "+" && onReverseStrand == false || target.SoftClipReadDirection == "-" &&
                onReverseStrand)
            {
                var alignmentStart = target.StartPosition + alignment.ReferenceBegin;
                var alignmentEnd = target.StartPosition + alignment.ReferenceEnd;
                if (onReverseStrand)
                {
                    // On the reverse strand the alignment's begin maps to the genomic end, so both
                    // ends are measured back from EndPosition.
                    alignmentStart = target.EndPosition - alignment.ReferenceEnd;
                    alignmentEnd = target.EndPosition - alignment.ReferenceBegin;
                }

                var basesToSoftClipPrefix = 0;
                var basesToSoftClipSuffix = 0;

                if (target.SoftClipUpstream > 0)
                {
                    // Example: an alignment starting at 1000 with SoftClipUpstream 1005 clips 5
                    // prefix bases; one starting at or after 1005 clips none. A limit of 0 or less
                    // turns that side off.
                    basesToSoftClipPrefix = Math.Max(0, target.SoftClipUpstream - alignmentStart);
                }
                if (target.SoftClipDownstream > 0)
                {
                    basesToSoftClipSuffix = Math.Max(0, alignmentEnd - target.SoftClipDownstream);
                }

                if (onReverseStrand)
                {
                    // The counts are swapped because on this strand the CIGAR's first operation
                    // lies at the genomic end.
                    var temp = basesToSoftClipPrefix;
                    basesToSoftClipPrefix = basesToSoftClipSuffix;
                    basesToSoftClipSuffix = temp;
                }

                var linkedCigar = new DoubleLinkedList<CigarOp>();
                foreach (var cigarOp in alignment.Alignment.CigarData)
                {
                    linkedCigar.AddLast(cigarOp);
                }
                uint _; //dummy output var
                // The CIGAR is clipped once from the front, reversed to clip from the back, and
                // reversed again to restore its order; the clipped operations are then copied back
                // into CigarData.
                var basesRemovedPrefix = SmithWatermanGotoh.ClipCigar(ref linkedCigar, basesToSoftClipPrefix, false, out _);
                linkedCigar.Reverse();
                var basesRemovedSuffix = SmithWatermanGotoh.ClipCigar(ref linkedCigar, basesToSoftClipSuffix, false, out _);
                linkedCigar.Reverse();

                alignment.Alignment.CigarData.Clear();
                foreach (var cigarOp in linkedCigar)
                {
                    alignment.Alignment.CigarData.Add(cigarOp);
                }

                alignment.NumClippedPrefixBases = alignment.NumClippedPrefixBases + basesRemovedPrefix;
                alignment.NumClippedSuffixBases = alignment.NumClippedSuffixBases + basesRemovedSuffix;
            }
        }


        /// <summary>
        /// Turns FASTQ quality characters into raw scores by subtracting the Phred+33 offset, so
        /// 'I' (73) becomes 40. The target array is reused when its length already matches and
        /// replaced otherwise.
        /// </summary>
        static void RemoveBaseQualityOffset(string fastqBQs, ref byte[] bamBQs)
        {
            int numBQs = fastqBQs.Length;

            if (bamBQs == null || bamBQs.Length != numBQs)
            {
                bamBQs = new byte[numBQs];
            }

            for (int i = 0; i < numBQs; ++i)
            {
                bamBQs[i] = (byte)(fastqBQs[i] - 33);
            }
        }

        /// <summary>
        /// Fills a record from its FASTQ read. Reverse-strand records get reverse-complemented
        /// bases, reversed qualities and a reversed CIGAR, so a second call on the same record
        /// would undo the CIGAR flip. The position of a mapped record comes from its 1-based
        /// clipped begin.
        /// </summary>
        static void CopyReadData(BoltRead read, ref BamAmpliconAlignment alignment)
        {
            bool reverseRead = alignment.Alignment.IsReverseStrand();
            alignment.Alignment.Name = read.UnparsedName;
            alignment.Alignment.Bases = reverseRead ? SequenceUtilities.GetReverseComplement(read.Bases) : read.Bases;
            RemoveBaseQualityOffset(read.Qualities, ref alignment.Alignment.Qualities);
            if (reverseRead)
            {
                Array.Reverse(alignment.Alignment.Qualities);
                alignment.Alignment.CigarData.Reverse();
            }
            alignment.BarcodeIndex = read.Index;
            if (read.IsFiltered)
            {
                // Reads marked as filtered are flagged as failing QC but are still aligned and
                // written.
                alignment.Alignment.SetIsFailedQC(true);
            }
            if (alignment.Alignment.IsMapped())
            {
                alignment.Alignment.Position = alignment.ClippedReferenceBegin-1;
            }
        }

        /// <summary>
        /// Copies each mate's reference and position into the other, sets mate-unmapped and
        /// mate-reverse flags, and signs the fragment length. The fragment length is only set when
        /// both mates mapped to the same reference.
        /// </summary>
        static void ExchangeMateInfo(ref BamAmpliconAlignment mate1Alignment, ref BamAmpliconAlignment mate2Alignment)
        {
            mate1Alignment.Alignment.MatePosition = mate2Alignment.Alignment.Position;
            mate1Alignment.Alignment.MateRefID = mate2Alignment.Alignment.RefID;
            mate2Alignment.Alignment.MatePosition = mate1Alignment.Alignment.Position;
            mate2Alignment.Alignment.MateRefID = mate1Alignment.Alignment.RefID;

            var mate1Aligned = mate1Alignment.Alignment.IsMapped();
            var mate2Aligned = mate2Alignment.Alignment.IsMapped();

            if (!mate1Aligned)
            {
                mate2Alignment.Alignment.SetIsMateUnmapped(true);
            }
            if (!mate2Aligned)
            {
                mate1Alignment.Alignment.SetIsMateUnmapped(true);
            }
            if (mate1Alignment.Alignment.IsReverseStrand())
            {
                mate2Alignment.Alignment.SetIsMateReverseStrand(true);
            }
            if (mate2Alignment.Alignment.IsReverseStrand())
            {
                mate1Alignment.Alignment.SetIsMateReverseStrand(true);
            }
            if (mate1Aligned && mate2Aligned && mate1Alignment.Alignment.RefID == mate2Alignment.Alignment.RefID)
            {
                var mate1Start = mate1Alignment.Alignment.Position;
                var mate1End = mate1Start + (int)mate1Alignment.Alignment.CigarData.GetReferenceSpan() - 1;
                var mate2Start = mate2Alignment.Alignment.Position;
                var mate2End = mate2Start + (int)mate2Alignment.Alignment.CigarData.GetReferenceSpan() - 1;
                // Mate 1 at 100 to 149 and mate 2 at 200 to 249 give 249 - 100 + 1 = 150 for mate
                // 1 and -150 for mate 2. With the order swapped, mate 1 gets 100 - 249 - 1 = -150.
                mate1Alignment.Alignment.FragmentLength = mate1Start < mate2Start ? mate2End - mate1Start + 1 : mate2Start - mate1End - 1;
                mate2Alignment.Alignment.FragmentLength = -mate1Alignment.Alignment.FragmentLength;
            }
        }

        /// <summary>
        /// Picks a best alignment for each mate, using an unmapped placeholder for an empty list.
        /// It then shifts each pick, among alignments scoring at least as well, to one whose target
        /// matches the other mate's pick. Finally it replaces each mapped pick's score with 40, or
        /// with 0 when the first pass saw a tie for that mate's top score.
        /// </summary>
        void GetHighestScoringAlignmentPair(List<BamAmpliconAlignment> mate1Alignments, List<BamAmpliconAlignment> mate2Alignments, out BamAmpliconAlignment bestMate1, out BamAmpliconAlignment bestMate2)
        {
            bestMate1 = null;
            bestMate2 = null;
            var ties1 = 0;
            var ties2 = 0;

            if (mate1Alignments.Count == 0)
            {
                bestMate1 = new BamAmpliconAlignment {Alignment = {RefID = -1, Position = -1}};
                bestMate1.Alignment.SetIsPaired(true);
                bestMate1.Alignment.SetIsUnmapped(true);
            }
            else
            {
                foreach (BamAmpliconAlignment mate1Alignment in mate1Alignments)
                {
                    // A tie is counted against the current best before any replacement; a later
                    // strictly higher score resets the count to 0.
                    if (bestMate1 != null && mate1Alignment.SingleEndAlignmentQuality == bestMate1.SingleEndAlignmentQuality)
                        ties1++;
                    if (bestMate1 == null || mate1Alignment.SingleEndAlignmentQuality > bestMate1.SingleEndAlignmentQuality)
                    {
                        ties1 = 0;
                        bestMate1 = mate1Alignment;
                    }
                }
            }

            if (mate2Alignments.Count == 0)
            {
                bestMate2 = new BamAmpliconAlignment {Alignment = {RefID = -1, Position = -1}};
                bestMate2.Alignment.SetIsPaired(true);
                bestMate2.Alignment.SetIsUnmapped(true);
            }
            else
            {
                foreach (BamAmpliconAlignment mate2Alignment in mate2Alignments)
                {
                    if (bestMate2 != null && mate2Alignment.SingleEndAlignmentQuality == bestMate2.SingleEndAlignmentQuality)
                        ties2++;
                    if (bestMate2 == null || mate2Alignment.SingleEndAlignmentQuality > bestMate2.SingleEndAlignmentQuality)
                    {
                        ties2 = 0;
                        bestMate2 = mate2Alignment;
                    }
                }
            }

            if (bestMate1 == null)
                bestMate1 = mate1Alignments[0];
            if (bestMate2 == null)
                bestMate2 = mate2Alignments[0];

            // Among alignments scoring at least the current best, the last one on the same target
            // as mate 2's best is kept. Mate 2's pass below then uses this possibly updated mate
            // 1.
            foreach (var alignment1 in mate1Alignments)
            {
                if (alignment1.SingleEndAlignmentQuality >= bestMate1.SingleEndAlignmentQuality &&
                    alignment1.Target == bestMate2.Target)
                {
                    bestMate1 = alignment1;
                }
            }
            foreach (var alignment2 in mate2Alignments)
            {
                if (alignment2.SingleEndAlignmentQuality >= bestMate2.SingleEndAlignmentQuality &&
                    alignment2.Target == bestMate1.Target)
                {
                    bestMate2 = alignment2;
                }
            }

            if (bestMate1.Alignment.IsMapped())
            {
                // Only the tie count from the first pass decides quality, and ties1 counts equal
                // scores after the first best. So any tie for the top score drops it to 0.
                bestMate1.SingleEndAlignmentQuality = ties1 > 0 ? 0 : DefaultAlignmentQuality;
            }
            if (bestMate2.Alignment.IsMapped())
            {
                bestMate2.SingleEndAlignmentQuality = ties2 > 0 ? 0 : DefaultAlignmentQuality;
            }
        }

        /// <summary>
        /// Keeps the first alignment with the highest score and counts how many share it. With
        /// scores 30, 35, 35 the second is returned with quality 0; with 30, 35, 20 it gets 40. An
        /// empty list gives an unmapped placeholder.
        /// </summary>
        BamAmpliconAlignment GetHighestScoringAlignment(List<BamAmpliconAlignment> alignments)
        {
            if (alignments.Count == 0)
            {
                var undeterminedAlignment = new BamAmpliconAlignment {Alignment = {RefID = -1, Position = -1}};
                undeterminedAlignment.Alignment.SetIsUnmapped(true);
                return undeterminedAlignment;
            }
            else
            {
                int ties = 1;

                BamAmpliconAlignment res = alignments[0];
                for (int i = 1; i < alignments.Count; i++)
                {
                    int alignmentQuality = alignments[i].SingleEndAlignmentQuality;

                    if (alignmentQuality > res.SingleEndAlignmentQuality)
                    {
                        res = alignments[i];
                        ties = 1;
                    }
                    else if (alignmentQuality == res.SingleEndAlignmentQuality)
                        ties++;
                }
                // The stored score is replaced by a MAPQ value, so after this call it no longer
                // holds the aligner's score.
                res.SingleEndAlignmentQuality = ties > 1 ? 0 : DefaultAlignmentQuality;
                return res;
            }
        }
    }
}
