/*
 * Builds fixed-bin histograms of 16-bit or generic numeric samples and answers approximate
 * percentile queries from them. The non-generic class reads 16-bit data from a pointer with width
 * and height or from an array. The generic class reads an array of any element type and does its
 * type-specific arithmetic through the helper class given as its second type argument, one of
 * those defined at the end. Both constructors copy and sort the data, trim a fraction of outliers
 * from each end to fix the range, map each sample linearly into a bin and store the range.
 * Percentile then sums bin counts from the nearer end and maps the chosen bin back to a value.
 */
using System;
using System.Collections.Generic;
using Ralnedex.Common;

namespace Ralnedex.Image
{
    public class Histogram
    {
        /// <summary>
        /// Width times height is the sample count; the array constructors set width to 1 and height
        /// to the array length.
        /// </summary>
        private readonly Int32 _height;
        private readonly Int32 _numBins;
        private readonly Int32 _width;
        private Int32[] _bins;
        private Single _maxv;
        private Single _minv;
        /// <summary>
        /// Trims 1% of the sorted values from each end when setting the range.
        /// </summary>
        private const Single DefaultOutlierFraction = 0.02f;
        
        // New HistogramClass
        //  User will have to extract array from ImageStruct
        public unsafe Histogram(UInt16* data, Int32 width, Int32 height, Int32 numBins)
        {
            // The pointer must reach at least width times height values; a null pointer leaves
            // every bin at zero and the range at 0.
            _width = width;
            _height = height;
            _numBins = numBins;
            CalculateHistogram(data, DefaultOutlierFraction);
        }

        public unsafe Histogram(UInt16* data, Int32 width, Int32 height, Int32 numBins, Single fractionToRemoveAsOutliers)
        {
            _width = width;
            _height = height;
            _numBins = numBins;
            CalculateHistogram(data, fractionToRemoveAsOutliers);
        }

        /// <summary>
        /// An empty array skips the calculation, leaving Bins null so every Percentile call returns
        /// 0; a null array throws at data.Length.
        /// </summary>
        public unsafe Histogram(UInt16[] data, Int32 numBins)
        {
            _width = 1;
            _height = data.Length;
            _numBins = numBins;
            
            if (data.Length > 0)
            {
                fixed (UInt16* dataPtr = data)
                    CalculateHistogram(dataPtr, DefaultOutlierFraction);
            }
        }

        public unsafe Histogram(UInt16[] data, Int32 numBins, Single fractionToRemoveAsOutliers)
        {
            _width = 1;
            _height = data.Length;
            _numBins = numBins;
            
            if (data.Length > 0)
            {
                fixed (UInt16* dataPtr = data)
                    CalculateHistogram(dataPtr, fractionToRemoveAsOutliers);
            }
        }
            
        public Int32[] Bins
        {
            get { return _bins; }
        }

        public Single MinVal
        {
            get { return _minv; }
        }

        public Single MaxVal
        {
            get { return _maxv; }
        }

