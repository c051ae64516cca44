/*
 * Estimates the bytes an analysis needs from cluster, tile and cycle counts. The parameterless
 * constructor sets default sizes and factors, and the other constructor chains to it before
 * overwriting every one.
 */
using System;

namespace ModuleCommon
{
    public class DiskSpaceCalculator
    {
        public long BytesPerBaseCall { get; set; }

        public long BytesPerThumbnailImage { get; set; }

        public long BytesForClusterLocation { get; set; }

        public long BytesForFilterFiles { get; set; }

        public decimal FudgeFactor { get; set; }

        public decimal DataMultiplier { get; set; }

        public decimal BclCompressionFactor { get; set; }

        public int NumberOfChannels { get; set; }

        public DiskSpaceCalculator()
        {
            BytesPerBaseCall = 1;
            BytesPerThumbnailImage = 100 * 1024; // 100k
            BytesForClusterLocation = 8; // 2 floats
            BytesForFilterFiles = 4; // 4 bytes per filter file
            FudgeFactor = 1.1m;
            DataMultiplier = 2.0m;
            NumberOfChannels = 2;
            BclCompressionFactor = 0.5m;
        }

        public DiskSpaceCalculator(long bytesPerBaseCall, long bytesPerThumbnail, long bytesForClusetrLocation, long bytesForFilterFiles, decimal fudgeFactor = 1.1m, decimal dataMulitplier = 2.0m, int numberOfChannels = 2, decimal bclCompressionFactor = 0.5m)
            : this()
        {
            BytesPerBaseCall = bytesPerBaseCall;
            BytesPerThumbnailImage = bytesPerThumbnail;
            BytesForClusterLocation = bytesForClusetrLocation;
            BytesForFilterFiles = bytesForFilterFiles;
            FudgeFactor = fudgeFactor;
            DataMultiplier = dataMulitplier;
            NumberOfChannels = numberOfChannels;
            BclCompressionFactor = bclCompressionFactor;
        }

        public long GetAnalysisDiskSpace(long maxClustersPerTile, int numberOfTiles, int totalCycles)
        {
            // Multiplies clusters per tile, bytes per base call, cycles and tiles, then scales by
            // the compression, fudge and data factors and rounds up. With defaults, 1000 clusters,
            // 10 tiles and 100 cycles give 1,000,000 × 0.5 × 1.1 × 2 = 1,100,000 bytes.
            return (long)Math.Ceiling((maxClustersPerTile * BytesPerBaseCall) * totalCycles * numberOfTiles * BclCompressionFactor * FudgeFactor * DataMultiplier);
        }
    }
}
