using System.Collections.Generic;
using System.IO;

namespace Ralnedex.Common
{
    /// <summary>
    /// A cluster location on a tile, in pixels.
    /// </summary>
    public struct FloatPoint
    {
        /// <summary>
        /// A .clocs bin is a square of 25 pixels; bins run row by row over a 2048-pixel-wide image.
        /// </summary>
        private const int BinSize = 25;
        private const int BinsPerRow = (2048 + BinSize - 1) / BinSize;

        public float X;
        public float Y;

        /// <summary>
        /// Reads a .locs file: a 12-byte header (int 1, float 1.0, uint cluster count), then one
        /// float X, float Y pair per cluster, little-endian.
        /// </summary>
        public static FloatPoint[] LoadLocations(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadInt32();
                reader.ReadSingle();
                var locs = new FloatPoint[reader.ReadUInt32()];
                for (int i = 0; i < locs.Length; i++)
                {
                    locs[i].X = reader.ReadSingle();
                    locs[i].Y = reader.ReadSingle();
                }
                return locs;
            }
        }

        /// <summary>
        /// Reads a .clocs file: a version byte and a uint bin count, then per bin a count byte and
        /// that many (dx, dy) byte pairs in tenths of a pixel from the bin's top-left corner. For
        /// example, bin 83 (second row, second column) with dx 5, dy 250 gives (25.5, 50).
        /// </summary>
        public static FloatPoint[] LoadAndConvertCompressedLocs(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadByte();
                uint binCount = reader.ReadUInt32();
                var locs = new List<FloatPoint>();
                for (int bin = 0; bin < binCount; bin++)
                {
                    float left = bin % BinsPerRow * BinSize;
                    float top = bin / BinsPerRow * BinSize;
                    for (int count = reader.ReadByte(); count > 0; count--)
                    {
                        float x = left + reader.ReadByte() / 10f;
                        locs.Add(new FloatPoint { X = x, Y = top + reader.ReadByte() / 10f });
                    }
                }
                return locs.ToArray();
            }
        }
    }
}