        /// <summary>
        /// Bins are allocated before the empty-data check, so with no data Bins still holds numBins
        /// zeros.
        /// </summary>
        private unsafe void CalculateHistogram(UInt16* data, Single fractionToRemoveAsOutliers)
        {
            _bins = new Int32[_numBins];
            Int32 imgLength = _width*_height;
            // Only calculate the histogram if we have data to work on    
            if (imgLength == 0 || (UInt16*)0 == data)
                return;

            Int32 minVal = Int32.MaxValue;
            Int32 maxVal = Int32.MinValue;

            // Find min and max values.
            UInt16[] copyArray = new UInt16[imgLength];
            Int32 i;
            for (i = 0; i < imgLength; i++)
                copyArray[i] = data[i];
            // need to remove outliers - sort the image data
            Array.Sort(copyArray);
            // Above ten values the sorted copy is trimmed by half the fraction at each end: with
            // 20 values and fraction 0.5 the minimum is element 5 and the maximum element 14 plus
            // one. Ten or fewer values use the full range.
            if (imgLength > 10)
            {
                minVal = copyArray[(Int32) (imgLength*(fractionToRemoveAsOutliers/2))];
                // The added one makes the maximum exclusive, so the span is at least one when all
                // kept values are equal; in Int32, 65535 becomes 65536 without wrapping.
                maxVal = copyArray[(Int32) (imgLength*(1 - fractionToRemoveAsOutliers/2)) - 1] + 1;
            }
            else
            {
                minVal = copyArray[0];
                maxVal = copyArray[imgLength - 1] + 1;
            }

            Single division = maxVal - minVal;
            // Avoid divide by zero errors for images with no depth
            if (division == 0.0)
                division = (Single) 1.0;

            // We could do a binary search on the copyArray to see which BIN to add each
            // value to, which would probably be faster for high bin numbers
            for (Int32 pos = 0; pos < imgLength; pos++)
            {
                // Bin the pixel
                Single index = data[pos] - minVal;
                // The offset in the range is scaled onto bins 0 to numBins-1 and rounded to
                // nearest: with range 100 to 200 and 11 bins, 150 gives 0.5*10+0.5 = 5.5, bin 5,
                // and 199 gives 10.4, bin 10.
                index /= division;
                index *= _numBins - 1;
                index += 0.5f;


                Int32 tempIndex = (Int32) index;
                // Adding this back in since it is too expensive to calculate
                // values precisely equal to the min and max and then bounds check
                if (tempIndex < 0)
                    tempIndex = 0;
                // Trimmed outliers land here: values below the minimum give a negative index,
                // those above the maximum one past the last bin, and both are clamped into the end
                // bins.
                if (tempIndex > _numBins - 1)
                    tempIndex = _numBins - 1;
                _bins[tempIndex]++;
            }
                       
            _maxv = maxVal;
            _minv = minVal;
        }

        /// <summary>
        /// Rounds the float percentile to the nearest integer.
        /// </summary>
        public Int32 Percentile(Int32 percent)
        {
            return (Int32) Math.Round(Percentile((Single) percent));
        }

        public Single Percentile(Single percent)
        {
            if (_bins == null)
                return 0.0f;

            int thresholdBin = 0;

            // Up to 50 percent the bins are summed from the low end until they hold that share of
            // the samples; above it, from the high end until they hold the remaining share.
            if (percent <= 50)
            {
                // With 1000 samples and percent 10 the target is 100 samples; percent 0 gives a
                // target of 0, met at bin 0.
                int thresholdPixVal = (int) Math.Round(_width*_height*percent/100.0f);

                int summation = 0;
                for (int i = 0; i < _bins.Length; i++)
                {
                    summation += _bins[i];
                    if (summation >= thresholdPixVal)
                    {
                        thresholdBin = i;
                        break;
                    }
                }
            }
            else
            {
                int thresholdPixVal = (int) Math.Round(_width*_height*(100.0f - percent)/100.0f);

                int summation = 0;
                for (int i = _bins.Length - 1; i >= 0; i--)
                {
                    summation += _bins[i];
                    if (summation >= thresholdPixVal)
                    {
                        thresholdBin = i;
                        break;
                    }
                }
            }

            // Maps the bin back to a value as its fraction of numBins times the range: bin 3 of 10
            // with range 100 to 200 gives 130. If no bin reaches the target, bin 0 gives the
            // minimum.
            return _minv + (Single) thresholdBin/_numBins*(_maxv - _minv);
        }

    }

    /// <summary>
    /// Same algorithm for any element type: THa supplies subtraction, increment and type limits,
    /// which generic code cannot write with operators, and elements must be comparable or
    /// Array.Sort throws.
    /// </summary>
    public class Histogram<T, THa> where T : IConvertible where THa : IHistogramArithmetic<T>, new ()
    {
        private readonly T[] _data;
        private readonly Int32 _height;
        private readonly Int32 _numBins;
        private readonly Int32 _width;
        private Int32[] _bins;
        private T _maxv;
        /// <summary>
        /// Kept span plus one as a float, used by Percentile in place of the T range.
        /// </summary>
        private Single _maxvminvF;
        private T _minv;
        /// <summary>
        /// Float copy of the kept minimum, used by Percentile.
        /// </summary>
        private Single _minvF;
        /// <summary>
        /// One helper is created per closed generic type and shared by all its instances.
        /// </summary>
        private static readonly THa Arithmetic = new THa ();

