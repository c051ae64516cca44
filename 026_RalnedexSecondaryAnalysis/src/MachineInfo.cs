using System;
using System.Collections.Generic;
using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Memory and core counts of this machine, read from /proc under Mono on Linux.
    /// </summary>
    public static class MachineInfo
    {
        public static double TotalPhysicalMemoryGB()
        {
            return ReadMemInfoGB("MemTotal:");
        }

        public static double TotalPhysicalAvailableMemoryGB()
        {
            return ReadMemInfoGB("MemAvailable:");
        }

        /// <summary>
        /// Distinct (physical id, core id) pairs of /proc/cpuinfo; the logical processor count
        /// where those are not given.
        /// </summary>
        public static int GetPhysicalProcessorCoreCount()
        {
            var cores = new HashSet<string>();
            if (File.Exists("/proc/cpuinfo"))
            {
                var physicalId = "";
                foreach (var line in File.ReadAllLines("/proc/cpuinfo"))
                {
                    var parts = line.Split(':');
                    if (parts.Length < 2) continue;
                    var key = parts[0].Trim();
                    if (key == "physical id") physicalId = parts[1].Trim();
                    if (key == "core id") cores.Add(physicalId + "/" + parts[1].Trim());
                }
            }
            return cores.Count > 0 ? cores.Count : Environment.ProcessorCount;
        }

        private static double ReadMemInfoGB(string key)
        {
            if (!File.Exists("/proc/meminfo")) return 0;
            foreach (var line in File.ReadAllLines("/proc/meminfo"))
            {
                if (!line.StartsWith(key)) continue;
                var kb = double.Parse(line.Substring(key.Length).Trim().Split(' ')[0]);
                return kb / (1024.0 * 1024.0);
            }
            return 0;
        }
    }
}
