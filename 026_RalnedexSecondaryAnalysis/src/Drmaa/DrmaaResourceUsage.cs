/*
 * Holds a finished job's resource-usage figures as public fields and renders them as a plain-text
 * report. ToString writes sections for durations, timestamps, memory and job info. Duration,
 * timestamp and memory values left at their default are skipped. Priority, exit status and signal
 * are always printed. Two static helpers turn a byte count into a scaled size string and a
 * TimeSpan into a clock-style string.
 */
using System;
using System.Text;

namespace Drmaa
{
    /// <summary>
    /// This class encapsulates the DRMAA attributes that represent resource usage.
    /// </summary>
    internal class DrmaaResourceUsage
    {
        /// <summary>
        /// Divisors are powers of 1024, so "GB" here means 2^30 bytes.
        /// </summary>
        private const double NumBytesIn1GB = 1024.0 * 1024 * 1024;
        private const double NumBytesIn1MB = 1024.0 * 1024;
        private const double NumBytesIn1KB = 1024.0;

        /// <summary>
        /// CPU time
        /// </summary>
        public TimeSpan CpuTime;
        /// <summary>
        /// end time
        /// </summary>
        public DateTime EndTime;
        /// <summary>
        /// exit status
        /// </summary>
        public int ExitStatus;
        /// <summary>
        /// I/O data transferred from/to the storage
        /// </summary>
        public double IoDataTransferredGB;
        /// <summary>
        /// I/O wait time
        /// </summary>
        public TimeSpan IoWaitTime;
        /// <summary>
        /// maximum virtual memory
        /// </summary>
        public double MaximumVirtualMemory;
        /// <summary>
        /// number of page faults and swaps
        /// </summary>
        public int NumPageFaults;
        /// <summary>
        /// number of voluntary context switches (page reclaims)
        /// </summary>
        public int NumPageReclaims;
        /// <summary>
        /// priority when job ran
        /// </summary>
        public double Priority;
        /// <summary>
        /// signal
        /// </summary>
        public int Signal;
        /// <summary>
        /// start time
        /// </summary>
        public DateTime StartTime;
        /// <summary>
        /// submission time
        /// </summary>
        public DateTime SubmissionTime;
        /// <summary>
        /// user time
        /// </summary>
        public TimeSpan UserTime;
        /// <summary>
        /// accumulated virtual memory
        /// </summary>
        public double VirtualMemory;
        /// <summary>
        /// wall clock time
        /// </summary>
        public TimeSpan WallTime;

        /// <summary>
        /// Each header is written even when every value under it is skipped, so a section can
        /// appear empty.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Resource Usage:");
            stringBuilder.AppendLine("===============");
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Time        HH:MM:SS");
            stringBuilder.AppendLine("--------------------");
            // default(TimeSpan) is zero, so a real zero duration is treated the same as an unset
            // one and omitted.
            if (this.CpuTime != default(TimeSpan))
            {
                stringBuilder.AppendFormat("CPU:        {0}\n", GetTimeSpan(this.CpuTime));
            }
            if (this.UserTime != default(TimeSpan))
            {
                stringBuilder.AppendFormat("User:       {0}\n", GetTimeSpan(this.UserTime));
            }
            if (this.WallTime != default(TimeSpan))
            {
                stringBuilder.AppendFormat("Wall:       {0}\n", GetTimeSpan(this.WallTime));
            }
            if (this.IoWaitTime != default(TimeSpan))
            {
                stringBuilder.AppendFormat("I/O Wait:   {0}\n", GetTimeSpan(this.IoWaitTime));
            }
            stringBuilder.AppendLine();
            // An unset DateTime is its minimum value; set timestamps are printed with the default
            // DateTime formatting of the current culture.
            if (this.SubmissionTime != default(DateTime))
            {
                stringBuilder.AppendFormat("Submission: {0}\n", this.SubmissionTime);
            }
            if (this.StartTime != default(DateTime))
            {
                stringBuilder.AppendFormat("Start:      {0}\n", this.StartTime);
            }
            if (this.EndTime != default(DateTime))
            {
                stringBuilder.AppendFormat("End:        {0}\n", this.EndTime);
            }
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Memory:");
            stringBuilder.AppendLine("-------");
            // Memory fields are read as byte counts; zero is taken as unset and left out.
            if (this.VirtualMemory != 0.0)
            {
                stringBuilder.AppendFormat("Virtual:         {0}\n", GetMemoryUsage(this.VirtualMemory));
            }
            if (this.MaximumVirtualMemory != 0.0)
            {
                stringBuilder.AppendFormat("Maximum Virtual: {0}\n", GetMemoryUsage(this.MaximumVirtualMemory));
            }
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Job Info:");
            stringBuilder.AppendLine("---------");
            // These three lines are always written, so zero values still appear.
            stringBuilder.AppendFormat("Priority:    {0}\n", this.Priority);
            stringBuilder.AppendFormat("Exit Status: {0}\n", this.ExitStatus);
            stringBuilder.AppendFormat("Signal:      {0}\n", this.Signal);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the largest unit whose scaled value is strictly above 1, with one decimal place.
        /// For example, 1572864 bytes gives 0.0015 GB, then 1.5 MB, so it returns "1.5 MB".
        /// </summary>
        private static string GetMemoryUsage(double numBytes)
        {
            var gb = numBytes / NumBytesIn1GB;
            // Because the test is strict, exactly 1073741824 bytes is shown as "1024.0 MB", not
            // "1.0 GB".
            if (gb > 1) return string.Format("{0:0.0} GB", gb);

            var mb = numBytes / NumBytesIn1MB;
            if (mb > 1) return string.Format("{0:0.0} MB", mb);

            var kb = numBytes / NumBytesIn1KB;
            if (kb > 1) return string.Format("{0:0.0} KB", kb);

            // Values of 1024 bytes or less, including zero and negatives, end here and are rounded
            // to a whole number of bytes, e.g. 512 gives "512 B".
            return string.Format("{0:0.} B", numBytes);
        }

        /// <summary>
        /// Fractional seconds are dropped, and hours stay in the range 0 to 23 because whole days
        /// are split off.
        /// </summary>
        private static string GetTimeSpan(TimeSpan ts)
        {
            // For example, 26 hours, 5 minutes and 3 seconds gives "01d 02:05:03"; spans under a
            // day omit the day part.
            if (ts.Days > 0)
                return string.Format("{0:D2}d {1:D2}:{2:D2}:{3:D2}", ts.Days, ts.Hours, ts.Minutes, ts.Seconds);
            return string.Format("{0:D2}:{1:D2}:{2:D2}", ts.Hours, ts.Minutes, ts.Seconds);
        }
    }
}
