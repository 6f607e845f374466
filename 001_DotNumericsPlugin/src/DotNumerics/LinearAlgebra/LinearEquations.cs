namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// Solves A·X = B for a square matrix A.
    /// </summary>
    public class LinearEquations
    {
        public Matrix Solve(Matrix A, Matrix B) => new Matrix(A.Data.LU().Solve(B.Data));
    }
}
