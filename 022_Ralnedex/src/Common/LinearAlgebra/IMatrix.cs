namespace Ralnedex.Common.LinearAlgebra
{
    /// <summary>
    /// A matrix, as a Cholesky decomposition hands it in and out.
    /// </summary>
    public interface IMatrix
    {
    }
}
