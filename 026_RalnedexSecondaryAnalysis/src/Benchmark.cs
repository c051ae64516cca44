using System;
using System.Diagnostics;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Wall-clock timer started when it is made.
    /// </summary>
    public class Benchmark
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        /// <summary>
        /// Elapsed time as h:mm:ss.fff.
        /// </summary>
        public string GetElapsedTime()
        {
            var elapsed = _watch.Elapsed;
            return string.Format("{0}:{1:00}:{2:00}.{3:000}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds);
        }

        /// <summary>
        /// Elapsed time and the rate of the iterations done in it, e.g. "0:00:02.000 (500.0 reads/s)".
        /// </summary>
        public string GetElapsedIterationTime(long iterations, string unit)
        {
            var seconds = _watch.Elapsed.TotalSeconds;
            return string.Format("{0} ({1:0.0} {2}/s)", GetElapsedTime(), seconds > 0 ? iterations / seconds : 0, unit);
        }
    }
}
