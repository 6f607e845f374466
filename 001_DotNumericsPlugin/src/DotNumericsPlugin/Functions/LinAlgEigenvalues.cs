/*
 * Exposes eigenvalue computation to the host's expression engine. TryEvaluateExpression evaluates
 * its one argument to a matrix, copies it into a DotNumerics Matrix, asks EigenSystem for the
 * eigenvalues and copies them back as complex host numbers. The constructor sets Info, and
 * GetTermInfo reuses it for the name and type.
 */
namespace DotNumericsPlugin.Functions
{
    using SMath.Math;
    using SMath.Math.Numeric;
    using SMath.Manager;
    using System.Collections.Generic;
    using System.Linq;
    using System;


    public class LinAlgEigenvalues : IFunction
    {
        /// <summary>
        /// GetTermInfo looks these up by exact key, and all four texts are identical.
        /// </summary>
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A ) computes the eigenvalues of a square matrix (general, symmetric, symmetric band and complex general matrices)." },
            { "RUS", "( A ) computes the eigenvalues of a square matrix (general, symmetric, symmetric band and complex general matrices)." },
            { "UKR", "( A ) computes the eigenvalues of a square matrix (general, symmetric, symmetric band and complex general matrices)." },
            { "BEL", "( A ) computes the eigenvalues of a square matrix (general, symmetric, symmetric band and complex general matrices)." }
        };

        public static int[] Arguments = { 1 };

        public LinAlgEigenvalues(Int32 childCount)
        {
            Info = new Term("dn_LinAlgEigenvalues", TermType.Function, childCount);
        }


        public Term Info { get; private set; }


        public TermInfo GetTermInfo(String lang)
        {
            // An unknown or null lang, such as "DEU", falls back to the "ENG" text.
            string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];

            return new TermInfo(
                Info.Text, Info.Type, desc, 
                FunctionSections.Unknown, true,
                new[] { new ArgumentInfo(ArgumentSections.Matrix) });
        }

        public Boolean TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {

            // For a 3-by-3 argument, m0 and n0 are both 3 and the loops copy all 9 elements, row
            // index first.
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
            var eisys = new DotNumerics.LinearAlgebra.EigenSystem();
            var eigvals = eisys.GetEigenvalues(A);
            var m = new TMatrix(new TNumber[eigvals.RowCount, eigvals.ColumnCount]);
            for (int i0 = 0; i0 < eigvals.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < eigvals.ColumnCount; ++i1)
                {
                    // Because Imaginary is kept, complex eigenvalues of a real matrix are not
                    // reduced to their real part.
                    var x = new TComplex(eigvals[i0, i1].Real, eigvals[i0, i1].Imaginary);
                    m.unit.SetValue((TNumber)x, i0, i1);
                }
            }
            result = Entry.Create(m.ToTerms());
            // There is no false return; any exception thrown above passes straight out.
            return true;
        }


        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true without assigning result; the matrix work happens in
            // TryEvaluateExpression.
            return true;
        }
    }
}
