/*
 * Wraps a MathNet complex matrix so callers outside the assembly can read its elements and
 * dimensions, but cannot change them.
 */
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// A dense matrix of complex numbers (Real, Imaginary).
    /// </summary>
    public class ComplexMatrix
    {
        internal readonly Matrix<Complex> Data;

        /// <summary>
        /// Keeps a reference to the given matrix, so later changes to it show through this wrapper.
        /// </summary>
        internal ComplexMatrix(Matrix<Complex> data)
        {
            Data = data;
        }

        public Complex this[int row, int column] => Data[row, column];

        public int RowCount => Data.RowCount;

        public int ColumnCount => Data.ColumnCount;
    }
}
