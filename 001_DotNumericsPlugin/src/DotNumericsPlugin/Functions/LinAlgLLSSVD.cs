/*
 * Exposes a least squares solve based on singular value decomposition to the host's expression
 * engine. TryEvaluateExpression evaluates A and B, copies both into DotNumerics matrices, calls
 * LinearLeastSquares.SVDdcSolve and writes the real solution back as a host matrix. GetTermInfo
 * describes the call from the Info term the constructor sets, with a matrix and a column vector as
 * arguments.
 */
namespace DotNumericsPlugin.Functions
{
    using SMath.Math;
    using SMath.Math.Numeric;
    using SMath.Manager;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public class LinAlgLLSSVD : IFunction
    {
        /// <summary>
        /// GetTermInfo picks one of these by exact key, and all four hold the same English text.
        /// </summary>
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using the singular value decomposition of A." },
            { "RUS", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using the singular value decomposition of A." },
            { "UKR", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using the singular value decomposition of A." },
            { "BEL", "( A, B ) computes the minimum-norm solution to a real linear least squares problem. Using the singular value decomposition of A." }
        };

        /// <summary>
        /// Holds 2, agreeing with the two argument hints in GetTermInfo.
        /// </summary>
        public static int[] Arguments = { 2 };

        public LinAlgLLSSVD(Int32 childCount)
        {
            Info = new Term("dn_LinAlgLLS_SVD", TermType.Function, childCount);
        }

        public Term Info { get; private set; }

        public TermInfo GetTermInfo(String lang)
        {
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            ArgumentSections[] a = { ArgumentSections.Matrix, ArgumentSections.ColumnVector };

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
            m0 = arg2.unit.GetLength(0);
            n0 = arg2.unit.GetLength(1);
            // B keeps its own row and column counts, so a multi-column right-hand side is copied
            // whole, not cut to one column.
            var B = new DotNumerics.LinearAlgebra.Matrix(m0, n0);
            for (int i0 = 0; i0 < m0; ++i0)
            {
                for (int i1 = 0; i1 < n0; ++i1)
                {
                    B[i0, i1] = arg2.unit[i0, i1].obj.ToDouble();
                }
            }
            var solver = new DotNumerics.LinearAlgebra.LinearLeastSquares();
            // A and B are handed over with their shapes unchanged; the returned Matrix x decides
            // the output size.
            var x = solver.SVDdcSolve(A, B);
            var m = new TMatrix(new TNumber[x.RowCount, x.ColumnCount]);
            for (int i0 = 0; i0 < x.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < x.ColumnCount; ++i1)
                {
                    m.unit.SetValue((TNumber)x[i0, i1], i0, i1);
                }
            }
            result = Entry.Create(m.ToTerms());
            // Always returns true. An exception in the steps above leaves result unassigned and
            // propagates.
            return true;
        }

        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true without writing result; all the work is in TryEvaluateExpression.
            return true;
        }
    }
}
