/*
 * Exposes a least squares solve by QR or LQ factorization to the host's expression engine.
 * TryEvaluateExpression evaluates A and then B, copies each into a DotNumerics Matrix, calls
 * LinearLeastSquares.QRorLQSolve and converts the real result back into a host matrix. The
 * constructor must set Info first, since GetTermInfo takes the name and type from it.
 */
namespace DotNumericsPlugin.Functions
{
    using SMath.Math;
    using SMath.Math.Numeric;
    using SMath.Manager;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public class LinAlgLLSQRorLQ : IFunction
    {
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a QR or LQ factorization of A." },
            { "RUS", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a QR or LQ factorization of A." },
            { "UKR", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a QR or LQ factorization of A." },
            { "BEL", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using a QR or LQ factorization of A." }
        };

        /// <summary>
        /// Holds 2, the same count as the argument list in GetTermInfo.
        /// </summary>
        public static int[] Arguments = { 2 };

        public LinAlgLLSQRorLQ(Int32 childCount)
        {
            Info = new Term("dn_LinAlgLLS_QRorLQ", TermType.Function, childCount);
        }

        public Term Info { get; private set; }

        public TermInfo GetTermInfo(String lang)
        {
            // The key match is exact, so any other lang, null included, gets the "ENG" text.
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            // A is position 0 and B is position 1, which must agree with the value.Items order
            // used below.
            ArgumentSections[] a = { ArgumentSections.Matrix, ArgumentSections.ColumnVector };

            return new TermInfo(
                Info.Text, Info.Type, desc,
                FunctionSections.Unknown, true,
                a.Select(t => new ArgumentInfo(t)).ToArray());
        }

        public Boolean TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {

            // For a 4-by-2 A, m0 = 4 and n0 = 2, and the loops copy 8 elements row by row.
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
            // The counters are reassigned to B's shape before B is copied, so the two loops never
            // share dimensions.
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
            // The returned real Matrix alone sizes the result matrix built next.
            var x = solver.QRorLQSolve(A, B);
            var m = new TMatrix(new TNumber[x.RowCount, x.ColumnCount]);
            for (int i0 = 0; i0 < x.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < x.ColumnCount; ++i1)
                {
                    // Each double becomes a TNumber through a cast.
                    m.unit.SetValue((TNumber)x[i0, i1], i0, i1);
                }
            }
            result = Entry.Create(m.ToTerms());
            return true;
        }

        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true without assigning result; evaluation lives in TryEvaluateExpression.
            return true;
        }
    }
}
