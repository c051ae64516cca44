using System;
using System.Drawing.Drawing2D;
using System.Drawing;

namespace Ralnedex.Common
{
    /// <summary>A class used to represent Translation Matrices, performs basic translation operations
    /// designed to be easily usable independant of System.Drawing.</summary>
    public partial class Transformation : ICloneable
    {
        // 3x3 matrix
        private double[,] _t = new double[Columns, Rows];

        /// <summary> 
        ///   Describes the attributes that the evaluation
        ///   of orthogonality might declare.
        /// </summary>
        [Flags]
        public enum TransformAttributes
        {
            /// <summary>
            ///   No coefficient is outside its tolerance.
            /// </summary>
            None = 0,

            /// <summary>
            /// Set by the flag enum only; the evaluation methods shown here set XScaling, YScaling
            /// and Shear.
            /// </summary>
            XOffset = 1 << 0,

            YOffset = 1 << 1,

            Rotation = 1 << 2,

            /// <summary>
            ///   The x scaling differs from 1 by more than the allowed error.
            /// </summary>
            XScaling = 1 << 3,

            /// <summary>
            ///   The y scaling differs from 1 by more than the allowed error.
            /// </summary>
            YScaling = 1 << 4,

            /// <summary>
            /// The shear exceeds the allowed maximum.
            /// </summary>
            Shear = 1 << 5
        }

        /// <summary>
        /// Standard rows
        /// </summary>
        public static int Rows
        {
            // Rows and Columns are both 3, so index order in [Columns, Rows] allocations does not
            // change the shape.
            get { return 3; }
        }

        /// <summary>
        /// Standard columns
        /// </summary>
        public static int Columns
        {
            get { return 3; }
        }

        /// <summary>
        /// Provides direct access to internal elements of the matrix
        /// </summary>
        public Double[,] Elements
        {
            // Returns the live array, not a copy; writes through it change this transformation.
            get { return _t; }
        }

        #region ICloneable Members

        /// <summary>
        /// Perform a deep copy of the instance.
        /// </summary>
        /// <returns>
        /// A deep copy of the instance.
        /// </returns>
        public object Clone()
        {
            // MemberwiseClone shares the array reference, so the matrix must be cloned separately
            // or both instances would alter the same elements.
            var newTransform = (Transformation)MemberwiseClone();
            newTransform._t = (double[,])_t.Clone();

            return newTransform;
        }

        #endregion

        /// <summary>
        /// Composes this transformation with the parameter transformation, the resulting transformation 
        /// can then be applied to a vector by calling Transform(x,y) (and will perform both tranformations).
        /// </summary>
        /// <param name="other">Transformation to compose this instance with.</param>
        public void ComposeWithTransform(Transformation other)
        {
            // Builds the product into a fresh array so that reading Elements during the loop still
            // sees the old values.
            var ret = new double[Rows, Columns];

            for (var i = 0; i < Rows; ++i)
            {
                for (var j = 0; j < Columns; ++j)
                {
                    for (var k = 0; k < Rows; k++)
                    {
                        // This is this * other; with the row-vector convention used by Transform,
                        // this instance's mapping is applied first and other's second.
                        ret[i, j] += Elements[i, k] * other.Elements[k, j];
                    }
                }
            }

            // Replaces the array reference, so any array previously obtained from Elements no
            // longer tracks this instance.
            _t = ret;
        }

        /// <summary>
        ///   Invalidate the transform so IsValid returns false
        /// </summary>
        public void Invalidate()
        {
            // bonafide horrible hack to record invalid transforms
            Elements[2, 0] = -9999;
        }

        /// <summary>
        ///   Returns true if a transform is valid
        /// </summary>
        /// <returns> </returns>
        public bool IsValid()
        {
            // The sentinel shares the x translation slot, so a real x offset of -9999 or less also
            // reads as invalid, and a later Translate can make an invalidated transform valid
            // again.
            return Elements[2, 0] > -9999;
        }

