using EldeNo;
using EldeNo.ServiceClient;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Variant = EldeNo.Model.Variant;

namespace EldeNo
{
    /// <summary>
    /// Holds info about a chunk of variants being processed
    /// </summary>
    public class VcfChunk
    {
        /// <summary>
        /// Indicates a chunk has been submitted to the server already.
        /// </summary>
        public bool IsSubmitted = false;

        /// <summary>
        /// Set once the chunk's results have come back, separate from IsSubmitted, so a chunk can
        /// be sent but not yet annotated.
        /// </summary>
        public bool IsAnnotated = false;

        /// <summary>
        /// The un-filtered, unprocessed VCF record lines for a chunk of variants.
        /// </summary>
        public List<string[]> Lines = new List<string[]>();

        /// <summary>
        /// These variants were successfully parsed from <see cref="Lines" />.  They may be fewer than the lines, in case there is an error parsing a line
        /// in the provided vcf file.
        /// </summary>
        public List<Variant> Variants = new List<Variant>();

        /// <summary>
        /// These are the variants after running a <see cref="VariantFilter" /> on <see cref="Variants" />.
        /// </summary>
        public List<Variant> VariantsFiltered = new List<Variant>();

        /// <summary>
        /// These are the result of applying a <see cref="VariantFilter" /> to <see cref="Lines" />
        /// </summary>
        public List<string[]> LinesFiltered = new List<string[]>();

        /// <summary>
        /// Left null until the server's response for this chunk has been received.
        /// </summary>
        public List<AnnotationResult> Result;
        /// <summary>
        /// One flag per variant, marking those that were passed over rather than sent for
        /// annotation.
        /// </summary>
        public List<bool> SkippedAnnotation = new List<bool>();

        /// <summary>
        /// This is the ID of the result, once it's been received.
        /// </summary>
        public int ID = -1;
        /// <summary>
        /// Number of times this chunk's request has been resent.
        /// </summary>
        public int RetryCount;
        public Stopwatch RequestTimer = new Stopwatch();
        public Stopwatch TotalTimer = new Stopwatch();

        /// <summary>
        /// Pre-sizes the buffers to the chunk size so filling a chunk does not regrow the lists.
        /// </summary>
        public VcfChunk(int maxVariants)
        {
            Variants = new List<Variant>(maxVariants);
            Lines = new List<string[]>(maxVariants);
        }
    }

    /// <summary>
    /// Annotates the input in a single pass: the caller's thread reads and submits chunks while a
    /// second thread writes the results.
    /// </summary>
    public class ChunkedAnnotator : AnnotatorBase
    {
        public ChunkedAnnotator(AnnotationParameters parameters)
            : base(parameters)
        {
        }

        /// <summary>
        /// Annotates the variants.
        /// Read through the provided VCF, chunking up the variants and sending requests for annotation
        /// for the chunks.
        /// Insert the results into the output VCF.
        /// </summary>
        /// <returns>0 if successful otherwise an error code.</returns>
        public int Annotate()
        {
            var timer = new Stopwatch();
            timer.Start();


            try
            {
                // Structural runs request only canonical transcripts and a reduced set of sources,
                // with regulatory features left out.
                if (Parameters.Structural)
                {
                    RequestSettings.CanonicalOnly = true;
                    RequestSettings.IncludeRegulatory = false;
                    RequestSettings.AnnotationSources = new List<string> { "Gene", "FeatureType", "Consequence", "CDSpos" };
                }



                Initialize();

                // For a positive timeout this doubles it, e.g. 60 becomes 120; a zero timeout
                // stays zero.
                Parameters.ChunkRequestTimeout = Math.Max(Parameters.ChunkRequestTimeout, 2*Parameters.ChunkRequestTimeout);

                Chunks = new List<VcfChunk>();


                // Output runs on its own thread so results can be written while later chunks are
                // still being read and submitted.
                var outputThread = new Thread(o =>
                {
                    OutputThread(Parameters.OutputVcfPath);
                })
                {
                    Name = String.Format("TorroNex Output thread")
                }; // to help with detection/debugging


                outputThread.Start();
                Dictionary<string, int> ChromosomeNumbers = null;

                // Runs on the calling thread and returns once the whole input has been read and
                // queued.
                InputThread(Parameters.InputVcfPath, ref ChromosomeNumbers);
                
                // Waits for every queued chunk to be written before the exit code is checked.
                outputThread.Join();

                timer.Stop();
                Console.WriteLine();
                Log("Total Elapsed Time: {0}", timer.Elapsed);

                // On failure the partial VCF and its binary results and index are deleted, so no
                // half-finished output is left behind.
                if (ExitCode != ExitCodes.Success)
                {
                    Log("No annotation provided!  See standard error output for error details"); 
                    SafeDelete(Parameters.OutputVcfPath);
                    SafeDelete(Parameters.OutputVcfPath + ".ant");
                    SafeDelete(Parameters.OutputVcfPath + ".ant.idx");
                    return ExitCode;
                }
            }
            catch (Exception e)
            {
                Error("Error during annotation: {0}", e.ToString());
                ExitCode = ExitCodes.Failure;
                return ExitCode;
            }
            finally
            {
                DisposeClients();
            }

            return ExitCodes.Success;
        }
    }
}
