/*
 * Measures GC bias by comparing the GC-content distribution of reads with that of fixed-length
 * windows of the reference. Both distributions are histograms over 0 to 100 percent in 5 percent
 * bins. The reference histogram is filled by UpdateHistogramWithSequence or
 * AddToReferenceHistogram, and the read histogram by AddRead. Per-process copies made with the
 * copy constructor share the reference histogram, start with an empty read histogram and are
 * folded back with AggregateFromProcess. CalculateGCBiasMetric then stores the summed frequency
 * difference, which GenerateGCBiasPlot shows in its title beside both normalized curves.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Ralnedex.Common;
using ProtoBuf;
using SequencingFiles;
using Isis.Shared;
using BamAlignment = SequencingFiles.BamAlignment;

namespace Ralnedex.SecondaryAnalysis
{
    [Serializable]
    [ProtoContract]
    public class GCBias
    {
        /// <summary>
        /// With the default range and width this is 20 bins.
        /// </summary>
        [ProtoMember(5)]
        private readonly int _numberOfBins;
        [ProtoMember(6)]
        private readonly int[] _referenceHistogram;
        [ProtoMember(1)]
        private readonly int _readLength;
        [ProtoMember(3)]
        private readonly float _binMin = 0;
        [ProtoMember(2)]
        private readonly float _binMax = 100;
        [ProtoMember(4)]
        private readonly float _binWidth = 5;
        [ProtoMember(7)]
        private readonly int _samplesPerBin = 1000;
        [ProtoMember(9)]
        private int[] _histogram;
        [ProtoMember(10)]
        private int _numberOfHistogramSamples;
        [ProtoMember(11)]
        private int _numberOfReferenceSamples;
        [ProtoMember(12)]
        private GenomeMetadata.SequenceMetadata _sequenceMetadata;
        /// <summary>
        /// Stays -1 until CalculateGCBiasMetric runs, so the plot title shows -1.00 if the plot is
        /// drawn first.
        /// </summary>
        [ProtoMember(8)]
        private float _gcBiasMetric = -1;

        public GCBias(GenomeMetadata.SequenceMetadata sequenceMetadata, int readLength)
        {
            // (100 - 0) / 5 = 20 bins, each covering a 5 percent span of GC content.
            _numberOfBins = (int)Math.Ceiling((_binMax - _binMin)/_binWidth);
            _sequenceMetadata = sequenceMetadata;
            _histogram = new int[_numberOfBins];
            _referenceHistogram = new int[_numberOfBins];
            _readLength = readLength;
        }

        public GCBias(){}

        /// <summary>
        /// Makes a worker copy that shares the reference histogram array and its sample count, with
        /// the read histogram and its count starting at zero.
        /// </summary>
        public GCBias(GCBias original)
        {
            _referenceHistogram = original._referenceHistogram;
            _sequenceMetadata = original._sequenceMetadata;
            _binWidth = original._binWidth;
            _binMin = original._binMin;
            _binMax = original._binMax;
            _numberOfBins = original._numberOfBins;
            _samplesPerBin = original._samplesPerBin;
            _numberOfReferenceSamples = original._numberOfReferenceSamples;
            _numberOfHistogramSamples = 0;
            _histogram = new int[_numberOfBins];
        }

        /// <summary>
        /// Merges a worker's read histogram and sample count into this one; a null argument is
        /// ignored.
        /// </summary>
        public void AggregateFromProcess(GCBias gcBias)
        {
            if (gcBias == null)
                return;
            // A copy made by the copy constructor shares this exact reference array, and adding it
            // into itself would double every count, so the reference counts are merged only when
            // the arrays differ.
            if (!ReferenceEquals(this._referenceHistogram, gcBias._referenceHistogram))
            {
                SampleStatistics.AggregateCounts(this._referenceHistogram, gcBias._referenceHistogram);
                System.Threading.Interlocked.Add(ref this._numberOfReferenceSamples, gcBias._numberOfReferenceSamples);
            }
            SampleStatistics.AggregateCounts(this._histogram, gcBias._histogram);
            // The reference histogram and its count are summed only when the array is not shared.
            System.Threading.Interlocked.Add(ref this._numberOfHistogramSamples, gcBias._numberOfHistogramSamples);
        }

        public GenomeMetadata.SequenceMetadata SequenceMetadata { get { return _sequenceMetadata;}}
        public float GCBiasMetric {get{ return _gcBiasMetric;}}

        /// <summary>
        /// Fills the reference histogram from windows of readLength bases that start at 0, step,
        /// 2*step and so on, while the start is below the sequence length minus readLength. A
        /// larger step samples fewer windows.
        /// </summary>
        public void UpdateHistogramWithSequence(string sequence, int step)
        {
            for (int i = 0; i < sequence.Length - _readLength; i += step)
            {
                int counter = 0;
                for (int j = i; j < i + _readLength; j++)
                {
                    // Reference GC is counted in both upper and lower case.
                    if (sequence[j] == 'G' || sequence[j] == 'C' || sequence[j] == 'g' || sequence[j] == 'c')
                        counter++;
                }
                // For example, 43 G or C bases in a 100-base window give 43 percent, which falls
                // in bin round((43 + 2.5) / 5) = round(9.1) = 9.
                float gcPercentage = 100.0f * counter/_readLength;

                AddToHistogram(gcPercentage, _referenceHistogram, ref _numberOfReferenceSamples);
            }
        }

        /// <summary>
        /// Draws the read histogram in red and the reference histogram in green, each divided by
        /// its own sample count so both curves are frequencies. The relative path is returned even
        /// when plotting is switched off.
        /// </summary>
        public void GenerateGCBiasPlot(string saveStub, string analysisFolder, out string resultPath)
        {
            string plotsFolder = Path.Combine(analysisFolder, "Plots");
            if (!Directory.Exists(plotsFolder))
                Directory.CreateDirectory(plotsFolder);

            string prefix = Path.GetFileName(saveStub);
            string gcBiasSavePath = Path.Combine(plotsFolder, string.Format("{0}_GCBias.png", prefix));
            resultPath = Path.Combine("Plots", string.Format("{0}_GCBias.png", prefix));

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
            plot.Title = string.Format("GC Bias for {0}: {1:F2}", prefix, GCBiasMetric);
            plot.YLabel = "Frequency";
            GraphPointSet pointSet = new GraphPointSet(plot, Color.Red);
            pointSet.DotWidth = 1;
            pointSet.LinkDots = true;
            for (int i = 0; i < _histogram.Length; i++)
            {
                // x is the bin index times the 5 percent width, so bin 9 is plotted at 45.
                float x = i * _binWidth;
                float y = (float)_histogram[i] / _numberOfHistogramSamples;
                pointSet.AddPoint(new PointF(x, y), i);
            }
            GraphPointSet refPointSet = new GraphPointSet(plot, Color.Green);
            refPointSet.DotWidth = 1;
            refPointSet.LinkDots = true;
            for (int j = 0; j < _referenceHistogram.Length; j++)
            {
                float xRef = j * _binWidth;
                float yRef = (float)_referenceHistogram[j] / _numberOfReferenceSamples;
                refPointSet.AddPoint(new PointF(xRef, yRef), j);
            }

            plot.AutoScaleAxes();

            lock (SimplePlot.PlotLock)
            {
                using (Bitmap fullBitmap = plot.DrawToBitmap())
                {
                    using (Bitmap newBitmap = new Bitmap(width, height))
                    {
                        using (Graphics g = Graphics.FromImage(newBitmap))
                        {
                            g.DrawImage(fullBitmap, new Rectangle(0, 0, fullBitmap.Width, fullBitmap.Height));
                        }

                        // Only the save step is guarded: a failed write is logged, and resultPath
                        // still names the missing file.
                        try
                        {
                            newBitmap.Save(gcBiasSavePath, ImageFormat.Png);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Error saving bitmap " + gcBiasSavePath + ": " + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the absolute differences between read and reference frequencies across all bins.
        /// For example, read frequencies 0.6 and 0.4 against reference frequencies 0.5 and 0.5 give
        /// 0.1 + 0.1 = 0.2. With no read samples the result is 0. The value is stored for the plot
        /// title.
        /// </summary>
        public float CalculateGCBiasMetric()
        {
            float gCBiasMetric = 0;
            if (_numberOfHistogramSamples != 0)
            {
                gCBiasMetric = 0;
                for (int i = 0; i < _histogram.Length; i++)
                {
                    gCBiasMetric += (float)Math.Abs((1.0 * _histogram[i] / _numberOfHistogramSamples) -
                           (1.0 * _referenceHistogram[i] / _numberOfReferenceSamples));
                }
            }
            _gcBiasMetric = gCBiasMetric;
            return gCBiasMetric;
        }

        /// <summary>
        /// Adds one precomputed GC percentage to the reference histogram; out-of-range values
        /// change neither the bins nor the sample count.
        /// </summary>
        public void AddToReferenceHistogram(float value)
        {
            int position = (int)Math.Round(((value - _binMin + (_binWidth * 0.5f)) / _binWidth));
            if (position >= 0 && position < _histogram.Length)
            {
                _referenceHistogram[position]++;
                _numberOfReferenceSamples++;
            }
        }

        /// <summary>
        /// Bins a GC percentage by rounding (value + half a bin) / width, so 43 percent maps to bin
        /// 9, and values outside the bins are not placed in the histogram.
        /// </summary>
        private void AddToHistogram(float value, int[] histogram, ref int samples)
        {
            int position = (int)Math.Round(((value - _binMin + (_binWidth * 0.5f)) / _binWidth));
            if (position >= 0 && position < histogram.Length)
            {
                histogram[position]++;
            }
            // The sample count rises for every value offered, including out-of-range ones, so
            // frequencies are divided by all samples seen.
            samples++;
        }

        /// <summary>
        /// Counts only upper-case G and C in the read's bases and adds the resulting percentage to
        /// the read histogram.
        /// </summary>
        internal void AddRead(BamAlignment record)
        {
            int counter = 0;
            float gcPercentage = -1;
            if (record.Bases.Length > 0)
            {
                for (int i = 0; i < record.Bases.Length; i++)
                {
                    if (record.Bases[i] == 'G' || record.Bases[i] == 'C')
                        counter++;
                }
                gcPercentage = 100f * counter / record.Bases.Length;
            }
            AddToHistogram(gcPercentage, _histogram, ref _numberOfHistogramSamples);
        }

        /// <summary>
        /// Resets only the read histogram and its count; the shared reference histogram is kept.
        /// </summary>
        internal void Clear()
        {
            _numberOfHistogramSamples = 0;
            _histogram = new int[_numberOfBins];
        }
    }
}
