using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// A dense matrix of doubles; the numerical work is handed on to MathNet.Numerics.
    /// </summary>
    public class Matrix
    {
        internal readonly Matrix<double> Data;

        public Matrix(int rows, int columns) : this(Matrix<double>.Build.Dense(rows, columns)) { }

        internal Matrix(Matrix<double> data)
        {
            Data = data;
        }

        public double this[int row, int column]
        {
            get { return Data[row, column]; }
            set { Data[row, column] = value; }
        }

        public int RowCount => Data.RowCount;

        public int ColumnCount => Data.ColumnCount;

        public Matrix Inverse() => new Matrix(Data.Inverse());
    }
}