        /// <summary>
        /// Rotates the transformation in the XY plane.  Not Z axis rotation, easier to understand as XY rotation rather than "Z axis" rotation.
        /// </summary>
        public void RotateInXY(double degrees)
        {
            // s holds the sine of the angle and c its cosine; degrees * 2π / 360 converts to
            // radians, so 90 degrees gives s 1 and c 0.
            var s = Math.Sin(degrees * Math.PI * 2 / 360);
            var c = Math.Cos(degrees * Math.PI * 2 / 360);

            // All four new values are computed before any is stored, because each one reads the
            // old first-two-row elements.
            var newC = c * _t[0, 0] + s * _t[1, 0];

            var newD = c * _t[0, 1] + s * _t[1, 1];

            var newE = -s * _t[0, 0] + c * _t[1, 0];
            var newF = -s * _t[0, 1] + c * _t[1, 1];

            // Only the 2x2 linear part is rotated; translation in row 2 is left unchanged.
            _t[0, 0] = newC;
            _t[0, 1] = newD;
            _t[1, 0] = newE;
            _t[1, 1] = newF;
        }

        /// <summary>Adds a translation in x and y, using x and y independantly.  x and y are interpretted as being DeltaX and DeltaY.</summary>
        public void Translate(double dx, double dy)
        {
            // Translation lives in row 2 because points are treated as row vectors multiplied by
            // the matrix.
            Translate(dx, dy, 0.0);
        }

        /// <summary>Adds a translation in x and y, using x and y independantly.  x and y are interpretted as being DeltaX and DeltaY.</summary>
        public void Translate(double dx, double dy, double dz)
        {
            _t[2, 0] += dx;
            _t[2, 1] += dy;
            // dz goes into the homogeneous corner element, so a nonzero dz changes the [2,2] entry
            // rather than a third coordinate.
            _t[2, 2] += dz;
        }

        /// <summary>
        /// Returns true when a coefficient is neither near 0 nor near ±1. Example: 0.005 and 0.95
        /// pass, 0.2 and 1.3 are flagged.
        /// </summary>
        private static bool Eval(double val)
        {
            // sign is immaterial
            val = Math.Abs(val);

            // if rounding to zero is possible..
            if (val < 0.5)
            {
                // Values up to 0.01 count as zero; values in (0.01, 0.5) are flagged.
                return val > 0.01;
            }
            // else do eval relative to one
            val--;

            // again sign is immaterial
            val = Math.Abs(val);

            // Values from 0.5 up are judged by their distance from 1, with a tolerance of 0.1.
            return val > 0.1;
        }

