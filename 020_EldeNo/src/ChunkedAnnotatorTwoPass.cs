/*
 * Runs annotation in two passes and merges the results into one VCF plus one binary .ant file with
 * its .ant.idx index. The first pass reads the input VCF through the base class's input and output
 * threads, writing a known-annotated VCF and a VCF of novel variants still unannotated. The second
 * pass feeds that novel VCF back through the same threads to produce a novel-annotated VCF and a
 * novel-intergenic VCF. The known and novel annotated VCFs are then merged by VcfMerger, and their
 * .ant files are merged in the same order by a two-way merge of length-prefixed serialized chunks,
 * both using the ChromosomeNumbers map handed to the first pass.
 */
using EldeNo;
using EldeNo.ServiceClient;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EldeNo
{
    public class ChunkedAnnotatorTwoPass : AnnotatorBase
    {
        /// <summary>
        /// Passed by ref to the first-pass InputThread and later used as the chromosome order for
        /// both merges; in MergeAntFiles a chromosome missing from it gets index -1.
        /// </summary>
        Dictionary<string, int> ChromosomeNumbers = new Dictionary<string, int>();

        public ChunkedAnnotatorTwoPass(AnnotationParameters parameters)
            : base(parameters)
        {

        }

        /// <summary>
        /// Annotate the variants in two passes - first, look for variants in the database
        /// and write the results of that annotation pass first.  Next, run VEP on the remaining
        /// variants, and then combine the results together.
        /// </summary>
        public int Annotate()
        {
            // StageTimer is restarted for each stage (first pass, second pass, VCF merge, .ant
            // merge), while TotalTimer spans the whole run.
            var StageTimer = new Stopwatch();
            StageTimer.Start();
            var TotalTimer = new Stopwatch();
            TotalTimer.Start();



            string OutputDirectory = Path.GetDirectoryName(Parameters.OutputVcfPath);

            string OutputBasename = Path.GetFileNameWithoutExtension(Parameters.OutputVcfPath);


            // The temporary files sit beside the output, named after the output minus its last
            // extension; for an output of out/s.vcf.gz the known file is
            // out/s.vcf.known.annotated.vcf. If the output path has no directory, GetDirectoryName
            // gives an empty string and the files land in the current directory.
            string KnownAnnotatedPath = Path.Combine(OutputDirectory, String.Format("{0}.known.annotated.vcf", OutputBasename));
            string NovelAnnotatedPath = Path.Combine(OutputDirectory, String.Format("{0}.novel.annotated.vcf", OutputBasename));
            string NovelUnannotatedPath = Path.Combine(OutputDirectory, String.Format("{0}.novel.unannotated.vcf", OutputBasename));
            string NovelIntergenicPath = Path.Combine(OutputDirectory, String.Format("{0}.novel.intergenic.vcf", OutputBasename));

            // Declared outside the try so the finally block can join whichever output thread was
            // started last before deleting the files it writes.
            Thread outputThread = null;
            // While false, the failure paths delete the final outputs and the finally block
            // deletes every temporary file.
            bool reportOutput = false;
            
            try
            {
                // Structural runs ask only for canonical transcripts, no regulatory features and
                // the four listed sources; this is set before any chunk is sent in either pass.
                if (Parameters.Structural)
                {
                    RequestSettings.CanonicalOnly = true;
                    RequestSettings.IncludeRegulatory = false;
                    RequestSettings.AnnotationSources = new List<string> { "Gene", "FeatureType", "Consequence", "CDSpos" };
                }

                Initialize();

                Chunks = new List<VcfChunk>();

                // The output thread writes the first pass's two VCFs while InputThread runs on
                // this thread; Join waits for it before ExitCode is checked.
                outputThread = new Thread(o =>
                {
                    OutputThread(KnownAnnotatedPath, NovelUnannotatedPath);
                });
                outputThread.Name = "TorroNex Output thread";

                outputThread.Start();

                // Passing the field by ref lets the first pass supply the chromosome order that
                // both merges use later.
                InputThread(Parameters.InputVcfPath, ref ChromosomeNumbers);

                outputThread.Join();

                // Returning here still runs the finally block, so temporary files are deleted; the
                // final output paths are not removed on this path.
                if (ExitCode != ExitCodes.Success)
                {
                    Log("No annotations applied.  See standard error output for details of any errors.");
                    return ExitCode;
                }

                Console.WriteLine();

                Log(">>> First pass elapsed time: {0}", StageTimer.Elapsed);

                // Statistics need at least two timings; with none, Average, Max and Min would
                // throw on an empty sequence.
                if (ChunkAnnotationTimes.Count > 1)
                {
                    Log(
                    ">>> Time to receive response for chunks ({0} variants): Mean {1:0.00} sec, Max {2:0.00} sec, Min {3:0.00} sec, StdDev {4:0.00} sec",
                    Parameters.ChunkSize, ChunkAnnotationTimes.Average(), ChunkAnnotationTimes.Max(), ChunkAnnotationTimes.Min(),
                    StdDev(ChunkAnnotationTimes));
                }

                StageTimer.Restart();
                Log(">>> First annotation pass complete.  Start second pass for VEP annotation.");

                // prepare for second pass...

                ChunkAnnotationTimes.Clear();

                // reset the file pointer, so that we can make a second pass through it.
                HeadersRead = false;
                Parameters.SecondPass = true;

                // For a positive timeout this doubles it, e.g. 60 becomes 120; zero stays zero and
                // a negative value is kept.
                Parameters.ChunkRequestTimeout = Math.Max(Parameters.ChunkRequestTimeout, 2 * Parameters.ChunkRequestTimeout);
                Chunks.Clear();
                AtEOF = false;

                // The second output thread writes the novel annotated and novel intergenic VCFs;
                // its input is the novel unannotated VCF from the first pass, so the first output
                // thread must already be joined.
                outputThread = new Thread(o =>
                {
                    OutputThread(NovelAnnotatedPath, NovelIntergenicPath);
                });
                outputThread.Name = "TorroNex Output thread";

                outputThread.Start();

                // A separate, initially null map is passed here so the second pass cannot replace
                // the first pass's chromosome order held in the field.
                Dictionary<string, int> SecondPassChromosomeNumbers = null;
                InputThread(NovelUnannotatedPath, ref SecondPassChromosomeNumbers);

                outputThread.Join();

                if (ExitCode != ExitCodes.Success)
                {
                    Log("No annotations generated - see standard error log for any errors");
                    return ExitCode;
                }

                Console.WriteLine();

                Log(">>> Second pass elapsed time: {0}", StageTimer.Elapsed);

                if (ChunkAnnotationTimes.Count > 1)
                {
                    Log(
                    ">>> Time to receive response for chunks ({0} variants): Mean {1:0.00} sec, Max {2:0.00} sec, Min {3:0.00} sec, StdDev {4:0.00} sec",
                    Parameters.ChunkSize, ChunkAnnotationTimes.Average(), ChunkAnnotationTimes.Max(), ChunkAnnotationTimes.Min(),
                    StdDev(ChunkAnnotationTimes));
                }

                // Service clients are released once both passes are done; the .ant merge below
                // reads and writes only local files.
                DisposeClients();

                StageTimer.Restart();
                Log(">>> Second annotation pass complete.  Merging vcf records!");

                // The VCF merge must finish first, because MergeAntFiles writes an MD5 checksum of
                // the merged VCF into the new .ant header.
                VcfMerger.MergeVCFFiles(KnownAnnotatedPath, NovelAnnotatedPath, Parameters.OutputVcfPath, ChromosomeNumbers);

                Log(">>> Vcf merge elapsed time: {0}", StageTimer.Elapsed);

                StageTimer.Restart();
                Log(">>> Merging binary annotation results!");
                // Sets how many results go into each chunk of the merged .ant file; AddResult
                // flushes its buffer once it holds this many.
                Parameters.ChunkSize = 5000;
                MergeAntFiles(KnownAnnotatedPath, NovelAnnotatedPath, Parameters.OutputVcfPath);
                StageTimer.Stop();
                TotalTimer.Stop();
                Console.WriteLine();
                Log(">>> Binary annotation merge elapsed time: {0}", StageTimer.Elapsed);

                Log(">>> Total elapsed time: {0}", TotalTimer.Elapsed);

                // ExitCode is checked again after the merges; on failure the merged outputs are
                // deleted and Failure is returned rather than the stored code.
                if (ExitCode != ExitCodes.Success)
                {
                    Log("* Annotation failed!  See standard error output for error details");
                    if (!reportOutput)
                    {
                        SafeDelete(Parameters.OutputVcfPath);
                        SafeDelete(Parameters.OutputVcfPath + ".ant");
                        SafeDelete(Parameters.OutputVcfPath + ".ant.idx");
                    }
                        
                    return ExitCodes.Failure;
                }
            }
            catch (Exception e)
            {
                // Any exception from the passes or merges is logged, turned into Failure and
                // removes the final outputs; the finally block still cleans up temporary files.
                Error("Error during annotation: {0}", e.ToString());
                ExitCode = ExitCodes.Failure;

                if (!reportOutput)
                {
                    SafeDelete(Parameters.OutputVcfPath);
                    SafeDelete(Parameters.OutputVcfPath + ".ant");
                    SafeDelete(Parameters.OutputVcfPath + ".ant.idx");
                }

                return ExitCode;

            }
            finally
            {
                // Waits for an output thread still running after an exception, so the deletions
                // below don't race its writes.
                if (outputThread != null)
                    outputThread.Join();

                // remove the temporary VCF files
                if (!reportOutput)
                {
                    // The intergenic VCF is not part of either merge and is removed with the other
                    // temporary files.
                    SafeDelete(NovelUnannotatedPath);
                    SafeDelete(KnownAnnotatedPath);
                    SafeDelete(NovelAnnotatedPath);
                    SafeDelete(NovelIntergenicPath);
                    SafeDelete(KnownAnnotatedPath + ".ant");
                    SafeDelete(NovelAnnotatedPath + ".ant");
                    SafeDelete(NovelIntergenicPath + ".ant");
                    SafeDelete(KnownAnnotatedPath + ".ant.idx");
                    SafeDelete(NovelAnnotatedPath + ".ant.idx");
                    SafeDelete(NovelIntergenicPath + ".ant.idx");
                }

                DisposeClients();
            }

            return ExitCodes.Success;
        }


        /// <summary>
        /// Reads one chunk: a 4-byte length, then that many bytes deserialized by format name,
        /// "json" or "binary", with any other value treated as protobuf. Null is returned only when
        /// the stream is exactly at its end, which the merge loop takes as end of that input.
        /// </summary>
        internal static IEnumerable<AnnotationResult> GetChunk(BinaryReader reader, string SerializationFormat)
        {
            // verify the end of the input.
            if (reader.BaseStream.Position == reader.BaseStream.Length)
                return null;

            int length = reader.ReadInt32();
            byte[] data = reader.ReadBytes(length);

            if (SerializationFormat == "json")
                return data.DeserializeFromJson();

            if (SerializationFormat == "binary")
                return data.DeserializeFromBinary();

            return data.DeserializeFromProtoBuf();
        }

        /// <summary>
        /// Buffers one result, first writing the buffer as a chunk when it already holds ChunkSize
        /// results, so no written chunk exceeds ChunkSize; with ChunkSize 5000 the 5001st result
        /// flushes 5000 and starts a new buffer. A null result is ignored, which lets callers pass
        /// a pending resultA or resultB that may be empty.
        /// </summary>
        private static void AddResult(AnnotationResult result, List<AnnotationResult> outputChunk, BinaryWriter antWriter, StreamWriter indexWriter, string SerializationFormat, int ChunkSize )
        {
            if (result == null)
                return;
            // check to see if we're full yet...
            if (outputChunk.Count() >= ChunkSize)
            {
                // dump it...
                WriteBinaryChunk(outputChunk, antWriter, indexWriter, SerializationFormat);
                outputChunk.Clear();
            }

            outputChunk.Add(result);
        }

        /// <summary>
        /// Drains the rest of an enumerator into the buffer; a null enumerator, as at end of input,
        /// adds nothing.
        /// </summary>
        private static void AddResult( IEnumerator<AnnotationResult> iterator, List<AnnotationResult> outputChunk, BinaryWriter writer, StreamWriter indexWriter, string SerializationFormat, int ChunkSize ) 
        {
            if (iterator == null)
                return;

            while (iterator.MoveNext())
                AddResult(iterator.Current, outputChunk, writer, indexWriter, SerializationFormat, ChunkSize);
        }

        /// <summary>
        /// Instance form that supplies this run's parameters, collection id and first-pass
        /// chromosome map.
        /// </summary>
        private void MergeAntFiles(string VcfPathA, string VcfPathB, string VcfPath)
        {
            MergeAntFiles(VcfPathA, VcfPathB, VcfPath, Parameters, Collection.Id, ChromosomeNumbers);
        }


        /// <summary>
        /// Interleaves the results of two .ant files into VcfPath.ant and writes the index to
        /// VcfPath.ant.idx. Each input is read one deserialized chunk at a time; resultA and
        /// resultB hold the next unwritten result of each side across chunk boundaries. When one
        /// input runs out, the other's pending result and the rest of its current chunk are written
        /// and the buffer flushed, then the loop fetches that side's next chunk.
        /// </summary>
        public static void MergeAntFiles(string VcfPathA, string VcfPathB, string VcfPath, AnnotationParameters Parameters, int CollectionID, Dictionary<string, int> ChromosomeNumbers)
        {

            using (BinaryReader readerA = new BinaryReader(File.Open(VcfPathA + ".ant", FileMode.Open)))
            using (BinaryReader readerB = new BinaryReader(File.Open(VcfPathB + ".ant", FileMode.Open)))
            using (BinaryWriter writer = new BinaryWriter(File.Open(VcfPath + ".ant", FileMode.Create)))
            using (StreamWriter indexWriter = new StreamWriter(VcfPath + ".ant.idx"))
            {

                // 40 bytes of each input's header are skipped without being checked.
                int AntHeaderLength = 8 + 8 + 8 + 16;

                readerA.ReadBytes(AntHeaderLength);
                readerB.ReadBytes(AntHeaderLength);

                byte[] MD5Checksum = FileHelper.GetMD5Checksum(VcfPath);

                // The new header holds the "ANT" characters, the format number, the collection id,
                // the merged VCF's MD5 and then 16 zero bytes.
                writer.Write("ANT".ToArray());
                writer.Write(AnnotationParameters.AntFormatNumber);
                writer.Write(CollectionID);
                writer.Write(MD5Checksum);
                writer.Write(new byte[16]);

                IEnumerable<AnnotationResult> chunkA = null;
                IEnumerable<AnnotationResult> chunkB = null;
                var outputChunk = new List<AnnotationResult>(Parameters.ChunkSize);
                IEnumerator<AnnotationResult> iteratorA = null;
                IEnumerator<AnnotationResult> iteratorB = null;

                AnnotationResult resultA = null;
                AnnotationResult resultB = null;
 
                while (true)
                {
                    // get a new chunk if we need one.
                    if (chunkA == null) 
                    {
                        // A chunk is null both before the first read and after its iterator is
                        // exhausted, so this refetches; a null from GetChunk marks that input as
                        // finished.
                        chunkA = GetChunk(readerA, Parameters.TempAntSerializationFormat);
                        iteratorA = chunkA?.GetEnumerator();
                    }
                    if (chunkB == null)
                    {
                        chunkB = GetChunk(readerB, Parameters.TempAntSerializationFormat);
                        iteratorB = chunkB?.GetEnumerator();
                    }

                    // check to see if we're at the end of both inputs
                    if (chunkA == null && chunkB == null) 
                        break;

                    // two possible cases now - either A or B is empty...
                    if (chunkA == null || chunkB == null) 
                    {
                        // dump the contents of B to the file; tricky bit is because we might have read the first variant from each file...
                        if (chunkA == null && chunkB != null)
                        {
                            // resultB may already hold a result read before A ran out; it comes
                            // before the rest of B's chunk, so it is written first.
                            AddResult(resultB, outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat, Parameters.ChunkSize); // if we read in the first result, write it.
                            AddResult(iteratorB, outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat, Parameters.ChunkSize);
                            resultB = null; chunkB = null; iteratorB = null;
                        }
                        else if (chunkB == null && chunkA != null)
                        {
                            AddResult(resultA, outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat, Parameters.ChunkSize);
                            AddResult(iteratorA, outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat, Parameters.ChunkSize);
                            resultA = null; chunkA = null; iteratorA = null;
                        }

                        // After one side's chunk is drained the buffer is written even when not
                        // full, so the last results reach the file before the loop ends on two
                        // null chunks.
                        if (outputChunk.Count > 0)
                        {
                            WriteBinaryChunk(outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat);
                            outputChunk.Clear();
                        }
                    }
                    else
                    {
                        while (true)
                        {
                            // A side is advanced only after its pending result was written. When
                            // its iterator is exhausted the inner loop breaks so the outer loop
                            // fetches that side's next chunk, while the other side's pending
                            // result waits.
                            if (resultA == null)
                            {
                                if (iteratorA.MoveNext()) // we're somewhere in the chunk 
                                    resultA = iteratorA.Current;
                                else // we need a new chunk!
                                {
                                    chunkA = null; iteratorA = null;
                                    break;
                                }
                            }

                            if (resultB == null)
                            {
                                if (iteratorB.MoveNext()) // we're somewhere in the chunk 
                                    resultB = iteratorB.Current;
                                else // we need a new chunk!
                                {
                                    chunkB = null; iteratorB = null;
                                    break;
                                }
                            }

                            int indexA = -1;
                            int indexB = -1;
                            
                            // TryGetValue sets 0 on a miss, so a missing chromosome is set to -1
                            // explicitly.
                            if (!ChromosomeNumbers.TryGetValue(resultA.Variant.Chromosome, out indexA))
                                indexA = -1;
                            if (!ChromosomeNumbers.TryGetValue(resultB.Variant.Chromosome, out indexB))
                                indexB = -1;

                            long PositionA = resultA.Variant.Position;
                            long PositionB = resultB.Variant.Position;

                            // VariantCompare receives the chromosome indices, positions, reference
                            // alleles and variant alleles; when it returns true A's result is
                            // written, otherwise B's, and only the written side is cleared so the
                            // other waits for the next comparison.
                            if (VcfMerger.VariantCompare(indexA, indexB, PositionA, PositionB, resultA.Variant.ReferenceAllele, resultB.Variant.ReferenceAllele, resultA.Variant.VariantAlleles, resultB.Variant.VariantAlleles))
                            {
                                // dump result A
                                AddResult(resultA, outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat, Parameters.ChunkSize);
                                resultA = null;
                            }
                            else
                            {
                                // dump result B
                                AddResult(resultB, outputChunk, writer, indexWriter, Parameters.FinalAntSerializationFormat, Parameters.ChunkSize);
                                resultB = null;
                            }

                        } // when we get here we run out of variants in one or both of our chunks.

                    }
                }
            }
        }
    }
}
