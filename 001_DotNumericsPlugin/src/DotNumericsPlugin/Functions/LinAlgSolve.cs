/*
 * Exposes a solve of the linear system A * X = B to the host's expression engine.
 * TryEvaluateExpression evaluates A and B, copies both into DotNumerics matrices, calls
 * LinearEquations.Solve and converts the real solution X back into a host matrix. GetTermInfo
 * reports the name and type from the Info term the constructor sets, plus a matrix argument and a
 * column vector argument.
 */
namespace DotNumericsPlugin.Functions
{
    using SMath.Math;
    using SMath.Math.Numeric;
    using SMath.Manager;
    using System.Collections.Generic;
    using System;
    using System.Linq;

    public class LinAlgSolve : IFunction
    {
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A, B ) computes the solution to a real system of linear equations (general, band and tridiagonal matrices): A * X = B." },
            { "RUS", "( A, B ) computes the solution to a real system of linear equations (general, band and tridiagonal matrices): A * X = B." },
            { "UKR", "( A, B ) computes the solution to a real system of linear equations (general, band and tridiagonal matrices): A * X = B." },
            { "BEL", "( A, B ) computes the solution to a real system of linear equations (general, band and tridiagonal matrices): A * X = B." }
        };

        /// <summary>
        /// Holds 2, matching the two argument hints in GetTermInfo.
        /// </summary>
        public static int[] Arguments = { 2 };

        public LinAlgSolve(Int32 childCount)
        {
            Info = new Term("dn_LinAlgSolve", TermType.Function, childCount);
        }

        public Term Info { get; private set; }

        public TermInfo GetTermInfo(String lang)
        {
            // The key match is exact and case-sensitive, with "ENG" as the fallback.
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            // Index 0 is A and index 1 is B, the same order in which value.Items is read.
            ArgumentSections[] a = { ArgumentSections.Matrix, ArgumentSections.ColumnVector };

            return new TermInfo(
                Info.Text, Info.Type, desc,
                FunctionSections.Unknown, true,
                a.Select(t => new ArgumentInfo(t)).ToArray());
        }

        public Boolean TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {

            // For a 3-by-3 A, m0 = n0 = 3 and the loops copy 9 values as doubles.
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
            // B's own dimensions replace A's here. With a 3-by-1 B, m0 = 3 and n0 = 1, so 3 values
            // are copied.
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
            var solver = new DotNumerics.LinearAlgebra.LinearEquations();
            // x is real, and its RowCount and ColumnCount size the host result.
            var x = solver.Solve(A, B);
            var m = new TMatrix(new TNumber[x.RowCount, x.ColumnCount]);
            for (int i0 = 0; i0 < x.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < x.ColumnCount; ++i1)
                {
                    m.unit.SetValue((TNumber)x[i0, i1], i0, i1);
                }
            }
            result = Entry.Create(m.ToTerms());
            // There is no false return; exceptions propagate to the caller.
            return true;
        }

        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true without assigning result; solving happens in TryEvaluateExpression.
            return true;
        }
    }
}