        /// <summary>
        /// Evaluates whether the matrix is orthogonal.  Elements of the first two rows between 0.01 and 0.5,
        /// or differing from 1 by more than 0.1, are considered tainted.
        /// </summary>
        /// <returns>Returns true iff the matrix, after translation, is orthogonal.</returns>
        public bool EvaluateOrthogonality()
        {
            // the last row describes a translation and is not evaluated
            for (var i = 0; i < 2; i++)
            {
                // The third column of the first two rows is also checked and should be 0 for an
                // affine matrix.
                for (var j = 0; j < 3; j++)
                {
                    if (Eval(_t[i, j]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Matrix.Elements lists m11, m12, m21, m22, dx, dy; only the first four, the linear part,
        /// are checked.
        /// </summary>
        public static bool EvaluateOrthogonality(Matrix matrix)
        {
            var elements = matrix.Elements;

            for (var i = 0; i < 4; i++)
            {
                if (Eval(elements[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///  Neatly turns the matrix into a string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var s = "";

            for (var i = 0; i < Columns; ++i)
            {
                for (var j = 0; j < Rows; ++j)
                {
                    // The outer index walks rows of _t, giving one line per matrix row.
                    s = s + _t[i, j].ToString("F3") + " ";
                }
                s += "\n";
            }

            return s;
        }

        /// <summary>
        ///   Lines the matrix up into a string
        /// </summary>
        /// <returns> </returns>
        public string ToAltString()
        {
            var s = "";

            for (var i = 0; i < Columns; ++i)
            {
                for (var j = 0; j < Rows; ++j)
                {
                    s = s + _t[i, j].ToString("F3") + "\t";
                }
            }

            return s;
        }

        /// <summary>
        /// Calculates the x-2 scale equation coefficients of the current transformation.
        /// </summary>
        /// <param name="xScaling">output x-2 scale equation coefficient</param>
        /// <param name="yScaling">output y-2 scale equation coefficient</param>
        /// <param name="shear">output shear coefficient</param>
        public void CalculateOrthogonality(out double xScaling, out double yScaling, out double shear)
        {
            // A and B are the first row, D and E the second, matching the row-vector layout used
            // by Transform.
            var A = _t[0, 0];
            var B = _t[0, 1];
            var D = _t[1, 0];
            var E = _t[1, 1];

            // yScaling is the length of the second matrix column; if B and E are both 0 it is 0,
            // and the next two lines divide by zero.
            yScaling = Math.Sqrt(B * B + E * E);
            // The 2x2 determinant divided by yScaling, so xScaling * yScaling equals the
            // determinant. Example: identity gives 1, 1 and shear 0.
            xScaling = (A * E - B * D) / yScaling;
            shear = (A * B + D * E) / (yScaling * yScaling);
        }

        /// <summary>
        /// Extract the x-2 scale equation coefficients from a Matrix.
        /// </summary>
        /// <param name="matrix">The image to stage Matrix</param>
        /// <param name="xScaling">output x-2 scale equation coefficient</param>
        /// <param name="yScaling">output y-2 scale equation coefficient</param>
        /// <param name="shear">output shear coefficient</param>
        public static void CalculateOrthogonality(Matrix matrix, out double xScaling, out double yScaling, out double shear)
        {
            // Builds a temporary Transformation from the Matrix; that constructor must be
            // available for this call to compile.
            var t = new Transformation(matrix);
            t.CalculateOrthogonality(out xScaling, out yScaling, out shear);
        }

        /// <summary>
        /// Evaluates how far from orthogonal the associated image to stage transformation is based on 
        /// coefficient of the x-2 scale equation: xscale(x) + xoffset, yscale(x) + youffset and shear
        /// are considered orthogonal.
        /// </summary>
        /// <param name="xScaling">The x-2 scale equation coefficient x taken from the matrix elements</param>
        /// <param name="yScaling">The x-2 scale equation coefficient y taken from the matrix elements</param>
        /// <param name="shear">The shear coefficient taken form the matrix elements.</param>
        /// <param name="maxAllowableXScalingError">The maximum allowable 1 - x scale value.</param>
        /// <param name="maxAllowableYScalingError">The maximum allowable 1 - y scale value.</param>
        /// <param name="maxAllowableShear">The maximum allowable shear value.</param>
        /// <returns>An integer value representing flags that indicate if any of the three coefficients
        /// are outside teh max tolerance. </returns>
        public TransformAttributes EvaluateOrthogonality(double xScaling, double yScaling, double shear, double maxAllowableXScalingError, double maxAllowableYScalingError,
                                                         double maxAllowableShear)
        {
            // The matrix itself is not read here; only the three passed coefficients are compared
            // against their limits.
            var transformAttributes = TransformAttributes.None;

            if (Math.Abs(xScaling - 1) > maxAllowableXScalingError)
            {
                transformAttributes |= TransformAttributes.XScaling;
            }

            if (Math.Abs(yScaling - 1) > maxAllowableYScalingError)
            {
                transformAttributes |= TransformAttributes.YScaling;
            }

            if (Math.Abs(shear) > maxAllowableShear)
            {
                transformAttributes |= TransformAttributes.Shear;
            }

            return transformAttributes;
        }

        /// <summary>
        /// Evaluates how far from orthogonal the associated image to stage transformation is based on 
        /// coefficient of the x-2 scale equation: xscale(x) + xoffset, yscale(x) + youffset and shear
        /// are considered orthogonal.
        /// </summary>
        /// <param name="matrix">The image to stage Matrix.</param>
        /// <param name="xScaling">The x-2 scale equation coefficient x taken from the matrix elements</param>
        /// <param name="yScaling">The x-2 scale equation coefficient y taken from the matrix elements</param>
        /// <param name="shear">The shear coefficient taken form the matrix elements.</param>
        /// <param name="maxAllowableXScalingError">The maximum allowable 1 - x scale value.</param>
        /// <param name="maxAllowableYScalingError">The maximum allowable 1 - y scale value.</param>
        /// <param name="maxAllowableShear">The maximum allowable shear value.</param>
        /// <returns>An integer value representing flags that indicate if any of the three coefficients
        /// are outside teh max tolerance. </returns>
        public static TransformAttributes EvaluateOrthogonality(Matrix matrix, double xScaling, double yScaling, double shear, double maxAllowableXScalingError,
                                                                double maxAllowableYScalingError, double maxAllowableShear)
        {
            var t = new Transformation(matrix);
            return t.EvaluateOrthogonality(xScaling, yScaling, shear, maxAllowableXScalingError, maxAllowableYScalingError, maxAllowableShear);
        }

        /// <summary>
        /// Transformation is an inverse operation detailed here http://www.vias.org/tmdatanaleng/cc_matrix_inversion.html
        /// </summary>
        public void Invert()
        {
            // Invert3X3 divides by A, E' and I'' directly, so a zero leading element gives
            // infinities or NaN even when the matrix is invertible.
            _t = Invert3X3(_t);
        }

        /// <summary>Each to 
        /// Each point pair in points is a point in space.  Each element in points [Count.0] has x,y element
        ///  points [Count.1]has z... this function only alters the x-y elements.
        /// It is analogous to the function Matrix.TransformPoints(PointF[] linePoints) in .NET.</summary>
        /// <param name="points">The set of points to transform </param>
        public void TransformPoints(PointF[] points)
        {
            for (var i = 0; i < points.Length; i++)
            {
                // Passing the element by ref updates the array in place.
                TransformPoint(ref points[i]);
            }
        }

        /// <summary>The function only alters the x-y elements.
        /// It is analogous to the function Matrix.TransformPoints(PointF[] linePoints) in .NET.   This differs from TransformVector in that
        /// it is a point and so has a translation element, while a vector is something with direction, and so has no translation element.</summary>
        /// <param name="point">The point to transform</param>
        public void TransformPoint(ref PointF point)
        {
            double x, y;

            Transform(point.X, point.Y, out x, out y);

            point.X = (float)x;
            // Results are narrowed to float, so precision beyond float is lost.
            point.Y = (float)y;
        }

        /// <summary>This function only alters the x-y elements.
        /// It is analogous to the function Matrix.TransformVectors(PointF[] linePoints) in .NET.</summary>
        /// <param name="points">The set of vectors to transform </param>
        public void TransformVectors(PointF[] points)
        {
            for (var i = 0; i < points.Length; i++)
            {
                TransformVector(ref points[i]);
            }
        }

        /// <summary>Each to 
        /// Each point pair in points is a point in space.  Each element in points [Count.0] has x,y element
        ///  points [Count.1]has z... this function only alters the x-y elements.
        /// It is analogous to the function Matrix.TransformPoints(PointF[] linePoints) in .NET.  This function only alters the x-y elements.
        /// This differs from TransformPoint in that
        /// it is a point and so has a translation element, while a vector is something with direction, and so has no translation element.</summary>
        /// <param name="point">The vector to transform </param>
        public void TransformVector(ref PointF point)
        {
            double x, y;
            TransformVector(point.X, point.Y, out x, out y);

            point.X = (float)x;
            point.Y = (float)y;
        }

        /// <summary>Performs the transformation (a vector with a translation element) from x,y to x', y'.</summary>
        public void Transform(double x, double y, out double xout, out double yout)
        {
            // The linear part is applied first and the row-2 translation added after, so the
            // matrix is used as [x y 1] * M.
            TransformVector(x,y,out xout,out yout);
            xout = xout + _t[2,0];
            yout = yout + _t[2,1];
        }

        /// <summary>Performs the inverse transformation from x',y' to x, y.</summary>
        public void InverseTransform(double x, double y, out double xout, out double yout)
        {
            // untranslate x and y
            x -= _t[2, 0];
            // Translation must be removed before applying the inverse 2x2, because Transform added
            // it after the linear part.
            y -= _t[2, 1];

            // A zero determinant (a degenerate transform) makes both outputs infinite or NaN.
            var det = _t[0, 0] * _t[1, 1] - _t[0, 1] * _t[1, 0];

            xout = (_t[1, 1] / det * x) - (_t[1, 0] / det * y);
            yout = (-_t[0, 1] / det * x) + (_t[0, 0] / det * y);
        }

        /// <summary>
        /// Vectors use only the 2x2 part, so translation never affects them.
        /// </summary>
        public void TransformVector(double x, double y, out double xout, out double yout)
        {
            xout = _t[0, 0] * x + _t[1, 0] * y;
            yout = _t[0, 1] * x + _t[1, 1] * y;
        }

        #region Static core math functions.

        /// <summary>Creates a 3x3 inverted matrix from a 3x3 matrix.</summary>
        public static double[,] Invert3X3(double[,] m)
        {
            //
            // The matrix being inverted.
            //
            // A,B,C
            // D,E,F
            // G,H,I
            //
            //           [XX12 XX13   0]
            //           [YY12 YY13   0]
            //           [XXY2 XXY3   1]
            //
            var A = m[0, 0];
            // Inversion proceeds by eliminating with A as the pivot, then with E', without row
            // swaps; A, E' and I'' must all be nonzero.
            var B = m[0, 1];
            var C = m[0, 2];

            var D = m[1, 0];
            var E = m[1, 1];
            var F = m[1, 2];

            var G = m[2, 0];
            var H = m[2, 1];
            var I = m[2, 2];

            // The primed names hold the elements after the first elimination step, e.g. E' = E -
            // D*B/A.
            var EPrime = E - (D * B / A);
            var FPrime = F - (D * C / A);
            var HPrime = H - (G * B / A);
            var IPrime = I - (G * C / A);

            // I'' is the last pivot; 1/I'' becomes the [2,2] element of the inverse.
            var IDoublePrime = IPrime - (FPrime * HPrime / EPrime);
            var Jframe = -G / A + HPrime / EPrime * D / A;
            var GYBarframe = -1 / EPrime * D / A - FPrime / EPrime * Jframe / IDoublePrime;
            var GYDoubleBarFrame = 1 / EPrime + ((HPrime * FPrime) / (IDoublePrime * EPrime * EPrime));

            // The result is a new array; the input m is not modified.
            var inverted = new double[Columns, Rows];

            // xsquared
            inverted[0, 0] = (1/A) - (B/A)*GYBarframe - (C/A)*Jframe/IDoublePrime;

            // xy
            inverted[0, 1] = -B/A*GYDoubleBarFrame + (C/A)*HPrime/(EPrime*IDoublePrime);

            // x
            inverted[0, 2] = (B/A)*(FPrime/(EPrime*IDoublePrime)) - C/A * 1/IDoublePrime;

            // xy
            inverted[1, 0] = (GYBarframe);

            // ysquared
            inverted[1, 1] = (GYDoubleBarFrame);

            // y
            inverted[1, 2] = -FPrime/(EPrime*IDoublePrime);

            // x
            inverted[2, 0] = (Jframe)/(IDoublePrime);

            // y
            inverted[2, 1] = -(HPrime)/(EPrime*IDoublePrime);

            // unit
            inverted[2, 2] = 1/(IDoublePrime);

            return inverted;
        }

        /// <summary>Converts the given array to doubles.</summary>
        /// <param name="input"> </param>
        /// <returns> </returns>
        private static double[,] ConvertArray(float[,] input)
        {
            // Target dimensions are swapped relative to the source, but since only 3x3 arrays are
            // passed here the shape is unchanged.
            var returnArray = new double[input.GetLength(1), input.GetLength(0)];
            for (var i = 0; i < input.GetLength(1); i++)
            {
                for (var j = 0; j < input.GetLength(0); j++)
                {
                    returnArray[i, j] = input[i, j];
                }
            }

            return returnArray;
        }

        private static float[,] ConvertArray(double[,] input)
        {
            var returnArray = new float[input.GetLength(1), input.GetLength(0)];
            for (var i = 0; i < input.GetLength(1); i++)
            {
                for (var j = 0; j < input.GetLength(0); j++)
                {
                    returnArray[i, j] = (float)input[i, j];
                }
            }

            return returnArray;
        }

        /// <summary>As above but with floats. A conversion function.</summary>
        /// <param name="m">Input matrix to invert.</param>
        /// <returns>Returns an inverted matrix.</returns>
        public static float[,] Invert3X3(float[,] m)
        {
            // Computed in double and narrowed back to float.
            return ConvertArray(Invert3X3(ConvertArray(m)));
        }

        /// <summary>Multiplies a 3x3 matrix by a three element vector.</summary>
        /// <param name="a">The 3x3 matrix.</param>
        /// <param name="b">The three element vector.</param>
        /// <returns>The three element vector that is the result of a*b.</returns>
        public static float[] Mult3X3WithVec(float[,] a, float[] b)
        {
            var vec = new float[3];
            for (var i = 0; i < 3; i++)
            {
                float acc = 0;
                for (var j = 0; j < 3; j++)
                {
                    // Treats b as a column vector (a * b), unlike Transform, which treats points
                    // as row vectors.
                    acc += a[i, j]*b[j];
                }
                vec[i] = acc;
            }
            return vec;
        }

        /// <summary>Multiplies two 3x3 matrices together, assimilating to Matrix.</summary>
        /// <param name="a">Input 3x3 matrix a.</param>
        /// <param name="b">Input Matrix 3x3 b.</param>
        /// <returns>Output 3x3 a*b.</returns>
        public static double[,] Mult3X3(double[,] a, double[,] b)
        {
            var r = new double[3, 3];

            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    double acc = 0;
                    for (var x = 0; x < 3; x++)
                    {
                        acc += a[i, x]*b[x, j];
                    }
                    r[i, j] = acc;
                }
            }

            return r;
        }

        /// <summary>Multiplies two 3x3 matrices that consist of floats. This is the above function and a conversion function.</summary>
        /// <param name="a">Input 3x3 matrix a.</param>
        /// <param name="b">Input Matrix 3x3 b.</param>
        /// <returns>Output 3x3 matrix.</returns>
        public static float[,] Mult3X3(float[,] a, float[,] b)
        {
            // The double product is narrowed to float, so results carry float precision only.
            return ConvertArray(Mult3X3(ConvertArray(a), ConvertArray(b)));
        }

        #endregion

        /// <summary>Converts the instance to the standard .NET matrix to work with the libraries.</summary>
        /// <returns>A new instance of the .NET matrix class.</returns>
        public Matrix CreateMatrix()
        {
            // The GDI+ Matrix keeps only the six affine elements; the third column is dropped, and
            // values are narrowed to float.
            return new Matrix((float)_t[0, 0], (float)_t[0, 1],
                                   (float)_t[1, 0], (float)_t[1, 1],
                                   (float)_t[2, 0], (float)_t[2, 1]);
        }

        /// <summary>Create a Matrix given three inputs and outputs.  This conversion calculates coefficients of the matrix to within a rotation and translation (i.e. after translation and/or rotation 
        /// it will describe all such passed points).</summary>
        /// <param name="input1">Input 1, </param>
        /// <param name="input2">Input 2, </param>
        /// <param name="input3">Input 3, </param>
        /// <param name="output1">Output 1</param>
        /// <param name="output2">Output 2</param>
        /// <param name="output3">Output 3</param>
        /// <returns>A matrix generated from the above inputs and outputs.</returns>
        public static Matrix CreateMatrix(PointF input1, PointF input2, PointF input3, PointF output1, PointF output2, PointF output3)
        {
            var xin = new[] { input1.X, input2.X, input3.X };
            var yin = new[] { input1.Y, input2.Y, input3.Y };
            var xto = new[] { output1.X, output2.X, output3.X };
            var yto = new[] { output1.Y, output2.Y, output3.Y };

            // Three point pairs make the least-squares fit exact when the inputs are not
            // collinear; collinear points leave the normal matrix singular.
            var t = new Transformation(xin, yin, xto, yto);

            return t.CreateMatrix();
        }

        /// <summary>Construct a transformation that maps (x,y) to (u,v).
        /// Note: We use least squares to compute the transformation.
        /// Usually only 4 points (x,y)->(u,v) are needed but here we
        /// supply arbitrary points.  The nominal case for use in this
        /// application is multiple corresponding points per tile (e.g. 3x3
        /// pattern of dots), plus multiple tiles per chip.</summary>
        /// <param name="xin">Input x coordinates.</param>
        /// <param name="yin">Input y coordinates.</param>
        /// <param name="xout">Output x coordinates.</param>
        /// <param name="yout">Output y coordinates.</param>
        public void CreateTransformation(float[] xin, float[] yin, float[] xout, float[] yout)
        {
            double xPrimeSquared = 0.0;
            double xPrimeTimesYPrime = 0.0;
            double yPrimeSquared = 0.0;
            double xPrimeTimesX = 0.0;
            double xPrimeTimesY = 0.0;
            double yPrimeTimesX = 0.0;
            double yPrimeTimesY = 0.0;

            var sumx = 0.0;
            var sumy = 0.0;
            var sumxp = 0.0;
            var sumyp = 0.0;
            // Only xin.Length is used; the other arrays must be at least that long or indexing
            // throws.
            var nmbr = xin.Length;

            for (var i = 0; i < nmbr; i++)
            {
                var x = xin[i];
                var y = yin[i];
                var xp = xout[i];
                var yp = yout[i];

                xPrimeSquared += xp * xp;
                xPrimeTimesYPrime += xp * yp;
                yPrimeSquared += yp * yp;
                xPrimeTimesX += xp * x;
                xPrimeTimesY += xp * y;
                yPrimeTimesX += yp * x;
                yPrimeTimesY += yp * y;
                sumx += x;
                sumy += y;
                sumxp += xp;
                sumyp += yp;
            }

            // Normal-equation matrix built from the outputs, since the fit goes from output to
            // input and is inverted at the end.
            var X = new[,]
                     {
                         { xPrimeSquared, xPrimeTimesYPrime, sumxp },
                         { xPrimeTimesYPrime, yPrimeSquared, sumyp },
                         { sumxp, sumyp, nmbr },
                     };

            // With fewer than three non-collinear output points this matrix is singular and the
            // inverse contains infinities or NaN.
            var inverseX = Invert3X3(X);

            var Bmatrix = new[,]
                     {
                         { xPrimeTimesX, xPrimeTimesY, sumxp },
                         { yPrimeTimesX, yPrimeTimesY, sumyp },
                         { sumx, sumy, nmbr },
                     };

            // M maps outputs back to inputs in least squares; its third column is then forced to
            // affine form.
            var M = Mult3X3(inverseX, Bmatrix);
            M[0, 2] = 0.0;
            M[1, 2] = 0.0;
            M[2, 2] = 1.0;
            // Inverting the output-to-input fit yields input-to-output; the affine column is reset
            // again to clear rounding error.
            _t = Invert3X3(M);
            _t[0, 2] = 0;
            _t[1, 2] = 0;
            _t[2, 2] = 1;
        }

        /// <summary>New instance of a default translation matrix.</summary>
        public Transformation() : this(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }) {}

        /// <summary>
        /// Takes a set of inputs and outputs and creates a transformation (3x3).
        /// </summary>
        /// <param name="xin">Input x.</param>
        /// <param name="yin">Input y.</param>
        /// <param name="xto">Output x.</param>
        /// <param name="yto">Output y.</param>
        public Transformation(float[] xin, float[] yin, float[] xto, float[] yto)
        {
            CreateTransformation(xin, yin, xto, yto);
        }

        /// <summary> Construct from a set of matrix coefficients.  They should be in row-major order.</summary>
        public Transformation(float[,] matrixCoeffs) : this(ConvertArray(matrixCoeffs)) {}

        /// <summary>Construct from a set of matrix coefficients.  They should be in row-major order.</summary>
        /// <param name="matrixCoeffs">The set of matrix coefficients.</param>
        public Transformation(double[,] matrixCoeffs)
        {
            // Only the total element count and rank are checked, so a 1x9 two-dimensional array is
            // also accepted.
            var expectedLength = Rows * Columns;
            if (matrixCoeffs.Length != expectedLength || matrixCoeffs.Rank != 2)
            {
                throw new Exception(string.Format("Illegally sized matrix passed to Transformation(float[,]).  Length = {0}, should be {1}; Rank = {2}, should be {3}.",
                                                  matrixCoeffs.Length, expectedLength, matrixCoeffs.Rank, 2));
            }

            // The caller's array is stored without copying, so later changes made to it alter this
            // transformation.
            _t = matrixCoeffs;
        }
    } // end of Transformation Class
}