        public Histogram(T[] data, Int32 numBins)
        {
            _width = 1;
            _height = data.Length;
            _numBins = numBins;
            _data = data;
            // This constructor trims 20% in total, 10% from each end, more than the non-generic
            // default.
            CalculateHistogram(0.2f);
        }

        public Histogram(T[] data, Int32 numBins, Single fractionToRemoveAsOutliers)
        {
            _width = 1;
            _height = data.Length;
            _numBins = numBins;
            _data = data;
            CalculateHistogram(fractionToRemoveAsOutliers);
        }
            
        public Int32[] Bins
        {
            get { return _bins; }
        }

        public T MinVal
        {
            get { return _minv; }
        }

        public T MaxVal
        {
            get { return _maxv; }
        }

        private void CalculateHistogram(Single fractionToRemoveAsOutliers)
        {
            // Only calculate the histogram if we have data to work on
            if (_data == null || _data.Length == 0)
                return;

            Int32 imgLength = _width*_height;
            if (imgLength == 0)
                return;

            _bins = new Int32[_numBins];
            // The type limits only seed these; the sorted copy overwrites both below.
            T minVal = Arithmetic.MaxValue;
            T maxVal = Arithmetic.MinValue;

            // Find min and max values.
            T[] copyArray = new T[imgLength];
            Int32 i;
            for (i = 0; i < imgLength; i++)
                copyArray[i] = _data[i];
            // need to remove outliers - sort the image data
            Array.Sort(copyArray);
            T keptMax;
            // Same trimming as the non-generic class: with 20 values and fraction 0.5 the kept
            // values run from element 5 to element 14.
            if (imgLength > 10)
            {
                minVal = copyArray[(Int32) (imgLength*(fractionToRemoveAsOutliers/2))];
                keptMax = copyArray[(Int32) (imgLength*(1 - fractionToRemoveAsOutliers/2)) - 1];
                maxVal = Arithmetic.Add1(keptMax);
            }
            else
            {
                minVal = copyArray[0];
                keptMax = copyArray[imgLength - 1];
                maxVal = Arithmetic.Add1(keptMax);
            }

            // The float range is the kept span plus one, with the 1 added in float, so it neither
            // wraps for narrow types such as byte nor is lost on large values, and is never zero.
            Single divisionF = Convert.ToSingle(Arithmetic.Subtract(keptMax, minVal)) + 1;

            // We could do a binary search on the copyArray to see which BIN to add each
            // value to, which would probably be faster for high bin numbers
            for (Int32 pos = 0; pos < imgLength; pos++)
            {
                // Bin the pixel
                // A value below the kept minimum goes to the first bin; unsigned subtraction would wrap.
                Single index = Comparer<T>.Default.Compare(_data[pos], minVal) < 0 ? 0 : Convert.ToSingle(Arithmetic.Subtract(_data[pos], minVal));
                // When all kept values are equal the float range is 1, so this never divides by
                // zero.
                index /= divisionF;
                // With kept values 10 to 19 (float span 10) and 11 bins, value 15 gives
                // 5/10*10+0.5 = 5.5, bin 5.
                index *= _numBins - 1;
                index += 0.5f;


                Int32 tempIndex = (Int32) index;
                // Adding this back in since it is too expensive to calculate
                // values precisely equal to the min and max and then bounds check
                if (tempIndex < 0)
                    tempIndex = 0;
                // Values above the kept maximum map past the last bin and are clamped into it.
                if (tempIndex > _numBins - 1)
                    tempIndex = _numBins - 1;
                _bins[tempIndex]++;
            }

            _maxv = maxVal;
            _minv = minVal;
            // Convert.ToSingle goes through IConvertible, so long and ulong values beyond float
            // precision are rounded.
            _minvF = Convert.ToSingle(minVal);
            _maxvminvF = divisionF;
        }

