using System;
using System.Collections.Generic;
using System.Linq;

namespace Isis.Shared
{
    /// <summary>
    /// The statistics a workflow saves for a run: per sample and chromosome (Samples), per sample
    /// (OverallSamples), and for the run.
    /// </summary>
    [Serializable]
    public class WorkflowStatistics
    {
        public DateTime StartTime;
        public DateTime CompletionTime;
        public RunStatistics RunStats;
        public List<SampleStatistics> Samples = new List<SampleStatistics>();
        public List<SummarizedSampleStatistics> OverallSamples = new List<SummarizedSampleStatistics>();
        public List<ReadPairProperties> PairedEndByGenome;

        public WorkflowStatistics()
        {
        }

        public WorkflowStatistics(int numberOfReads)
        {
            RunStats = new RunStatistics(numberOfReads);
        }

        /// <summary>
        /// The per-chromosome records of one sample, in order.
        /// </summary>
        public IEnumerable<SampleStatistics> GetSampleStatistics(int sampleNumber)
        {
            return Samples.Where(s => s.SampleNumber == sampleNumber).ToList();
        }

        /// <summary>
        /// Drops the records of reads placed on no chromosome; they only carry counts that are
        /// already in the sample totals.
        /// </summary>
        public void CleanDummyChromosomeStatsRecords()
        {
            Samples.RemoveAll(s => s.Chromosome == null);
        }
    }

    /// <summary>
    /// Statistics of an amplicon run, saved as AmpliconRunStatistics.xml.
    /// </summary>
    [Serializable]
    public class StatisticsAmplicon : WorkflowStatistics
    {
        public const string FileName = "AmpliconRunStatistics.xml";

        /// <summary>
        /// Each amplicon summed over the samples that use its manifest.
        /// </summary>
        public List<AmpliconStatistics> Amplicons;
        public List<List<AmpliconStatistics>> AmpliconsBySample;

        public StatisticsAmplicon()
        {
        }

        public StatisticsAmplicon(int numberOfReads) : base(numberOfReads)
        {
        }
    }
}
