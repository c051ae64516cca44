/*
 * Evens out columns at tap boundaries of a GrayscaleImage in place by rank matching: each target
 * column keeps the brightness order of its rows but takes its actual values from a reference
 * column two pixels to its left. FixTapBoundaries steps across the image one tap width at a time
 * and repeats this at each boundary, while FixColumn does it once at a chosen column. Both read
 * and write image.Data as a row-major array indexed row * Width + column. The Correlate overloads
 * are standalone helpers that share no state with the fixers.
 */
using System;
using System.Collections.Generic;

namespace Ralnedex.Image
{
    /// <summary>
    /// Implements methods that will try to remove the tap noise column by column as well as per tap
    /// </summary>
    public class TapFixer
    {
        /// <summary>
        /// Shared by every FixTapBoundaries call: a boundary is processed only while it lies more
        /// than this many columns before the right edge, so changing it affects all later calls.
        /// </summary>
        public static int PixelsToIgnoreAtEndOfLine = 5;

        /// <summary>
        /// Uses a 512-column tap and fixes 2 columns per boundary; the three-argument overload also
        /// shifts each boundary 2 columns left, so the first fixed columns are 510 and 511.
        /// </summary>
        public static void FixTapBoundaries(GrayscaleImage image)
        {
            FixTapBoundaries(image, 512, 2);
        }

        /// <summary>
        /// Sort column to fix
        /// </summary>
        /// <param name="image">Image</param>
        /// <param name="columnIndex">Column to try to fix</param>
        /// <param name="fixColumnCount"> Column count that starts at columnIndex</param>
        public static void FixColumn(GrayscaleImage image, int columnIndex, int fixColumnCount)
        {
            if (image == null || image.Width == 0)
            {
                return;
            }

            var sortedPixels = new ushort[image.Height];


            var columnValuesToFix = new int[image.Height];
            var indicesFromCurrentPixelColumn = new int[image.Height];

            // The reference column sits two left of the range; when that is negative, the column
            // two past the range end is used instead, e.g. columnIndex 0 with fixColumnCount 2
            // takes column 4.
            var fromColumn = columnIndex - 2;
            if (fromColumn < 0)
                fromColumn = columnIndex + fixColumnCount + 2;

            // Sort the first column since it is not going to change..
            // Indices from current pixel column helps us keep track of index ordering in the original column
            for (int rowIndex = 0; rowIndex < image.Height; rowIndex++)
            {
                sortedPixels[rowIndex] = image.Data[rowIndex * image.Width + fromColumn];
            }
            // Sorting once is enough because the reference column lies outside the fixed range and
            // is never overwritten here.
            Array.Sort(sortedPixels);

            for (int c = columnIndex; c < columnIndex + fixColumnCount; c++)
            {
                // Columns outside the image are skipped, so a range running past either edge fixes
                // only its in-bounds part.
                if (c >= 0 && c < image.Width)
                {
                    for (int rowIndex = 0; rowIndex < image.Height; rowIndex++)
                    {
                        columnValuesToFix[rowIndex] = image.Data[rowIndex * image.Width + c];
                        indicesFromCurrentPixelColumn[rowIndex] = rowIndex;
                    }

                    // Sorting values with row numbers as companion items leaves
                    // indicesFromCurrentPixelColumn[i] holding the row of the i-th smallest pixel;
                    // rows with equal values may end up in any order among themselves.
                    Array.Sort(columnValuesToFix, indicesFromCurrentPixelColumn);
                    for (int i = 0; i < indicesFromCurrentPixelColumn.Length; i++)
                    {
                        int row = indicesFromCurrentPixelColumn[i];
                        // Rank i receives the i-th smallest reference value: values 30, 10, 20 in
                        // rows 0 to 2 with sorted reference 5, 7, 9 give row 1 the 5, row 2 the 7
                        // and row 0 the 9, keeping the order but matching the reference
                        // distribution.
                        image.Data[row * image.Width + c] = sortedPixels[i];
                    }
                }
            }

        }

        public static void FixTapBoundaries(GrayscaleImage image, int tapWidth, int fixColumnCount)
        {
            FixTapBoundaries(image, tapWidth, fixColumnCount, -2);
        }

