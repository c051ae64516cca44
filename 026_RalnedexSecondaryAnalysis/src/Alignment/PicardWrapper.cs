/*
 * Builds Picard interval-list files from manifest target intervals and runs Picard
 * CalculateHsMetrics on each sample's BAM in parallel. The constructor maps each sample sheet row
 * to a zero-based genome index and sets the thread limit. UseManifests must run before
 * CalculateHsMetricsWrapper, because it fills the per-manifest interval paths and the
 * sample-to-manifest index that the job builder reads. When baitsFlag is false, UseBaitsManifests
 * must also run first, since that branch reads the first baits interval file. Each interval file
 * is the reference's .dict followed by sorted, merged target lines, and all jobs go to the shared
 * parallel runner in one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralnedex.Common;
using Isis.Shared;
using static Isis.Shared.SecondaryAnalysisWorkflow;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.Alignment
{
    public class PicardWrapper : ToolWrapper
    {
        public bool UseIndexedAnnotationMode;
        private const int CloseRegionDistance = 0;
        /// <summary>
        /// CalculateHsMetricsWrapper appends one job per sample here, and the whole list is passed
        /// to the parallel runner in a single call.
        /// </summary>
        private readonly List<UnitOfWork> _picardJobs;
        private readonly string _javaExecutable;
        private readonly string _logFolder;
        private readonly int _numProcessorCores;
        private readonly int _numSamples;
        private readonly string _outputFolder;
        /// <summary>
        /// Indexed by sample sheet row and holds the zero-based genome number, so GenomeNumber 2 is
        /// stored as 1.
        /// </summary>
        private readonly int[] _sampleIndexToGenomeIndex;
        /// <summary>
        /// Indexed by sample sheet row; every entry stays 0 until UseManifests resolves each
        /// sample's manifest file name, and CalculateHsMetricsWrapper reads it to pick the interval
        /// file.
        /// </summary>
        private readonly int[] _sampleIndexToManifestIndex;
        private readonly SampleSheet _sheet;
        private readonly List<string> _temporaryFiles;
        /// <summary>
        /// One entry per manifest in input order, holding the written interval-list path, so an
        /// index taken from _sampleIndexToManifestIndex reads that manifest's own file.
        /// </summary>
        private readonly List<string> _intervalPathsPerManifest;
        /// <summary>
        /// Filled by UseBaitsManifests with at most one interval-list path.
        /// </summary>
        private readonly List<string> _baitsintervalPathsPerManifest;
        private readonly GeneralWorkflowSettings _workflowSettings;
        private AnalysisInfo _info;
        /// <summary>
        /// Set by UseManifests and replaced by UseBaitsManifests, whichever runs last.
        /// </summary>
        private int[] _manifestIndexToGenomeIndex;

        /// <summary>
        /// Initializes a new instance of the <see cref="PicardWrapper" /> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="config">The configuration.</param>
        /// <param name="workflow">The workflow.</param>
        /// <param name="sheet">The sheet.</param>
        /// <param name="log">The log.</param>
        /// <param name="error">The error.</param>
        public PicardWrapper(AnalysisInfo info, IsisConfiguration config, SecondaryAnalysisWorkflow workflow,
            SampleSheet sheet, ErrorHandler log, ErrorHandler error)
            : base(error, log, null, config)
        {
            _info = info;
            _sheet = sheet;
            _workflowSettings = workflow.WorkflowSettings;
            _logFolder = info.LoggingFolder;
            _outputFolder = info.AlignmentFolder;
            _temporaryFiles = new List<string>();
            _intervalPathsPerManifest = new List<string>();
            _baitsintervalPathsPerManifest = new List<string>();
            if (!Directory.Exists(_logFolder))
            {
                Directory.CreateDirectory(_logFolder);
            }
            _javaExecutable = Utilities.GetJavaExecutable();
            _picardJobs = new List<UnitOfWork>();

            _numSamples = sheet.Samples.Count;
            _sampleIndexToGenomeIndex = new int[_numSamples];
            _sampleIndexToManifestIndex = new int[_numSamples];
            var maxNumGenomes = 0;
            for (int i = 0; i < _numSamples; i++)
            {
                SampleSheet.Sample sample = sheet.Samples[i];
                // GenomeNumber is one-based in the sheet; the highest value seen also sizes the
                // genome path table below.
                _sampleIndexToGenomeIndex[i] = sample.GenomeNumber - 1;
                maxNumGenomes = Math.Max(maxNumGenomes, sample.GenomeNumber);
            }

            // Each slot ends up holding the FASTA path of the last sample with that genome number;
            // slots for numbers that no sample uses stay null.
            var uniqueGenomePaths = new string[maxNumGenomes];
            for (int i = 0; i < _numSamples; i++)
            {
                SampleSheet.Sample sample = sheet.Samples[i];
                uniqueGenomePaths[sample.GenomeNumber - 1] = sample.WholeGenomeFastaPath;
            }

            // The thread limit is the physical core count capped at 16, then lowered to
            // MaximumThreadCount when that setting is positive: 24 cores with a setting of 8 gives
            // 8, and a setting of 0 leaves 16.
            _numProcessorCores = MachineInfo.GetPhysicalProcessorCoreCount();
            if (_numProcessorCores > 16)
            {
                _numProcessorCores = 16; // don't want to risk running out of memory
            }
            if (_workflowSettings.MaximumThreadCount > 0)
            {
                _numProcessorCores = Math.Min(_numProcessorCores, _workflowSettings.MaximumThreadCount);
            }
        }

        /// <summary>
        /// Checks that a file exists.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="label">The label.</param>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        private static void CheckFile(string file, string label)
        {
            // Throws FileNotFoundException, with the label and path in the message, when the file
            // is absent.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(string.Format("ERROR: Could not find {0} file: '{1}'.", label, file));
            }
        }

        /// <summary>
        /// Runs Picard CalculateHsMetrics on each sample's BAM file in parallel.
        /// </summary>
        public void CalculateHsMetricsWrapper(bool baitsFlag)
        {
            // The jar is expected in a picard folder beside this assembly; a missing jar stops the
            // run before any job is built.
            string assemblyFolder = Utilities.GetAssemblyFolder(typeof (PicardWrapper));
            string picardJar = Path.Combine(assemblyFolder, "picard", "CalculateHsMetrics.jar");
            CheckFile(picardJar, "CalculateHsMetrics jar");

            var arguments = new StringBuilder();
            arguments.Length = 0;
            // Each Java process gets a 2 GB heap; the rest of the command line is appended per
            // sample.
            arguments.AppendFormat("-Xmx2g -jar \"{0}\"", picardJar);

            // Parallel jobs are limited by memory as well as cores, reserving 1 GB and budgeting
            // 5.5 GB per job: with 32 GB, (32 - 1) / 5.5 = 5.6, which truncates to 5 jobs. Below
            // 6.5 GB the result is 0 and is raised to 1.
            int numJobs = _numProcessorCores;
            numJobs = Math.Min(numJobs, (int) ((MachineInfo.TotalPhysicalMemoryGB() - 1.0)/5.5));
            if (numJobs < 1)
            {
                numJobs = 1;
            }

            for (int sampleIndex = 0; sampleIndex < _numSamples; sampleIndex++)
            {
                SampleSheet.Sample sample = _sheet.Samples[sampleIndex];
                var work = new UnitOfWork();
                work.ExecutablePath = _javaExecutable;
                work.LoggingFolder = _logFolder;
                // The log stub and the input and output names share the stem name_S{n}, where n is
                // the one-based sheet row and the name is reduced to file-name-safe characters.
                work.LoggingStub = Path.GetFileName(string.Format("{0}_S{1}_Picard", FileCommon.GetStrictFilenameFriendlyName(sample.Name),
                    (sampleIndex + 1)));
                work.CommandLine = arguments.ToString();

                // Needs UseManifests to have run first, since both this index and the interval
                // path list come from it.
                int pathIndex = _sampleIndexToManifestIndex[sampleIndex];
                if (baitsFlag)
                {
                    // With baitsFlag set, the sample's own target interval file serves as both the
                    // bait list and the target list.
                    string baitPath = _intervalPathsPerManifest[pathIndex];
                    work.CommandLine += string.Format(" BI=\"{0}\" TI=\"{1}\"", baitPath, baitPath);
                }
                else
                {
                    // The baits list holds at most one entry, shared by every sample.
                    string bf = _baitsintervalPathsPerManifest[0];
                    // Targets still come from the sample's own manifest while baits come from the
                    // shared file.
                    string ti = _intervalPathsPerManifest[pathIndex];
                    work.CommandLine += string.Format(" BI=\"{0}\" TI=\"{1}\"", bf, ti);
                }

                string outputPath =
                    Path.Combine(_outputFolder, String.Format("{0}_S{1}_HsMetrics.txt",
                                                              FileCommon.GetStrictFilenameFriendlyName(sample.Name),
                                                              (sampleIndex + 1)));

                // R is the sample's reference FASTA, and O is the per-sample metrics text file
                // written into the alignment folder.
                work.CommandLine += string.Format(" R=\"{0}\" O=\"{1}\"", sample.WholeGenomeFastaPath, outputPath);

                string inputPath =
                                      Path.Combine(_outputFolder, String.Format("{0}_S{1}.bam",
                                                              FileCommon.GetStrictFilenameFriendlyName(sample.Name),
                                                              (sampleIndex + 1)));

                // The input BAM is expected in the alignment folder under the same name_S{n} stem;
                // SILENT stringency tells Picard not to report SAM validation problems.
                work.CommandLine += string.Format(" I=\"{0}\"  VALIDATION_STRINGENCY=SILENT ", inputPath);
                _picardJobs.Add(work);
            }
            // Hands every queued job to the shared runner with numJobs as the concurrency limit.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _picardJobs, numJobs, true, true, true);
        }

        /// <summary>
        /// Uses the manifest.
        /// </summary>
        /// <param name="intervalSetsPerManifest">The interval sets per manifest.</param>
        /// <exception cref="System.ApplicationException"></exception>
        public void UseManifests(IntervalSet[] intervalSetsPerManifest)
        {
            int numManifests = intervalSetsPerManifest.Length;
            // Keys are manifest names exactly as given in the interval sets; a repeated name maps
            // to its last index.
            var nameToIndexMap = new Dictionary<string, int>();
            _manifestIndexToGenomeIndex = new int[numManifests];

            for (int i = 0; i < numManifests; i++)
            {
                IntervalSet intervalSet = intervalSetsPerManifest[i];
                nameToIndexMap[intervalSet.ManifestName] = i;
                _manifestIndexToGenomeIndex[i] = intervalSet.GenomeIndex;
                int numTargetIntervals = intervalSet.TargetIntervals.Count;
                var sortedIntervals = new TargetInterval[numTargetIntervals];
                int count = 0;
                foreach (TargetInterval interval in intervalSet.TargetIntervals)
                {
                    sortedIntervals[count++] = interval;
                }
                // The merge pass below compares only neighbours, so it relies on this sort placing
                // each reference's intervals together in ascending Begin order.
                Array.Sort(sortedIntervals);
                var list = new LinkedList<TargetInterval>();
                foreach (TargetInterval interval in sortedIntervals)
                {
                    list.AddLast(interval);
                }

                if (list.Count > 1)
                {
                    LinkedListNode<TargetInterval> node1 = list.First;
                    LinkedListNode<TargetInterval> node2 = node1.Next;
                    while (node2 != null)
                    {
                        // Neighbours on the same reference merge when the first's End reaches the
                        // second's Begin, so touching intervals join too: 100–200 and 200–250
                        // become 100–250. An interval 100–300 absorbs 150–220 and keeps End 300.
                        // node1 stays put after a merge so it can absorb further neighbours.
                        if ((node1.Value.ReferenceName == node2.Value.ReferenceName) && (node1.Value.End >= node2.Value.Begin))
                        {
                            node1.Value.End = Math.Max(node1.Value.End, node2.Value.End);
                            list.Remove(node2);
                            node2 = (node1 == null) ? null : node1.Next;
                        }
                        else
                        {
                            // No overlap, so both pointers advance by one node.
                            node1 = node1.Next;
                            node2 = (node1 == null) ? null : node1.Next;
                        }
                    }
                }

                string manifestNameNoExt = Path.GetFileNameWithoutExtension(intervalSetsPerManifest[i].ManifestName);
                // Output goes to {manifest name without extension}_Intervals.txt in the alignment
                // folder and replaces any existing file.
                string outputPath = Path.Combine(_outputFolder, string.Format("{0}_Intervals.txt", manifestNameNoExt));
                // Manifests without a reference produce no file; a null entry keeps list
                // positions in line with manifest indexes.
                if (intervalSet.ReferencePath == null)
                {
                    _intervalPathsPerManifest.Add(null);
                    continue;
                }
                // The sequence dictionary is expected beside the FASTA with a .dict extension, so
                // genome.fa maps to genome.dict. Copying it over the output first gives the
                // interval list its header, and File.Copy throws if the dictionary is missing.
                string dictPath = Path.Combine(Path.GetDirectoryName(intervalSet.ReferencePath), Path.GetFileNameWithoutExtension(intervalSet.ReferencePath) + ".dict");
                File.Copy(dictPath, outputPath, true);
                // Opened in append mode so the interval lines follow the copied dictionary.
                using (var stream = new StreamWriter(outputPath, true))
                {
                    int count2 = 1;
                    foreach (TargetInterval target in list)
                    {
                        // Each line holds the reference, Begin, End minus one, a plus strand and a
                        // running name target1, target2 and so on, so End 300 is written as 299.
                        // Numbering counts the merged intervals, not the manifest's original ones.
                        stream.WriteLine("{0}\t{1}\t{2}\t+\ttarget{3}", target.ReferenceName, target.Begin, target.End - 1, count2);
                        count2++;
                    }
                }
                _intervalPathsPerManifest.Add(outputPath);
            }
            // Runs after every manifest is written, so a sample whose manifest is missing or empty
            // fails only after the interval files exist.
            for (int j = 0; j < _numSamples; j++)
            {
                SampleSheet.Sample sample2 = _sheet.Samples[j];
                int manifestIndex;
                // Only the file-name part of the sample's manifest path is compared, so a path
                // ending in panel.txt matches a manifest named panel.txt.
                if (!nameToIndexMap.TryGetValue(Path.GetFileName(sample2.ManifestFileName), out manifestIndex))
                {
                    throw new ApplicationException(String.Format("ERROR: Unable to find a manifest ({0}) with the associated with the current sample ID ({1}).", sample2.ManifestFileName, sample2.SampleID));
                }
                _sampleIndexToManifestIndex[j] = manifestIndex;
                // A sample whose manifest has no target intervals stops the run; manifests used by
                // no sample are not checked.
                if (intervalSetsPerManifest[manifestIndex].TargetIntervals.Count == 0)
                {
                    throw new ApplicationException(String.Format("Error: No valid intervals found in manifest {0}.  Please check that the chromosome names in the manifest match those in the reference FASTA file", intervalSetsPerManifest[manifestIndex].ManifestName));
                }
            }
        }

        /// <summary>
        /// Writes one bait interval-list file from the first manifest only, using the same sort,
        /// merge and line format as UseManifests. CalculateHsMetricsWrapper reads the stored path
        /// when baitsFlag is false.
        /// </summary>
        public void UseBaitsManifests(IntervalSet[] intervalSetsPerManifest)
        {
            int numManifests = intervalSetsPerManifest.Length;
            if(numManifests > 1) // baitsintervals: we need to provide only one interval file as baitsintervals file.
            {
                numManifests = 1;
            }
            var nameToIndexMap = new Dictionary<string, int>();
            // Replaces the genome index table set by UseManifests with a one-entry table.
            _manifestIndexToGenomeIndex = new int[numManifests];

            for (int i = 0; i < numManifests; i++)
            {
                IntervalSet intervalSet = intervalSetsPerManifest[i];
                nameToIndexMap[intervalSet.ManifestName] = i;
                _manifestIndexToGenomeIndex[i] = intervalSet.GenomeIndex;
                int numTargetIntervals = intervalSet.TargetIntervals.Count;
                var sortedIntervals = new TargetInterval[numTargetIntervals];
                int count = 0;
                foreach (TargetInterval interval in intervalSet.TargetIntervals)
                {
                    sortedIntervals[count++] = interval;
                }
                Array.Sort(sortedIntervals);
                var list = new LinkedList<TargetInterval>();
                foreach (TargetInterval interval in sortedIntervals)
                {
                    list.AddLast(interval);
                }

                if (list.Count > 1)
                {
                    LinkedListNode<TargetInterval> node1 = list.First;
                    LinkedListNode<TargetInterval> node2 = node1.Next;
                    while (node2 != null)
                    {
                        if ((node1.Value.ReferenceName == node2.Value.ReferenceName) && (node1.Value.End >= node2.Value.Begin))
                        {
                            node1.Value.End = Math.Max(node1.Value.End, node2.Value.End);
                            list.Remove(node2);
                            node2 = (node1 == null) ? null : node1.Next;
                        }
                        else
                        {
                            node1 = node1.Next;
                            node2 = (node1 == null) ? null : node1.Next;
                        }
                    }
                }

                string manifestNameNoExt = Path.GetFileNameWithoutExtension(intervalSetsPerManifest[i].ManifestName);
                string outputPath = Path.Combine(_outputFolder, string.Format("{0}_Intervals.txt", manifestNameNoExt));
                // Unlike UseManifests, nothing is recorded for a null reference path, so the baits
                // list stays empty.
                if (intervalSet.ReferencePath == null)
                {
                    continue;
                }
                string dictPath = Path.Combine(Path.GetDirectoryName(intervalSet.ReferencePath), Path.GetFileNameWithoutExtension(intervalSet.ReferencePath) + ".dict");
                File.Copy(dictPath, outputPath, true);
                using (var stream = new StreamWriter(outputPath, true))
                {
                    int count2 = 1;
                    foreach (TargetInterval target in list)
                    {
                        stream.WriteLine("{0}\t{1}\t{2}\t+\ttarget{3}", target.ReferenceName, target.Begin, target.End - 1, count2);
                        count2++;
                    }
                }
                _baitsintervalPathsPerManifest.Add(outputPath);
            }

        }
    }
}
