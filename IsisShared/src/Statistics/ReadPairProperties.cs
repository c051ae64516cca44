using System;
using System.IO;
using System.Xml.Serialization;

namespace Isis.Shared
{
    /// <summary>
    /// Paired-end statistics of a set of tiles, as the aligner writes them to
    /// *.PairStatistics.xml: insert sizes, pair orientations and pair counts.
    /// </summary>
    [Serializable]
    public class ReadPairProperties
    {
        /// <summary>
        /// Name of the run-wide summary written in the alignment folder.
        /// </summary>
        public const string SummaryPairedEndFile = "Summary.PairedEnd.xml";

        public int GenomeNumber;
        public string ControlParametersUsed;
        public int Length;
        public InsertSizeStatistics InsertSize = new InsertSizeStatistics();
        public OrientationStatistics Orientation = new OrientationStatistics();
        public PairCounts Pairs = new PairCounts();
        public ReadCounts Reads = new ReadCounts();

        public void Serialize(string path)
        {
            var serializer = new XmlSerializer(typeof(ReadPairProperties));
            using (var writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Null when the file is missing or cannot be read.
        /// </summary>
        public static ReadPairProperties Deserialize(string path)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(ReadPairProperties));
                using (var reader = new StreamReader(path))
                {
                    return (ReadPairProperties)serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        [Serializable]
        public class InsertSizeStatistics
        {
            public double Median;
            public double Min;
            public double Max;
            public double LowSD;
            public double HighSD;
        }

        /// <summary>
        /// Pair counts by relative orientation of the reads (F/R, plus/minus), and the share in the
        /// nominal orientation.
        /// </summary>
        [Serializable]
        public class OrientationStatistics
        {
            public string Nominal;
            public int Fm;
            public int Fp;
            public int Rm;
            public int Rp;
            public double NominalOrientationPercent;
            public int NominalOrientationButLargeInsert;
            public double NominalOrientationButLargeInsertPercent;
            public int NominalOrientationButSmallInsert;
            public double NominalOrientationButSmallInsertPercent;
        }

        [Serializable]
        public class PairCounts
        {
            public int ClustersTotal;
            public int ClustersPassedFiltering;
            public int ClustersUsedToComputeInsert;
            public double InitialUniquePairsPercent;
        }

        [Serializable]
        public class ReadCounts
        {
            public Read1Counts Read1SingleAlignmentFound = new Read1Counts();

            [Serializable]
            public class Read1Counts
            {
                public Read2Counts Read2SingleAlignmentFound = new Read2Counts();
            }

            [Serializable]
            public class Read2Counts
            {
                public int UniquePairedAlignment;
            }
        }
    }
}