        /// <summary>
        /// Pearson correlation: the sum of deviation products divided by the count and both
        /// population standard deviations. For A = 1, 2, 3 and B = 2, 4, 6 the product sum is 4 and
        /// 4 / (0.8165 * 1.633 * 3) gives 1.
        /// </summary>
        public static float Correlate(List<float> listA, List<float> listB)
        {
            // Empty lists or lists of different lengths give 0 instead of a coefficient.
            if (listA.Count == 0 || listA.Count != listB.Count)
            {
                return 0.0f;
            }

            // find average
            float averageA = 0.0f;
            float averageB = 0.0f;
            int i;
            for (i = 0; i < listA.Count; i++)
            {
                averageA += listA[i];
                averageB += listB[i];
            }

            averageA /= listA.Count;
            averageB /= listB.Count;

            // now find deviations, deviation sums, and products
            float deviationSumA = 0.0f;
            float deviationSumB = 0.0f;
            float productSum = 0.0f;

            for (i = 0; i < listA.Count; i++)
            {
                float deviationA = listA[i] - averageA;
                float deviationB = listB[i] - averageB;

                deviationSumA += (deviationA * deviationA);
                deviationSumB += (deviationB * deviationB);
                productSum += (deviationA * deviationB);
            }

            deviationSumA = (float)Math.Sqrt(deviationSumA / listA.Count);
            deviationSumB = (float)Math.Sqrt(deviationSumB / listA.Count);
            productSum /= (deviationSumA * deviationSumB * listA.Count);
            return productSum;
        }

        public static double Correlate(List<double> listA, List<double> listB)
        {
            if (listA.Count == 0 || listA.Count != listB.Count)
            {
                return 0.0;
            }

            // find average
            double averageA = 0.0;
            double averageB = 0.0;
            int i;
            for (i = 0; i < listA.Count; i++)
            {
                averageA += listA[i];
                averageB += listB[i];
            }

            averageA /= listA.Count;
            averageB /= listB.Count;

            // now find deviations, deviation sums, and products
            double deviationSumA = 0.0;
            double deviationSumB = 0.0;
            double productSum = 0.0;

            for (i = 0; i < listA.Count; i++)
            {
                double deviationA = listA[i] - averageA;
                double deviationB = listB[i] - averageB;

                deviationSumA += (deviationA * deviationA);
                deviationSumB += (deviationB * deviationB);
                productSum += (deviationA * deviationB);
            }

            deviationSumA = (float)Math.Sqrt(deviationSumA / listA.Count);
            deviationSumB = (float)Math.Sqrt(deviationSumB / listA.Count);
            productSum /= (deviationSumA * deviationSumB * listA.Count);
            return productSum;
        }

        public static void FixTapBoundaries(GrayscaleImage image, int tapWidth, int fixColumnCount, int tweakTapPosition)
        {
            if(image == null || image.Width == 0)
            {
                return;
            }

            // With the defaults 512 and -2 the first boundary is column 510, then 1022, 1534 and
            // so on.
            int borderColumn = (tapWidth + tweakTapPosition);

            var sortedPixels = new ushort[image.Height];


            var columnValuesToFix = new int[image.Height];
            var indicesFromCurrentPixelColumn = new int[image.Height];

            // For a 1024-wide image with 5 ignored pixels the limit is 1019, so only boundary 510
            // is processed and 1022 is left alone.
            while (borderColumn < image.Width - PixelsToIgnoreAtEndOfLine)
            {

                int firstPixelInThisTap = borderColumn - 2;


                // Sort the first column since it is not going to change..
                // Indices from current pixel column helps us keep track of index ordering in the original column
                for (int rowIndex = 0; rowIndex < image.Height; rowIndex++)
                {
                    sortedPixels[rowIndex] = image.Data[rowIndex * image.Width + firstPixelInThisTap];
                }
                Array.Sort(sortedPixels);

                for (int c = borderColumn; c < borderColumn + fixColumnCount; c++)
                {
                    if (c >= 0 && c < image.Width)
                    {
                        for (int rowIndex = 0; rowIndex < image.Height; rowIndex++)
                        {
                            columnValuesToFix[rowIndex] = image.Data[rowIndex * image.Width + c];
                            indicesFromCurrentPixelColumn[rowIndex] = rowIndex;
                        }

                        Array.Sort(columnValuesToFix, indicesFromCurrentPixelColumn);
                        for (int i = 0; i < indicesFromCurrentPixelColumn.Length; i++)
                        {
                            int row = indicesFromCurrentPixelColumn[i];
                            // Same rank mapping as FixColumn, with the reference taken two columns
                            // before this boundary.
                            image.Data[row * image.Width + c] = sortedPixels[i];
                        }
                    }
                }
                borderColumn += tapWidth;
            }

        }
    }
}
