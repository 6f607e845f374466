/*
 * Exposes singular value decomposition to the host's expression engine. TryEvaluateExpression
 * evaluates its one argument to a matrix, copies it into a DotNumerics Matrix, runs
 * SingularValueDecomposition.ComputeSVD and converts the three output matrices S, U and V into
 * host matrices. These are packed as the elements of a 3-by-1 host matrix, a matrix of matrices,
 * in the order S, U, V.
 */
namespace DotNumericsPlugin.Functions
{
    using SMath.Math;
    using SMath.Math.Numeric;
    using SMath.Manager;
    using System.Collections.Generic;
    using System.Linq;
    using System;


    public class LinAlgSVD : IFunction
    {
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A ) computes the singular value decomposition (SVD) of a real M-by-N matrix: A = U * S * transpose(V)." },
            { "RUS", "( A ) computes the singular value decomposition (SVD) of a real M-by-N matrix: A = U * S * transpose(V)." },
            { "UKR", "( A ) computes the singular value decomposition (SVD) of a real M-by-N matrix: A = U * S * transpose(V)." },
            { "BEL", "( A ) computes the singular value decomposition (SVD) of a real M-by-N matrix: A = U * S * transpose(V)." }
        };

        /// <summary>
        /// Holds 1, the count of the single matrix argument that GetTermInfo declares.
        /// </summary>
        public static int[] Arguments = { 1 };

        public LinAlgSVD(Int32 childCount)
        {
            Info = new Term("dn_LinAlgSVD", TermType.Function, childCount);
        }

        public Term Info { get; private set; }

        public TermInfo GetTermInfo(String lang)
        {
            // An unknown lang, such as "DEU", falls back to the "ENG" text.
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            return new TermInfo(
                Info.Text, Info.Type, desc,
                FunctionSections.Unknown, true,
                new[] { new ArgumentInfo(ArgumentSections.Matrix) });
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
            var solver = new DotNumerics.LinearAlgebra.SingularValueDecomposition();
            DotNumerics.LinearAlgebra.Matrix s, u, v;
            // s, u and v are filled only by this call, so the conversions below must follow it.
            solver.ComputeSVD(A, out s, out u, out v);

            // Each factor is converted using its own shape, so s, u and v can differ in size.
            var ms = new TMatrix(new TNumber[s.RowCount, s.ColumnCount]);
            for (int i0 = 0; i0 < s.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < s.ColumnCount; ++i1)
                {
                    ms.unit.SetValue((TNumber)s[i0, i1], i0, i1);
                }
            }
            var mu = new TMatrix(new TNumber[u.RowCount, u.ColumnCount]);
            for (int i0 = 0; i0 < u.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < u.ColumnCount; ++i1)
                {
                    mu.unit.SetValue((TNumber)u[i0, i1], i0, i1);
                }
            }
            var mv = new TMatrix(new TNumber[v.RowCount, v.ColumnCount]);
            for (int i0 = 0; i0 < v.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < v.ColumnCount; ++i1)
                {
                    mv.unit.SetValue((TNumber)v[i0, i1], i0, i1);
                }
            }

            // The result has one column and three rows: S sits at row 0, U at row 1 and V at row
            // 2. This order differs from the U * S * transpose(V) order in the description.
            var resMat = new TMatrix(new TNumber[3, 1]);
            resMat.unit.SetValue((TNumber)ms, 0, 0);
            resMat.unit.SetValue((TNumber)mu, 1, 0);
            resMat.unit.SetValue((TNumber)mv, 2, 0);

            result = Entry.Create(resMat.ToTerms());
            // Always returns true; exceptions from the cast or from ComputeSVD pass straight out.
            return true;
        }

        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true and leaves result unchanged.
            return true;
        }
    }
}
