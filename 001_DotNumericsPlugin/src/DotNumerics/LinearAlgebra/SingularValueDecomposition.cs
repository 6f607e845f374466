namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// A = U·S·Vᵀ, with S the m×n diagonal matrix of singular values.
    /// </summary>
    public class SingularValueDecomposition
    {
        public void ComputeSVD(Matrix A, out Matrix S, out Matrix U, out Matrix V)
        {
            var svd = A.Data.Svd(true);
            S = new Matrix(svd.W);
            U = new Matrix(svd.U);
            V = new Matrix(svd.VT.Transpose());
        }
    }
}
