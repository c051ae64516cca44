namespace Ralnedex.Common.LinearAlgebra
{
   /// <summary>
   /// Represents a Cholesky decomposition of a matrix.
   /// </summary>
   public interface ICholeskyDecomposition
   {
      #region Properties

      /// <summary>
      /// Value that represents if the matrix is positive-definite (valid matrix).
      /// </summary>
      bool IsPositiveDefinite { get; }

      /// <summary>
      /// Value that represents if the matrix is symmetric.
      /// </summary>
      bool IsSymmetric { get; }

      /// <summary>
      /// Value that represents the left triangular factor of the matrix (L).
      /// </summary>
      IMatrix LeftTriangularFactor { get; }

      #endregion

      #region Methods

      /// <summary>
      /// Solve a set of linear equations, using the decomposed cholesky matrix.
      /// </summary>
      /// <param name="rhs">The right hand side, essentially a column vector.</param>
      IMatrix Solve(IMatrix rhs);

      #endregion
   }
}
