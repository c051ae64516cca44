using System.Drawing.Drawing2D;

namespace Ralnedex.Common
{
    public partial class Transformation
    {
        /// <summary>
        /// Construct from a GDI+ matrix, the reverse of CreateMatrix: m11, m12 and m21, m22 make the
        /// first two rows, dx and dy the translation row.
        /// </summary>
        public Transformation(Matrix matrix) : this(FromElements(matrix.Elements)) {}

        private static double[,] FromElements(float[] e)
        {
            return new double[,] { { e[0], e[1], 0 }, { e[2], e[3], 0 }, { e[4], e[5], 1 } };
        }
    }
}