        public Int32 Percentile(Int32 percent)
        {
            return (Int32) Math.Round(Percentile((Single) percent));
        }

        public Single Percentile(Single percent)
        {
            if (_bins == null)
                return 0.0f;

            int thresholdBin = 0;

            if (percent <= 50)
            {
                int thresholdPixVal = (int) Math.Round(_width*_height*percent/100.0f);

                int summation = 0;
                for (int i = 0; i < _bins.Length; i++)
                {
                    summation += _bins[i];
                    if (summation >= thresholdPixVal)
                    {
                        thresholdBin = i;
                        break;
                    }
                }
            }
            else
            {
                int thresholdPixVal = (int) Math.Round(_width*_height*(100.0f - percent)/100.0f);

                int summation = 0;
                for (int i = _bins.Length - 1; i >= 0; i--)
                {
                    summation += _bins[i];
                    if (summation >= thresholdPixVal)
                    {
                        thresholdBin = i;
                        break;
                    }
                }
            }

            // Same mapping as the non-generic class using the float minimum and span: with kept
            // values 10 to 19 and 10 bins, bin 3 gives 10 + 0.3*10 = 13.
            return _minvF + (Single) thresholdBin/_numBins*_maxvminvF;
        }
    }

    /// <summary>
    /// Each helper does the arithmetic for one element type. Here results are cast back to byte,
    /// which in the default unchecked context keeps the low eight bits, so Add1(255) is 0 and
    /// Subtract(3, 5) is 254.
    /// </summary>
    public class ByteHistogramArithmetic : IHistogramArithmetic<byte>
    { 
        public byte Add1(byte a)
        {
            return (byte)(a + 1);
        }
        public byte Subtract(byte a, byte b)
        {
            return (byte)(a - b);
        }
        public bool IsZero(byte a)
        {
            return a == 0;
        }
        public byte FromInt(int i)
        {
            return (byte)i;
        }
        public byte MinValue
        {
            get
            {
                return byte.MinValue;
            }
        }
        public byte MaxValue
        {
            get
            {
                return byte.MaxValue;
            }
        }
    }
    /// <summary>
    /// Results are cast back to short, so in the default unchecked context Add1(32767) gives -32768
    /// and out-of-range differences wrap.
    /// </summary>
    public class ShortHistogramArithmetic : IHistogramArithmetic<Int16>
    {
        public short Add1(short a)
        {
            return (short)(a + 1);
        }
        public short Subtract(short a, short b)
        {
            return (short)(a - b);
        }
        public bool IsZero(short a)
        {
            return a == 0;
        }
        public short FromInt(int i)
        {
            return (short)i;
        }
        public short MinValue
        {
            get
            {
                return short.MinValue;
            }
        }
        public short MaxValue
        {
            get
            {
                return short.MaxValue;
            }
        }
    }
    /// <summary>
    /// Subtract wraps when b exceeds a, which is why the generic class compares a sample with the
    /// minimum before subtracting.
    /// </summary>
    public class UShortHistogramArithmetic : IHistogramArithmetic<UInt16>
    {
        public ushort Add1(ushort a)
        {
            return (ushort)(a + 1);
        }
        public ushort Subtract(ushort a, ushort b)
        {
            return (ushort)(a - b);
        }
        public bool IsZero(ushort a)
        {
            return a == 0;
        }
        public ushort FromInt(int i)
        {
            return (ushort)i;
        }
        public ushort MinValue
        {
            get
            {
                return ushort.MinValue;
            }
        }
        public ushort MaxValue
        {
            get
            {
                return ushort.MaxValue;
            }
        }
    }
    /// <summary>
    /// No widening: in the default unchecked context Add1(int.MaxValue) gives int.MinValue.
    /// </summary>
    public class IntHistogramArithmetic : IHistogramArithmetic<int>
    {
        public int Add1(int a)
        {
            return a + 1;
        }
        public int Subtract(int a, int b)
        {
            return a - b;
        }
        public bool IsZero(int a)
        {
            return a == 0;
        }
        public int FromInt(int i)
        {
            return i;
        }
        public int MinValue
        {
            get
            {
                return int.MinValue;
            }
        }
        public int MaxValue
        {
            get
            {
                return int.MaxValue;
            }
        }
    }
    /// <summary>
    /// Subtract wraps when b exceeds a, and FromInt of a negative number wraps to a large value.
    /// </summary>
    public class UIntHistogramArithmetic : IHistogramArithmetic<UInt32>
    {
        public uint Add1(uint a)
        {
            return a + 1;
        }
        public uint Subtract(uint a, uint b)
        {
            return a - b;
        }
        public bool IsZero(uint a)
        {
            return a == 0;
        }
        public uint FromInt(int i)
        {
            return (uint)i;
        }
        public uint MinValue
        {
            get
            {
                return uint.MinValue;
            }
        }
        public uint MaxValue
        {
            get
            {
                return uint.MaxValue;
            }
        }
    }
    /// <summary>
    /// FromInt widens without loss.
    /// </summary>
    public class LongHistogramArithmetic : IHistogramArithmetic<long>
    {
        public long Add1(long a)
        {
            return a + 1;
        }
        public long Subtract(long a, long b)
        {
            return a - b;
        }
        public bool IsZero(long a)
        {
            return a == 0;
        }
        public long FromInt(int i)
        {
            return i;
        }
        public long MinValue
        {
            get
            {
                return long.MinValue;
            }
        }
        public long MaxValue
        {
            get
            {
                return long.MaxValue;
            }
        }
    }
    /// <summary>
    /// FromInt of a negative number, like Subtract with b above a, wraps to a large value.
    /// </summary>
    public class ULongHistogramArithmetic : IHistogramArithmetic<ulong>
    {
        public ulong Add1(ulong a)
        {
            return a + 1;
        }
        public ulong Subtract(ulong a, ulong b)
        {
            return a - b;
        }
        public bool IsZero(ulong a)
        {
            return a == 0;
        }
        public ulong FromInt(int i)
        {
            return (ulong)i;
        }
        public ulong MinValue
        {
            get
            {
                return ulong.MinValue;
            }
        }
        public ulong MaxValue
        {
            get
            {
                return ulong.MaxValue;
            }
        }
    }
    /// <summary>
    /// MinValue is the most negative float, not the smallest positive one; Add1 on values of 2^24
    /// or more can leave them unchanged.
    /// </summary>
    public class FloatHistogramArithmetic : IHistogramArithmetic<Single>
    {
        public float Add1(float a)
        {
            return a + 1;
        }
        public float Subtract(float a, float b)
        {
            return a - b;
        }
        public bool IsZero(float a)
        {
            return a == 0;
        }
        public float FromInt(int i)
        {
            return i;
        }
        public float MinValue
        {
            get
            {
                return float.MinValue;
            }
        }
        public float MaxValue
        {
            get
            {
                return float.MaxValue;
            }
        }
    }
    /// <summary>
    /// MinValue is the most negative double; samples are converted to float for binning, so
    /// precision beyond float's is lost there.
    /// </summary>
    public class DoubleHistogramArithmetic : IHistogramArithmetic<Double>
    {
        public double Add1(double a)
        {
            return a + 1;
        }
        public double Subtract(double a, double b)
        {
            return a - b;
        }
        public bool IsZero(double a)
        {
            return a == 0;
        }
        public double FromInt(int i)
        {
            return i;
        }
        public double MinValue
        {
            get
            {
                return double.MinValue;
            }
        }
        public double MaxValue
        {
            get
            {
                return double.MaxValue;
            }
        }
    }
}
