using System;
using System.Collections.Generic;
using System.IO;
using SequencingFiles;

namespace Isis.Shared
{
    /// <summary>
    /// An enrichment (Nextera) manifest: tab-separated, with a [Regions] section whose first line
    /// names the columns. Chromosome, Start and End are required; "Group", "Upstream
    /// Probe Length" and "Downstream Probe Length" are optional. Regions of an excluded group are
    /// left out, and a row that cannot be read is reported and skipped.
    /// </summary>
    public class NexteraManifest
    {
        public delegate void ErrorHandler(string message);

        public string Name;
        public List<ManifestRegion> Regions = new List<ManifestRegion>();

        /// <summary>
        /// Reads the whole stream; the caller may close it afterwards.
        /// </summary>
        public NexteraManifest(Stream inputStream, string name, HashSet<string> excludeRegionGroups, ErrorHandler error)
        {
            Name = name;
            using (var reader = new StreamReader(inputStream))
            {
                bool inRegions = false;
                Dictionary<string, int> columns = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.TrimEnd();
                    if (line.Length == 0) continue;
                    string[] bits = line.Split('\t');
                    if (bits[0].StartsWith("["))
                    {
                        inRegions = string.Equals(bits[0], "[Regions]", StringComparison.OrdinalIgnoreCase);
                        columns = null;
                        continue;
                    }
                    if (!inRegions) continue;

                    if (columns == null)
                    {
                        columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < bits.Length; i++) columns[bits[i].Trim()] = i;
                        foreach (string required in new[] { "Chromosome", "Start", "End" })
                        {
                            if (!columns.ContainsKey(required))
                                throw new ApplicationException(string.Format("Missing column header {0} in manifest {1}", required, name));
                        }
                        continue;
                    }

                    try
                    {
                        string group = GetField(bits, columns, "Group");
                        if (group != null && excludeRegionGroups != null && excludeRegionGroups.Contains(group))
                            continue;
                        var region = new ManifestRegion
                        {
                            Chromosome = GetField(bits, columns, "Chromosome"),
                            Start = int.Parse(GetField(bits, columns, "Start")),
                            End = int.Parse(GetField(bits, columns, "End")),
                            StartProbeLength = ParseOptionalLength(GetField(bits, columns, "Upstream Probe Length")),
                            EndProbeLength = ParseOptionalLength(GetField(bits, columns, "Downstream Probe Length")),
                        };
                        if (string.IsNullOrEmpty(region.Chromosome) || region.End < region.Start)
                            throw new FormatException("invalid region");
                        Regions.Add(region);
                    }
                    catch (Exception e)
                    {
                        if (error != null)
                            error(string.Format("Manifest {0}: skipping invalid [Regions] line '{1}': {2}", name, line, e.Message));
                    }
                }
            }
        }

        private static string GetField(string[] bits, Dictionary<string, int> columns, string column)
        {
            int index;
            if (!columns.TryGetValue(column, out index) || index >= bits.Length) return null;
            return bits[index].Trim();
        }

        private static int ParseOptionalLength(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value);
        }

        /// <summary>
        /// Slot i+1 holds the manifest of sample i, matched by file name; with one manifest every
        /// sample gets it and slot 0 holds it too.
        /// </summary>
        public static NexteraManifest[] GetNexteraManifestsBySample(NexteraManifest[] manifests, SampleSheet sheet)
        {
            var result = new NexteraManifest[sheet.Samples.Count + 1];
            if (manifests.Length == 1) result[0] = manifests[0];
            for (int i = 0; i < sheet.Samples.Count; i++)
            {
                if (manifests.Length == 1)
                {
                    result[i + 1] = manifests[0];
                    continue;
                }
                string fileName = Path.GetFileName(sheet.Samples[i].ManifestFileName ?? "");
                foreach (NexteraManifest manifest in manifests)
                {
                    if (manifest.Name == fileName)
                    {
                        result[i + 1] = manifest;
                        break;
                    }
                }
                if (result[i + 1] == null)
                    throw new ApplicationException(string.Format("Error in sample sheet: Invalid manifest file for sample {0}", i + 1));
            }
            return result;
        }

        /// <summary>
        /// A targeted region, 1-based and inclusive; the probe lengths are the bases at each end
        /// covered by the capture probes.
        /// </summary>
        public class ManifestRegion
        {
            public string Chromosome;
            public int Start;
            public int End;
            public int StartProbeLength;
            public int EndProbeLength;
        }
    }
}
