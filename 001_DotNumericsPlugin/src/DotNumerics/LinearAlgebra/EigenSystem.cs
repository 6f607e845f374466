using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// Eigenvalues and eigenvectors of a general real square matrix.
    /// </summary>
    public class EigenSystem
    {
        /// <summary>
        /// The eigenvalues as a column.
        /// </summary>
        public ComplexMatrix GetEigenvalues(Matrix A)
        {
            return new ComplexMatrix(A.Data.Evd().EigenValues.ToColumnMatrix());
        }

        /// <summary>
        /// The eigenvalues as a column, and the eigenvectors as complex columns in the same order.
        /// </summary>
        public ComplexMatrix GetEigenvalues(Matrix A, out ComplexMatrix eigenvectors)
        {
            var evd = A.Data.Evd();
            var values = evd.EigenValues;
            var real = evd.EigenVectors;
            int n = values.Count;
            var vectors = Matrix<Complex>.Build.Dense(n, n);
            for (int j = 0; j < n; j++)
            {
                if (values[j].Imaginary == 0)
                {
                    for (int i = 0; i < n; i++) vectors[i, j] = real[i, j];
                    continue;
                }
                // A complex pair a ± bi keeps the real and imaginary parts of its eigenvector in
                // two neighbouring real columns: the first of the pair is v = re + i·im.
                for (int i = 0; i < n; i++)
                {
                    var v = new Complex(real[i, j], real[i, j + 1]);
                    vectors[i, j] = v;
                    vectors[i, j + 1] = Complex.Conjugate(v);
                }
                j++;
            }
            eigenvectors = new ComplexMatrix(vectors);
            return new ComplexMatrix(values.ToColumnMatrix());
        }
    }
}
