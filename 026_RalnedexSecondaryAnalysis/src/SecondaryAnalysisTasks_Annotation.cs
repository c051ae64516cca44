using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Isis.Shared;
using SequencingFiles;
using static SequencingFiles.SampleSheet;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// This class wraps calls to the IAS (Ralnedex Annotation Service) client executable.
    /// </summary>
    public class IASWrapper
    {
        /// <summary>
        /// Keys are "species|provider|version" and ignore case, matching the key built from a
        /// file's reference when no database version is given.
        /// </summary>
        public static readonly Dictionary<string, string> DefaultIASDatabaseVersions = new Dictionary<string, String>(StringComparer.InvariantCultureIgnoreCase)
        {
           {string.Format("{0}|{1}|{2}", "Homo_sapiens", "Ensembl", "GRCh37"), "72.5"},
           {string.Format("{0}|{1}|{2}", "Homo_sapiens", "UCSC", "hg19"), "72.5"}
        };
        /// <summary>
        /// Calls the IAS client on the specified vcf file
        /// </summary>
        /// <param name="inputPath">input vcf path to annotate</param>
        /// <param name="outputPath">output location for the annotation</param>
        /// <param name="logFolder">folder where logging is written</param>
        /// <param name="configPath">path to a config file to use for annotation</param>
        /// <param name="annotationSource">source name to use for annotation</param>
        /// <param name="annotationServiceUri">When set, overrides the uri to point to</param>
        /// <param name="annotationServiceBaseSpaceToken">When set, overrides the token to pass to</param>
        /// <param name="annotationServiceChunkTimeOut">The amount of time for the client to wait for a query response to time out.</param>
        /// <param name="annotationServiceTotalTimeOut">The amount of time for the client to wait for query responses before timing out the client.</param>
        /// <param name="databaseVersion">assembly version of the databases to use for annotation</param>
        /// <param name="error">error handler</param>
        /// <param name="log">log handler</param>
        /// <param name="annotateHGMD">True to include human genetic mutation disease annotation</param>
        /// <param name="skipAnnotationForVariantFilter">if set, skip annotation for variants matching these filters</param>
        /// <param name="structural">True for processing a vcf with structural calls</param>
        public static void AnnotateVCFFile(string inputPath, string outputPath, string logFolder, string configPath, string annotationSource,
            string annotationServiceUri, string annotationServiceBaseSpaceToken, int annotationServiceChunkTimeOut, int annotationServiceTotalTimeOut, string databaseVersion, ErrorHandler error, ErrorHandler log, bool annotateHGMD = false, 
            List<string> skipAnnotationForVariantFilter = null, bool structural = false)
        {
            List<string> listInputPaths = new List<string>{ inputPath };
            List<string> listOutputPaths = new List<string>{ outputPath };
            IASWrapper.AnnotateVCFFiles(listInputPaths, listOutputPaths, logFolder, configPath, annotationSource,
                annotationServiceUri, annotationServiceBaseSpaceToken, annotationServiceChunkTimeOut, annotationServiceTotalTimeOut, databaseVersion, error, log, annotateHGMD, skipAnnotationForVariantFilter, structural);
        }

        /// <summary>
        /// Calls the IAS client on the specified vcf files
        /// </summary>
        /// <param name="inputPaths">input vcf paths to annotate</param>
        /// <param name="outputPaths">output locations for the annotation</param>
        /// <param name="logFolder">folder where logging is written</param>
        /// <param name="configPath">path to a config file to use for annotation</param>
        /// <param name="annotationSource">source name to use for annotation</param>
        /// <param name="annotationServiceUri">When set, overrides the uri to point to</param>
        /// <param name="annotationServiceBaseSpaceToken">When set, overrides the token to pass to</param>
        /// <param name="annotationServiceChunkTimeOut">The amount of time for the client to wait for a query response to time out.</param>
        /// <param name="annotationServiceTotalTimeOut">The amount of time for the client to wait for query responses before timing out the client.</param>
        /// <param name="databaseVersion">assembly version of the databases to use for annotation</param>
        /// <param name="error">error handler</param>
        /// <param name="log">log handler</param>
        /// <param name="annotateHGMD">True to include human genetic mutation disease annotation</param>
        /// <param name="skipAnnotationForVariantFilter">if set, skip annotation for variants matching these filters</param>
        /// <param name="structural">True for processing a vcf with structural calls</param>
        public static void AnnotateVCFFiles(List<string> inputPaths, List<string> outputPaths, string logFolder, string configPath, string annotationSource,
            string annotationServiceUri, string annotationServiceBaseSpaceToken, int annotationServiceChunkTimeOut, int annotationServiceTotalTimeOut, string databaseVersion, ErrorHandler error, ErrorHandler log, bool annotateHGMD = false,
            List<string> skipAnnotationForVariantFilter = null, bool structural = false)
        {
            // Per file, annotation either succeeds or the unannotated input is moved to the output
            // path; exceptions are logged and never rethrown, so one bad file does not stop the
            // rest.
            log.Invoke(">>>IASWrapper start...");

            for (int index = 0; index < inputPaths.Count; ++index)
            {
                bool successful = false;

                try
                {
                    // Build up the IAS client executable path and make sure it's getting found.
                    string workerPath = Utilities.GetAssemblyFolder(typeof(BwaAlnWrapperLowMemory));
                    string IASPath = Path.Combine(workerPath, "AnnotateVCF.exe");
                    if (!File.Exists(IASPath))
                        throw new Exception(String.Format("Unable to annotate - annotation client not found at {0}", IASPath));

                    // Build up the annotation job to run
                    UnitOfWork workToRun = GetAnnotateJob(configPath, IASPath, annotationServiceUri, annotationServiceBaseSpaceToken, annotationServiceChunkTimeOut, annotationServiceTotalTimeOut, databaseVersion, inputPaths[index], outputPaths[index], logFolder, annotationSource, error, log, annotateHGMD, structural, skipAnnotationForVariantFilter);

                    // Since we may be submitting the job multiple times to the IAS client, create a distinct sub-path in the logging folder for them.
                    string baseLoggingStub = workToRun.LoggingStub;

                    DateTime startTime = DateTime.Now;
                    IsisConfiguration config = IsisConfiguration.GetConfiguration();
                    // Up to three attempts, each logging under its own ".attemptN" stub so earlier
                    // logs are kept. Retries stop once five hours have passed since the first
                    // attempt.
                    for (int retry = 0; retry < 3; ++retry)
                    {
                        workToRun.LoggingStub = baseLoggingStub + String.Format(".attempt{0}", retry);

                        // time limit on retries:
                        if (DateTime.Now.Subtract(startTime).TotalHours >= 5.0)
                            break;

                        JobManager jobManager = new JobManager(config.MaximumGigabytesPerProcess, 3.1f, log, error);
                        try
                        {
                            jobManager.ProcessJob(workToRun, true, false, false);
                        }
                        catch (Exception ex)
                        {
                            log(String.Format("Error encountered on annotation job: {0}", ex.ToString()));
                            // A job that throws counts as a failed attempt and is retried.
                            continue;
                        }

                        if (workToRun.ExitCode == 0)
                        {
                            successful = true;
                            break;
                        }

                        // Exit code 1 is not retried and is not reported as an error; any other
                        // non-zero code is reported and then retried.
                        if (workToRun.ExitCode == 1)
                        {
                            break;
                        }

                        error(string.Format("Error annotating variants (exit code {0})", workToRun.ExitCode));
                    }
                }
                catch (Exception e)
                {
                    log(string.Format("Error encountered on annotation job: {0}", e.ToString())); // don't bubble up exception
                }
                finally
                {
                    // On failure, any partial output is removed and the input file is moved to the
                    // output path, so callers always find a file there. The input is gone after
                    // the move, and a failed move is ignored.
                    if (!successful)
                    {
                        log("Unable to annotate variants - retaining non-annotated vcf files.");

                        // siamese twin the unannotated vcf file
                        if (File.Exists(outputPaths[index]))
                        {
                            try { File.Delete(outputPaths[index]); }
                            catch { }
                        }
                        try { File.Move(inputPaths[index], outputPaths[index]); }
                        catch { }
                    }
                }
            }

            log(">>>IASWrapper complete.");
        }

        /// <summary>
        /// gets the job to annotate a vcf file
        /// </summary>
        /// <param name="configPath">path to a config file to use for annotation</param>
        /// <param name="annotationClientExecutable">IAS Client Executable</param>
        /// <param name="databaseVersion">assembly version of the databases to use for annotation</param>
        /// <param name="inputPath">input vcf path to annotate</param>
        /// <param name="outputPath">output location for the annotation json</param>
        /// <param name="logFolder">folder where logging is written</param>
        /// <param name="annotationSource">source name to use for annotation</param>
        /// <param name="annotationServiceUri">When set, overrides the uri to point to</param>
        /// <param name="annotationServiceBaseSpaceToken">When set, overrides the token to pass to</param>
        /// <param name="annotationServiceChunkTimeOut">The amount of time for the client to wait for a query response to time out.</param>
        /// <param name="annotationServiceTotalTimeOut">The amount of time for the client to wait for query responses before timing out the client.</param>
        /// <param name="error">error handler</param>
        /// <param name="log">log handler</param>
        /// <param name="annotateHGMD">True to include human genetic mutation disease annotation</param>
        /// <param name="skipAnnotationForVariantFilter">if set, skip annotation for variants matching these filters</param>
        /// <param name="structural">True for processing a vcf with structural calls</param>
        /// <returns>A configured UnitOfWork object ready to run IAS</returns>
        private static UnitOfWork GetAnnotateJob(string configPath, string annotationClientExecutable, string annotationServiceUri, string annotationServiceBaseSpaceToken, int annotationServiceChunkTimeOut, int annotationServiceTotalTimeOut, string databaseVersion, string inputPath, string outputPath, string logFolder, string annotationSource, ErrorHandler error, ErrorHandler log, bool annotateHGMD, bool structural, 
            List<string> skipAnnotationForVariantFilter)
        {
            UnitOfWork ans = new UnitOfWork
            {
                LoggingFolder = logFolder,
                LoggingStub = Path.GetFileNameWithoutExtension(inputPath),
            };

            // Under Mono the client runs through the mono executable with the client path as the
            // first argument.
            if(Utilities.IsThisMono())
            {
                ans.CommandLine = String.Format("-O=-gshared \"{0}\" --input=\"{1}\" --output=\"{2}\"", annotationClientExecutable, inputPath, outputPath);
                ans.ExecutablePath = Utilities.GetMonoPath();
            }
            else
            {
                ans.CommandLine = String.Format("--input=\"{0}\" --output=\"{1}\"", inputPath, outputPath);
                ans.ExecutablePath = annotationClientExecutable;
            }

            if (!String.IsNullOrEmpty(configPath))
                ans.CommandLine += String.Format(" --config={0}", configPath);

            if (!String.IsNullOrEmpty(annotationSource))
                ans.CommandLine += String.Format(" --source={0}", annotationSource);

            if (!String.IsNullOrEmpty(annotationServiceUri))
                ans.CommandLine += String.Format(" --uri={0}", annotationServiceUri);

            if (!String.IsNullOrEmpty(annotationServiceBaseSpaceToken))
                ans.CommandLine += String.Format(" --token={0}", annotationServiceBaseSpaceToken);

            if (annotationServiceChunkTimeOut > 0)
                ans.CommandLine += String.Format(" --chunktimeout={0}", annotationServiceChunkTimeOut);

            if (annotationServiceTotalTimeOut > 0)
                ans.CommandLine += String.Format(" --totaltimeout={0}", annotationServiceTotalTimeOut);

            // With no explicit version, the default comes from the input file's reference. Lookup
            // failures are only printed, and the client then runs without a version.
            if (String.IsNullOrEmpty(databaseVersion))
            {
                Reference reference;
                try
                {
                    reference = Reference.GetReference(inputPath);
                    string key = string.Format("{0}|{1}|{2}", reference.Species, reference.Provider, reference.Version); 
                    if (DefaultIASDatabaseVersions.ContainsKey(key))
                    {
                        databaseVersion = DefaultIASDatabaseVersions[key];
                    }
                }
                catch (Exception exp)
                {
                    Console.WriteLine("Error identifying annotation reference.  Details:\n{0}", exp.ToString());
                }
            }
            // "latest" in any case means no --version argument, leaving the choice to the client.
            if (!String.IsNullOrEmpty(databaseVersion) && databaseVersion.ToLowerInvariant() != "latest")
                ans.CommandLine += String.Format(" --version={0}", databaseVersion);


            if (annotateHGMD)
                ans.CommandLine += " --hgmd";
            if (structural)
                ans.CommandLine += " --structural";

            if (skipAnnotationForVariantFilter != null && skipAnnotationForVariantFilter.Count > 0)
            {
                // Filters are joined with ';' into one quoted argument, e.g. ["LowQ","q10"]
                // becomes --skip="LowQ;q10".
                ans.CommandLine += string.Format(" --skip=\"{0}\"", string.Join(";", skipAnnotationForVariantFilter));
            }
            return ans;
        }

        /// <summary>
        /// updates the checksum in the provided antfile path to match the vcf path.
        /// </summary>
        public static void UpdateChecksum(string antpath, string vcfpath, bool secondChecksum = true)
        {
            if (!File.Exists(antpath) || !File.Exists(vcfpath))
                return;

            using (BinaryWriter writer = new BinaryWriter(File.Open(antpath, FileMode.Open)))
            {
                if (secondChecksum)
                {
                    writer.Seek(24, SeekOrigin.Begin);
                }
                else
                {
                    writer.Seek(8, SeekOrigin.Begin);
                }

                writer.Write(FileHelper.GetMD5Checksum(vcfpath));
            }
        }
    }

    // SV VCF integrator
    public class SVVCFIntegrator
    {
        /// <summary>
        /// Length in bases (END minus POS) at or above which a call counts as 10 kb or longer, e.g.
        /// 1000 to 11000 qualifies.
        /// </summary>
        private static int MinCNVLength = 10000;
        /// <summary>
        /// Chromosome to start position to output text; calls sharing a position are joined with
        /// newlines so none is lost.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> IntegratedCalls = new Dictionary<string, Dictionary<int, string>>();

        private static void WriteVCFheader(StreamWriter writer, List<string> headerinfo)
        {
            foreach (string header in headerinfo)
            {
                writer.WriteLine(header);
            }
        }

        /// <summary>
        /// Adds a call's text under its chromosome and position, appending to any calls already at
        /// that position.
        /// </summary>
        private void AddCall(VcfVariant vr)
        {
            Dictionary<int, string> intervalcovs;
            if (!IntegratedCalls.ContainsKey(vr.ReferenceName))
            {
                intervalcovs = new Dictionary<int, string>();
                intervalcovs.Add(vr.ReferencePosition, vr.ToString());
            }
            else
            {
                IntegratedCalls.TryGetValue(vr.ReferenceName, out intervalcovs);
                if (!intervalcovs.ContainsKey(vr.ReferencePosition))
                {
                    intervalcovs.Add(vr.ReferencePosition, vr.ToString());
                }
                else
                {
                    string callsAtPosition;
                    intervalcovs.TryGetValue(vr.ReferencePosition, out callsAtPosition);
                    callsAtPosition = callsAtPosition + "\n" + vr.ToString();
                    intervalcovs[vr.ReferencePosition] = callsAtPosition;
                }
            }
            IntegratedCalls[vr.ReferenceName] = intervalcovs;
        }

        /// <summary>
        /// Uses INFO END when present, otherwise the start position, so such calls have length 0.
        /// </summary>
        private int GetEndPosition(VcfVariant v)
        {
            if (v.InfoFields.ContainsKey("END"))
                return int.Parse(v.InfoFields["END"]);
            else
                return v.ReferencePosition;
        }


        /// <summary>
        /// Writes one VCF holding every Canvas call (L10 filters renamed CLT10) and every Manta
        /// call exactly once. Manta calls of 10 kb or more that overlap a 10 kb+ Canvas call, or
        /// are unmatched DEL/DUP, get MGE10kb; overlapping ones also get ColocalizedCanvas.
        /// </summary>
        public void IntegrateVariants(string mantaFile, string canvasFile, string outFile)
        {
            Console.WriteLine(">>>Inputs: '{0}' '{1}' '{2}'", mantaFile, canvasFile, outFile);

            // load variants from Manta into an intervaltree
            List<VcfVariant> mantaCalls = new List<VcfVariant>();
            AnnotationIntervalTree svCNVintervalTree = new AnnotationIntervalTree();
            // Indices of Manta calls already added; stops a call that overlaps several Canvas
            // calls from being written twice.
            HashSet<int> printed = new HashSet<int>();

            Console.WriteLine("Loading SV calls: File {0}", mantaFile);
            List<string> headerLines;
            int findex = 0;
            using (VcfReader mantareader = new VcfReader(mantaFile, true, false))
            {
                foreach (VcfVariant v in mantareader.GetVariants())
                {
                    // Every Manta record must carry SVTYPE, or the indexer throws.
                    string type = v.InfoFields["SVTYPE"];
                    int end = GetEndPosition(v);
                    if (type.Equals("DEL") || type.Equals("DUP"))
                    {
                        // Only DEL and DUP go into the tree, and the interval's index is the
                        // call's position in mantaCalls.
                        svCNVintervalTree.Insert(new AnnotationInterval(v.ReferenceName, v.ReferencePosition, end, mantaCalls.Count));
                    }
                    mantaCalls.Add(v);
                }

                // The last header line (the column header) is dropped so the new meta lines can go
                // before it; it comes back with the Canvas header lines.
                headerLines = mantareader.HeaderLines;
                // remove the last header line
                headerLines.RemoveAt(headerLines.Count - 1);
            }

            headerLines.Add(string.Format("##source=ISIS,IntegrateMantaCanvasVCF {0}", Assembly.GetExecutingAssembly().GetName().Version));
            headerLines.Add("##FILTER=<ID=CLT10kb,Description=\"Canvas call with length less than 10kb\">");
            headerLines.Add("##FILTER=<ID=MGE10kb,Description=\"Manta call with length greater than or equal to 10kb\">");
            headerLines.Add("##INFO=<ID=ColocalizedCanvas,Number=0,Type=Flag,Description=\"Overlapped with a 10kb+ Canvas call\">");
            Console.WriteLine("Updated header");

            Console.WriteLine("Loading CNV calls: File {0}", canvasFile);
            using (VcfReader vcfCNVreader = new VcfReader(canvasFile, true, false))
            {
                // iterate through the CNV calls in the order they come
                foreach (string headerLine in vcfCNVreader.HeaderLines)
                {
                    // can skip L10kb headers from Canvas as we will remove these calls
                    if (!headerLine.Contains("L10kb") && !headerLines.Contains(headerLine))
                        headerLines.Add(headerLine);
                }

                using (StreamWriter ofile = new StreamWriter(outFile))
                {
                    ofile.NewLine = "\n";
                    Console.WriteLine("Write output VCF header: File {0}", outFile);
                    WriteVCFheader(ofile, headerLines);
                    foreach (VcfVariant v_cnvcall in vcfCNVreader.GetVariants())
                    {
                        // keep track of all events (including the denovo mutation cadidates)
                        v_cnvcall.Filters = v_cnvcall.Filters.Replace("L10", "CLT10");
                        AddCall(v_cnvcall);

                        int end = GetEndPosition(v_cnvcall);

                        // Only Canvas calls of 10 kb or more are matched against Manta calls.
                        if ((end - v_cnvcall.ReferencePosition) >= MinCNVLength) // we shouldn't mark for removal the region of SNVs that does not intersect with 10kb+ call and hence will have no CLT10k in FILTER
                        {
                            int currentcnvindex = findex++;

                            // Get all overlapping indices from manta call tree
                            List<int> overlappingIndices = new List<int>();
                            svCNVintervalTree.GetAllOverlappingIndices(new AnnotationInterval(v_cnvcall.ReferenceName, v_cnvcall.ReferencePosition, end, currentcnvindex), ref overlappingIndices, OverlapBehavior.Any);
                            foreach (int index in overlappingIndices)
                            {
                                VcfVariant v_mantacall = mantaCalls[index];
                                if (!printed.Contains(index))
                                {
                                    printed.Add(index);
                                    end = GetEndPosition(v_mantacall);
                                    if (end - v_mantacall.ReferencePosition >= MinCNVLength)
                                    {
                                        // PASS is replaced rather than appended to, since a
                                        // filtered call must not still list PASS.
                                        if (v_mantacall.Filters.Equals("PASS"))
                                            v_mantacall.Filters = "MGE10kb";
                                        else
                                            v_mantacall.Filters = v_mantacall.Filters + ";MGE10kb";
                                    }
                                    v_mantacall.AddInfoTag("ColocalizedCanvas", null);
                                    AddCall(v_mantacall);
                                }
                            }
                        }
                    }
                    // Manta calls that overlapped nothing are added here; only DEL/DUP of 10 kb or
                    // more are tagged.
                    for (int index = 0; index < mantaCalls.Count; index++)
                    {
                        VcfVariant v_mantacall = mantaCalls[index];
                        if (!printed.Contains(index))
                        {
                            // long deletion/duplications, mark for removal as it is not co-localized with a 10kb+ Canvas call
                            int end = GetEndPosition(v_mantacall);
                            string type = v_mantacall.InfoFields["SVTYPE"];
                            if (type.Equals("DEL") || type.Equals("DUP"))
                            {
                                if (end - v_mantacall.ReferencePosition >= MinCNVLength)
                                {
                                    if (v_mantacall.Filters == "PASS")
                                        v_mantacall.Filters = "MGE10kb";
                                    else
                                        v_mantacall.Filters = v_mantacall.Filters + ";MGE10kb";
                                }
                            }
                            AddCall(v_mantacall);
                        }
                    }
                    // Output follows contig header order, sorted by position inside each. Calls on
                    // chromosomes missing from the contig headers are not written.
                    foreach (string chrm in GetChromosomeOrder(headerLines))
                    {
                        if (IntegratedCalls.ContainsKey(chrm))
                        {
                            Dictionary<int, string> calls = IntegratedCalls[chrm];
                            foreach (var item in calls.OrderBy(i => i.Key))
                            {
                                ofile.WriteLine(item.Value);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes IDs from contig header lines whose ID starts with "chr" and is followed by a
        /// comma; other contig names are skipped.
        /// </summary>
        private List<string> GetChromosomeOrder(List<string> headers)
        {
            List<string> chromosomes = new List<string>();
            foreach (string header in headers)
            {
                if (header.Contains("contig"))
                {
                    Match m = Regex.Match(header, "ID=(chr[^,\\s]+),", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        chromosomes.Add(m.Groups[1].Value);
                    }
                }
            }
            return chromosomes;
        }
    }
}
