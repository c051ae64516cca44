/*
 * Reads a protobuf-serialized AlignAmpliconsArguments from the input path, builds a probe lookup
 * and an amplicon aligner around its single manifest, and aligns the reads on the requested number
 * of threads. Aligner settings are copied from the arguments after construction, and the bandwidth
 * can only be raised, never lowered, by the CFTR and indel-size steps. Per-target hit counts are
 * written to the output path only when StoreTargetHits is set and no worker reported an error. The
 * command line is positional: input path, output path, thread count.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ProtoBuf;

using Ralnedex.SecondaryAnalysis;

namespace AlignAmplicons
{
    class Program
    {
        static void Main(string[] arguments)
        {
            var cmdArgs = CommandLineArguments.ParseCommandLine(arguments);

            AlignAmpliconsArguments args;
            using (var fs = new FileStream(cmdArgs.InputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                args = Serializer.Deserialize<AlignAmpliconsArguments>(fs);
            }

            Isis.Shared.AmpliconManifest manifest = args.Manifest;
            foreach (var probe_target_gene in manifest.Targets)
            {
                // Each target gets a back-reference to its owning manifest; the deserialized
                // targets are linked to it here, before the lookup and aligner use them.
                probe_target_gene.Manifest = manifest;
            }

            var manifests = new[] { manifest };
            var probe_lookup = new FastProbeLookup(manifests);
            var aligner = new AmpliconAligner(args.AlignmentSet, probe_lookup, manifest, args.Sequences, args.StoreTargetHits, args.StitchReads, args.SoftClipUnalignedStartBases, args.SoftClipUnalignedEndBases);

            aligner.MaxSubstitutionFraction = args.AmpliconAlignerMaxDistance;
            aligner.MaxShortReadSubstitionFraction = args.AmpliconAlignerMaxShortReadDistance;

            if (args.IsCFTRScreen)
            {
                // CFTR screens get a bandwidth of at least 25; a larger existing value is kept.
                aligner.Bandwidth = Math.Max(aligner.Bandwidth, 25);
            }

            aligner.ForbidAnchoringWithSoftClip = args.ForbidAnchoringWithSoftClip;
            aligner.SoftClipUnalignedStartBases = args.SoftClipUnalignedStartBases;
            aligner.SoftClipUnalignedEndBases = args.SoftClipUnalignedEndBases;

            // TruSeq amplicon bandwidth bumped to accomodate correctly aligning long reads w/ expected CorrectedInsAminoAcid indels
            // Previously, the reads having multiple indels of this sized were coming back as no call
            aligner.Bandwidth = Math.Max(aligner.Bandwidth, args.TruSeqAmpliconAlignerMaxIndelSize);

            var target_hit_counts = new Dictionary<TranscriptTuple, uint>();
            // Thread failures go to HandleThreadException, which prints them and marks the run
            // as failed, so no counts are saved and the process exits with an error code.
            aligner.AlignReads(cmdArgs.ThreadCount, target_hit_counts, HandleThreadException);

            // A failure reported from any worker sets exit code 1 and skips writing output.
            if (threadFailed)
            {
                Environment.ExitCode = 1;
                return;
            }

            // Without StoreTargetHits the output path is never opened.
            if (args.StoreTargetHits)
            {
                using (var fs = new FileStream(cmdArgs.OutputPath, FileMode.Create))
                {
                    Serializer.Serialize(fs, target_hit_counts);
                }
            }
        }

        /// <summary>
        /// Volatile because the handler may set it from an alignment thread while Main reads it
        /// afterwards.
        /// </summary>
        private static volatile bool threadFailed;

        private static void HandleThreadException(Exception e)
        {
            threadFailed = true;
            Console.WriteLine(String.Format("ERROR: An error occurred while aligning the amplicon reads:\n{0}", e.ToString()));
        }
    }

    public class CommandLineArguments
    {

        public static CommandLineArguments ParseCommandLine(string[] arguments)
        {
            var cmd_args = new CommandLineArguments();

            // Arguments are positional and unchecked: fewer than three throws
            // IndexOutOfRangeException, and a non-integer thread count makes Int32.Parse throw
            // FormatException.
            cmd_args.InputPath = arguments[0];
            cmd_args.OutputPath = arguments[1];
            cmd_args.ThreadCount = Int32.Parse(arguments[2]);

            return cmd_args;
        }

        public string InputPath;
        public string OutputPath;

        /// <summary>
        /// ParseCommandLine always overwrites this default with the third argument.
        /// </summary>
        public int ThreadCount = 1;
    }
}
