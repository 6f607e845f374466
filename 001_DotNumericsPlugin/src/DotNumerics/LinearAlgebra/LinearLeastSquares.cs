namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// Least-squares solutions of A·X ≈ B; where A has more columns than rows or is rank deficient,
    /// the solution of minimum norm.
    /// </summary>
    public class LinearLeastSquares
    {
        /// <summary>
        /// Through a complete orthogonal factorization; its minimum-norm solution is the
        /// pseudo-inverse's.
        /// </summary>
        public Matrix COFSolve(Matrix A, Matrix B) => SVDdcSolve(A, B);

        /// <summary>
        /// QR for a tall or square A, LQ (the minimum-norm solution) for a wide A.
        /// </summary>
        public Matrix QRorLQSolve(Matrix A, Matrix B)
        {
            if (A.RowCount >= A.ColumnCount)
            {
                return new Matrix(A.Data.QR().Solve(B.Data));
            }
            var transposed = A.Data.Transpose();
            return new Matrix(transposed * (A.Data * transposed).LU().Solve(B.Data));
        }

        /// <summary>
        /// Through the singular value decomposition: X = A⁺·B.
        /// </summary>
        public Matrix SVDdcSolve(Matrix A, Matrix B) => new Matrix(A.Data.PseudoInverse() * B.Data);
    }
}
