/*
 * Exposes a least squares solve by complete orthogonal factorization to the host's expression
 * engine. TryEvaluateExpression evaluates A and B, copies each into a DotNumerics Matrix, passes
 * both to LinearLeastSquares.COFSolve and copies the real solution back as a host matrix.
 * GetTermInfo reuses the Info term set by the constructor and declares A as a matrix and B as a
 * column vector.
 */
namespace DotNumericsPlugin.Functions
{
    using SMath.Math;
    using SMath.Math.Numeric;
    using SMath.Manager;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public class LinAlgLLSCOF : IFunction
    {
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a omplete orthogonal factorization of A." },
            { "RUS", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a omplete orthogonal factorization of A." },
            { "UKR", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a omplete orthogonal factorization of A." },
            { "BEL", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a omplete orthogonal factorization of A." }
        };

        /// <summary>
        /// Holds 2, matching the two ArgumentInfo entries built in GetTermInfo.
        /// </summary>
        public static int[] Arguments = { 2 };

        public LinAlgLLSCOF(Int32 childCount)
        {
            Info = new Term("dn_LinAlgLLS_COF", TermType.Function, childCount);
        }

        public Term Info { get; private set; }

        public TermInfo GetTermInfo(String lang)
        {
            // Any lang that is not an exact key falls back to the "ENG" text.
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            // Order matters here: position 0 is A and position 1 is B, the same order in which
            // TryEvaluateExpression reads value.Items.
            ArgumentSections[] a = {ArgumentSections.Matrix, ArgumentSections.ColumnVector };

            return new TermInfo(
                Info.Text, Info.Type, desc,
                FunctionSections.Unknown, true,
                a.Select(t => new ArgumentInfo(t)).ToArray());
        }

        public Boolean TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {

            var arg1 = (TMatrix)Computation.NumericCalculation(value.Items[0], context);
            var m0 = arg1.unit.GetLength(0);
            var n0 = arg1.unit.GetLength(1);
            var A = new DotNumerics.LinearAlgebra.Matrix(m0, n0);
            for (int i0 = 0; i0 < m0; ++i0)
            {
                for (int i1 = 0; i1 < n0; ++i1)
                {
                    A[i0, i1] = arg1.unit[i0, i1].obj.ToDouble();
                }
            }
            var arg2 = (TMatrix)Computation.NumericCalculation(value.Items[1], context);
            // m0 and n0 are reused for B. B's full shape is copied, so a 3-by-2 B passes all 6
            // elements even though the hint says column vector.
            m0 = arg2.unit.GetLength(0);
            n0 = arg2.unit.GetLength(1);
            var B = new DotNumerics.LinearAlgebra.Matrix(m0, n0);
            for (int i0 = 0; i0 < m0; ++i0)
            {
                for (int i1 = 0; i1 < n0; ++i1)
                {
                    B[i0, i1] = arg2.unit[i0, i1].obj.ToDouble();
                }
            }
            var solver = new DotNumerics.LinearAlgebra.LinearLeastSquares();
            // x comes back as a real Matrix, and its shape, not A's or B's, sizes the result.
            var x = solver.COFSolve(A, B);
            var m = new TMatrix(new TNumber[x.RowCount, x.ColumnCount]);
            for (int i0 = 0; i0 < x.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < x.ColumnCount; ++i1)
                {
                    // Each double is cast to TNumber, so the result holds real values only.
                    m.unit.SetValue((TNumber)x[i0, i1], i0, i1);
                }
            }
            result = Entry.Create(m.ToTerms());
            return true;
        }

        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true without setting result; the solve runs only in TryEvaluateExpression.
            return true;
        }
    }
}
