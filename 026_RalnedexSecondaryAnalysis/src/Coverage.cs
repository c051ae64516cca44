/*
 * Builds per-position read coverage, mismatch counts and summed base qualities over one reference
 * sequence, or over an amplicon pseudogenome when a manifest is given, and reports them as plots,
 * a CSV data file and descriptive statistics. A constructor fixes the array length and bin size.
 * AddRead is then called once per aligned read. Partial objects from parallel work are merged with
 * AggregateFromProcess, and the reporting methods read the finished arrays. Sequences longer than
 * one million bases are downsampled into bins so each array has at most a million entries, and
 * reported counts are divided back by the bin size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Ralnedex.Common;

using Isis.Shared;
using ProtoBuf;
using SequencingFiles;
using BamAlignment = SequencingFiles.BamAlignment;

namespace Ralnedex.SecondaryAnalysis
{
    [Serializable]
    [ProtoContract]
    public class Coverage
    {
        // Controls the amount of downsampling in reporting
        [ProtoMember(2)]
        private readonly int _binSize = 1;
        /// <summary>
        /// Starts as the one-million cap on array length; each sized constructor overwrites it with
        /// the actual number of entries, so afterwards it is the length of all three arrays.
        /// </summary>
        [ProtoMember(3)]
        private readonly long _maxCoverageLength = 1000000;
        [ProtoMember(1)]
        private readonly AmpliconManifest _manifest;
        [ProtoMember(4)]
        private readonly long _sequenceLength;
        /// <summary>
        /// Holds the running sum of base qualities per bin, not an average; SaveDataAccessFile
        /// divides it by the coverage count to get the mean quality.
        /// </summary>
        [ProtoMember(5)]
        private float[] _averageQScore;
        [ProtoMember(6)]
        private bool _circular;
        /// <summary>
        /// Counts bases that land in each bin; with a bin size above one, each entry sums several
        /// reference positions.
        /// </summary>
        [ProtoMember(7)]
        private float[] _coverageCount;
        /// <summary>
        /// Counts, per bin, only the bases that the caller's errorFlags marked.
        /// </summary>
        [ProtoMember(8)]
        private float[] _errorCoverageCount;

        //***** The important thing to note for knowing whether you are doing amplicon or WGS:
        //***** the presence of an amplicon manifest is what determines this.

        public AmpliconManifest Manifest
        {
            get { return _manifest; } 
        }

        public long MaxCoverageLength { get { return _maxCoverageLength; } }

        /// <summary>
        /// Parameterless constructor used by the serializers; it leaves every array null.
        /// </summary>
        public Coverage() { }

        public Coverage(long sequenceLength, bool circular)
        {
            _circular = circular;
            _sequenceLength = sequenceLength;
            // Worked example: a 2,500,000-base sequence gives bin size ceil(2.5) = 3 and 2,500,000
            // / 3 = 833,333 entries, while a 500-base sequence keeps bin size 1 and 500 entries.
            if ((_sequenceLength) > _maxCoverageLength)
            {
                _binSize = (int)Math.Ceiling((float)_sequenceLength / (float)_maxCoverageLength);
                _maxCoverageLength = (_sequenceLength / _binSize);
            }
            else
            {
                _maxCoverageLength = (sequenceLength);
            }
            _coverageCount = new float[_maxCoverageLength];
            _errorCoverageCount = new float[_maxCoverageLength];
            _averageQScore = new float[_maxCoverageLength];
        }
        
        /// <summary>
        /// Amplicon mode: one entry per pseudogenome base with no binning, so the bin size stays 1
        /// and the sequence is never treated as circular.
        /// </summary>
        public Coverage(AmpliconManifest manifest)
        {
            _circular = false;
            _sequenceLength = manifest.PseudogenomeLength;
            _maxCoverageLength = _sequenceLength;
            _coverageCount = new float[_maxCoverageLength];
            _errorCoverageCount = new float[_maxCoverageLength];
            _averageQScore = new float[_maxCoverageLength];
            _manifest = manifest;
        }

        public int BinSize { get { return _binSize; } }

        /// <summary>
        /// Adds a partial result from another worker into this one; a null partial is ignored. The
        /// partial should share this object's length and binning so its arrays describe the same
        /// positions.
        /// </summary>
        public void AggregateFromProcess(Coverage partialCoverage)
        {

            if (partialCoverage == null)
                return;
            SampleStatistics.AggregateCounts(this._averageQScore, partialCoverage._averageQScore);
            SampleStatistics.AggregateCounts(this._coverageCount, partialCoverage._coverageCount);
            SampleStatistics.AggregateCounts(this._errorCoverageCount, partialCoverage._errorCoverageCount);
        }

        /// <summary>
        /// Adds one aligned read. Each base whose cycleToPosition entry is above zero is read as a
        /// 1-based reference position and placed in a bin. That bin's coverage goes up by one and
        /// the base quality is added to it; when errorFlags marks the base, the mismatch count goes
        /// up as well. cycleToPosition, errorFlags and Qualities must cover every index the loops
        /// reach, and clipped bases at either end are skipped.
        /// </summary>
        public void AddRead(BamAlignment read, string chromosome, bool[] errorFlags, int[] cycleToPosition, int clippedPrefix, int clippedSuffix)
        {
            int pos = read.Position;
            int offset = 0;
            if (_manifest != null)
            {
                // Manifest keys join chromosome and read start as "chrom:pos"; the mapped value is
                // the read start's position in the pseudogenome.
                string key = chromosome + ":" + read.Position.ToString();
                if (!_manifest.PositionMapping.ContainsKey(key))
                {
                    System.Console.WriteLine("* Unexpected mapping position: {0}", key);
                    // A read whose start has no manifest entry is logged and contributes nothing.
                    return;
                }
                // Every base of the read is shifted by the same offset; for example, a read at
                // 1000 mapped to 250 gives offset -750, so a base at position 1003 lands in entry
                // (1003 - 1 - 750) = 252.
                offset = _manifest.PositionMapping[key] - pos;
                pos = _manifest.PositionMapping[key];
            }

            if (!read.IsReverseStrand())
            {
                // Forward strand: cycles from clippedPrefix up to, but not including, Length -
                // clippedSuffix are counted, and the quality is taken at the same index.
                for (int i = clippedPrefix; i < read.Bases.Length-clippedSuffix; i++)
                {
                    if (cycleToPosition[i] > 0)
                    {
                        // Converts the 1-based position to a 0-based bin; with bin size 3,
                        // position 101 gives (100 + 0) / 3 = 33.
                        int counter = (cycleToPosition[i] - 1 + offset) / _binSize;
                        // Positions that fall before the start or past the last entry, for example
                        // after a negative manifest offset, are dropped without error.
                        if (counter >= 0 && counter < _maxCoverageLength)
                        {
                            _coverageCount[counter]++;
                            _averageQScore[counter] += read.Qualities[i];
                            if (errorFlags[i])
                                _errorCoverageCount[counter]++;
                        }
                    }
                }
            }
            else
            {
                // Reverse strand: the clip counts swap ends, and the quality is read from the
                // mirrored index Length - i - 1, so with 100 bases i = 5 uses quality 94.
                for (int i = clippedSuffix; i < read.Bases.Length - clippedPrefix; i++)
                {
                    if (cycleToPosition[i] > 0)
                    {
                        int counter = (cycleToPosition[i] - 1 + offset) / _binSize;
                        if (counter >= 0 && counter < _maxCoverageLength)
                        {
                            _coverageCount[counter]++;
                            _averageQScore[counter] += read.Qualities[read.Bases.Length - i - 1];
                            if (errorFlags[i])
                                _errorCoverageCount[counter]++;
                        }
                    }
                }
            }
        }

        public void GenerateCoveragePlot(string saveStub, string analysisFolder, out string resultPath)
        {
            GeneratePlot(saveStub, analysisFolder, "Coverage", _coverageCount, out resultPath);
        }

        public void GenerateErrorCoveragePlot(string saveStub, string analysisFolder, out string resultPath)
        {
            GeneratePlot(saveStub, analysisFolder, "Mismatch", _errorCoverageCount, out resultPath);
        }

        /// <summary>
        /// Reduces an array to about 500 plot points by averaging consecutive groups of entries,
        /// then hands x and y arrays to the static plotter. Null data leaves resultPath null.
        /// </summary>
        private void GeneratePlot(string saveStub, string analysisFolder, string titleName, float[] values,
                                  out string resultPath)
        {
            resultPath = null;
            if (values == null)
                return;

            // Plot should have ~<500 bins
            int everyN = values.Length / 500;
            if (everyN < 1) everyN = 1;

            // Worked example: 833,333 entries give everyN = 1666, which makes 500 full groups plus
            // a remainder of 333, so 501 points; arrays under 1000 entries keep everyN = 1 and
            // plot every entry.
            int length = (values.Length/everyN);
            if (values.Length % everyN != 0) length++;

            float[] xValues = new float[length];
            float[] yValues = new float[length];

            int index = 0;
            for (int i = 0; i < values.Length;)
            {
                // Each point's x is the genomic start of its first entry, the entry index times
                // the bin size.
                xValues[index] = i * _binSize;
                if (everyN == 1)
                {
                    yValues[index] = values[i]/_binSize;
                }
                else
                {
                    // Math.Min stops the last, shorter group at the array end, and divider counts
                    // only the entries that were actually summed.
                    int baseCount = Math.Min(values.Length, i + everyN);
                    int divider = 0;
                    float value = 0;
                    for (int j = i; j < baseCount; j++)
                    {
                        divider++;
                        value += values[j];
                    }
                    // The group total is divided by the number of bins summed and by bin size,
                    // so grouped points show averages.
                    yValues[index] = value/divider/_binSize;
                }

                i += everyN;
                index++;
            }

            GeneratePlot(saveStub, analysisFolder, titleName, xValues, yValues, "Position", "Counts", out resultPath, false, Color.Red, 0);
        }

        /// <summary>
        /// Writes a PNG line or bar plot to "Plots" under analysisFolder, named "&lt;stub file
        /// name&gt;_&lt;title&gt;.png", and returns its path relative to analysisFolder. maxY of 0
        /// means the axes are scaled automatically.
        /// </summary>
        public static void GeneratePlot(string saveStub, string analysisFolder, string titleName, float[] xValues, float[] yValues, 
            string xLabel, string yLabel, out string resultingFilePath, bool useBars, Color plotColor, float maxY)
        {
            string plotsFolder = Path.Combine(analysisFolder, "Plots");
            if (!Directory.Exists(plotsFolder))
                Directory.CreateDirectory(plotsFolder);
            string prefix = Path.GetFileName(saveStub);
            string coveragePlotSavePath = Path.Combine(plotsFolder, string.Format("{0}_{1}.png", prefix, titleName));
            // The relative path is assigned before any early return, so callers get it even when
            // empty data or the configuration switch means no image is written.
            resultingFilePath = Path.Combine("Plots", string.Format("{0}_{1}.png", prefix, titleName));

            if (xValues == null || xValues.Length == 0 || yValues == null || yValues.Length == 0)
                return;

            if (IsisConfiguration.GetConfiguration().DisablePlotGeneration)
            {
                return;
            }

            // Create SimplePlot with Size
            int width = 500 + 4;
            int height = 350 + 10;

            SimplePlot plot = new SimplePlot(width, height);
            plot.ShowGridLines = false;
            plot.ShowXTickLabels = true;
            plot.Title = string.Format("{0} for {1}", titleName, prefix);
            plot.XLabel = xLabel;
            plot.YLabel = yLabel;

            GraphPointSet pointSet = new GraphPointSet(plot, plotColor);
            pointSet.DotWidth = 1;
            pointSet.LinkDots = true;
            pointSet.DrawBars = useBars;
            for (int i = 0; i < yValues.Length; i++)
            {
                float x;
                if (xValues == null)
                    x = i + 1;
                else
                    x = xValues[i];

                pointSet.AddPoint(new PointF(x, yValues[i]), i);
            }

            // A nonzero maxY fixes the y axis at 0..maxY and the x axis from the first to the last
            // x value.
            if (maxY == 0)
                plot.AutoScaleAxes();
            else
                plot.SetUpAxes(xValues[0], xValues[xValues.Length-1], 0, maxY);

            try
            {
                // The shared static PlotLock lets only one thread draw under it at a time, here
                // and in the GC-bias plot.
                lock (SimplePlot.PlotLock)
                {
                    using (Bitmap fullBitmap = plot.DrawToBitmap())
                    {
                        // Copies the drawn image at its own size onto a fresh width x height
                        // bitmap, so the saved PNG always has exactly those dimensions.
                        using (Bitmap newBitmap = new Bitmap(width, height))
                        {
                            using (Graphics g = Graphics.FromImage(newBitmap))
                            {
                                g.DrawImage(fullBitmap, new Rectangle(0, 0, fullBitmap.Width, fullBitmap.Height));
                            }
                            newBitmap.Save(coveragePlotSavePath, ImageFormat.Png);
                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in GDI Code for " + resultingFilePath + " " + e.Message);
                // On a drawing or save failure the returned path is replaced by the exception
                // message, so callers receive text instead of a file path.
                resultingFilePath = e.Message;
            }

        }


        /// <summary>
        /// Passes the raw per-bin sums together with the bin size to DescriptiveStats.
        /// </summary>
        public DescriptiveStats GetCoverageStats()
        {
            return new DescriptiveStats(_coverageCount, _binSize);
        }

        public DescriptiveStats GetErrorStats()
        {
            return new DescriptiveStats(_errorCoverageCount, _binSize);
        }

        /// <summary>
        /// Writes one CSV row per entry with four values: bin start position, coverage per base,
        /// mismatches per base, and mean base quality.
        /// </summary>
        public void SaveDataAccessFile(string fileName)
        {
            DataAccessFile file = new DataAccessFile(fileName, DataAccessFileType.Csv);

            // The outer array takes its size from the file's column count, and the code fills only
            // indices 0 to 3.
            float[][] allData = new float[file.Columns.Count][];
            float[] position = new float[_maxCoverageLength];
            for (int i = 0; i < _maxCoverageLength; i++)
                position[i] = i*_binSize;
            allData[0] = position;

            float[] counts = new float[_maxCoverageLength];
            for (int i = 0; i < _maxCoverageLength; i++)
                counts[i] = _coverageCount[i]/_binSize;
            allData[1] = counts;

            float[] mismatch = new float[_maxCoverageLength];
            for (int i = 0; i < _maxCoverageLength; i++)
                mismatch[i] = _errorCoverageCount[i]/_binSize;
            allData[2] = mismatch;

            float[] mapQ = new float[_maxCoverageLength];
            for (int i = 0; i < _maxCoverageLength; i++)
            {
                // Bins with no coverage keep a mean quality of 0 instead of dividing by zero.
                if (_coverageCount[i] > 0)
                    mapQ[i] = _averageQScore[i]/_coverageCount[i];
            }
            allData[3] = mapQ;

            file.SaveData(allData);
        }

        /// <summary>
        /// Zeroes all counts by allocating new arrays of the same length; the bin size, manifest
        /// and sequence length are kept.
        /// </summary>
        internal void Clear()
        {
            _coverageCount = new float[_maxCoverageLength];
            _errorCoverageCount = new float[_maxCoverageLength];
            _averageQScore = new float[_maxCoverageLength];
        }
    }
}
