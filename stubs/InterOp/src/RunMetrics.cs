// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using InterOp.Model.Metrics;

namespace InterOp.Model
{
    /// <summary>
    /// Everything loaded from one run folder.
    /// </summary>
    public class RunMetrics
    {
        internal RunMetrics()
        {
            Run = new RunParameters();
            TileMetricData = new TileMetrics();
            CorrectedIntensityData = new CorrectedIntensityMetrics();
            IndexMetricData = new IndexMetrics();
            ExtractionData = new List<ExtractionMetric>();
            ErrorData = new List<ErrorMetric>();
            QData = new List<QMetric>();
        }

        /// <summary>The reads of RunInfo.xml.</summary>
        public RunParameters Run { get; internal set; }

        /// <summary>TileMetricsOut.bin.</summary>
        public TileMetrics TileMetricData { get; private set; }

        /// <summary>CorrectedIntMetricsOut.bin.</summary>
        public CorrectedIntensityMetrics CorrectedIntensityData { get; private set; }

        /// <summary>IndexMetricsOut.bin.</summary>
        public IndexMetrics IndexMetricData { get; private set; }

        internal List<ExtractionMetric> ExtractionData { get; private set; }

        internal List<ErrorMetric> ErrorData { get; private set; }

        internal List<QMetric> QData { get; private set; }
    }

    /// <summary>
    /// The run's read structure, from RunInfo.xml.
    /// </summary>
    public class RunParameters
    {
        internal RunParameters()
        {
            Reads = new List<Read>();
        }

        public List<Read> Reads { get; private set; }

        /// <summary>
        /// Reads the Read elements of RunInfo.xml: Number, NumCycles and IsIndexedRead (Y/N). Cycles
        /// are numbered from 1 across the reads in order.
        /// </summary>
        internal static RunParameters Load(string runInfoPath)
        {
            var run = new RunParameters();
            if (!File.Exists(runInfoPath))
            {
                return run;
            }
            var document = new XmlDocument();
            document.Load(runInfoPath);
            int nextCycle = 1;
            foreach (XmlElement element in document.SelectNodes("//Reads/Read"))
            {
                var read = new Read();
                read.Number = element.HasAttribute("Number") ? int.Parse(element.GetAttribute("Number")) : run.Reads.Count + 1;
                read.FirstCycle = nextCycle;
                read.LastCycle = nextCycle + int.Parse(element.GetAttribute("NumCycles")) - 1;
                read.IsIndexed = element.GetAttribute("IsIndexedRead").Equals("Y", StringComparison.OrdinalIgnoreCase);
                nextCycle = read.LastCycle + 1;
                run.Reads.Add(read);
            }
            return run;
        }
    }

    /// <summary>
    /// One read of the run and the cycles it spans.
    /// </summary>
    public class Read
    {
        internal Read()
        {
        }

        public int Number { get; internal set; }

        public int LastCycle { get; internal set; }

        public bool IsIndexed { get; internal set; }

        internal int FirstCycle { get; set; }
    }
}
