/*
 * Exposes eigenvector computation to the host's expression engine. TryEvaluateExpression evaluates
 * its one argument to a matrix, copies it into a DotNumerics Matrix, runs EigenSystem and converts
 * only the eigenvector matrix back into complex host numbers. The constructor sets Info, and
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


    public class LinAlgEigenvectors : IFunction
    {
        /// <summary>
        /// All four texts are identical, so every supported language shows the same English
        /// wording.
        /// </summary>
        private Dictionary<String, String> _description = new Dictionary<String, String>()
        {
            { "ENG", "( A ) computes the eigenvectors of a square matrix (general, symmetric, symmetric band and complex general matrices)." },
            { "RUS", "( A ) computes the eigenvectors of a square matrix (general, symmetric, symmetric band and complex general matrices)." },
            { "UKR", "( A ) computes the eigenvectors of a square matrix (general, symmetric, symmetric band and complex general matrices)." },
            { "BEL", "( A ) computes the eigenvectors of a square matrix (general, symmetric, symmetric band and complex general matrices)." }
        };

        /// <summary>
        /// Holds 1, the same count as the single matrix ArgumentInfo declared in GetTermInfo.
        /// </summary>
        public static int[] Arguments = { 1 };

        public LinAlgEigenvectors(Int32 childCount)
        {
            Info = new Term("dn_LinAlgEigenvectors", TermType.Function, childCount);
        }

        public Term Info { get; private set; }

        public TermInfo GetTermInfo(String lang)
        {
            // The key match is exact and case-sensitive, so "eng" or a null lang falls back to
            // "ENG".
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
            // The copy has the same shape as the input: a 2-by-2 argument gives m0 = n0 = 2 and 4
            // copied elements.
            var A = new DotNumerics.LinearAlgebra.Matrix(m0, n0);
            for (int i0 = 0; i0 < m0; ++i0)
            {
                for (int i1 = 0; i1 < n0; ++i1)
                {
                    A[i0, i1] = arg1.unit[i0, i1].obj.ToDouble();
                }
            }
            var eisys = new DotNumerics.LinearAlgebra.EigenSystem();
            DotNumerics.LinearAlgebra.ComplexMatrix out_eigenVectorMatrix;
            // The eigenvalues returned by this overload are discarded. Only the out matrix feeds
            // the result, so its shape sets the result's shape.
            eisys.GetEigenvalues(A, out out_eigenVectorMatrix);
            var m = new TMatrix(new TNumber[out_eigenVectorMatrix.RowCount, out_eigenVectorMatrix.ColumnCount]);
            for (int i0 = 0; i0 < out_eigenVectorMatrix.RowCount; ++i0)
            {
                for (int i1 = 0; i1 < out_eigenVectorMatrix.ColumnCount; ++i1)
                {
                    // Real and Imaginary parts are both kept, so complex vector entries survive
                    // the copy.
                    var x = new TComplex(out_eigenVectorMatrix[i0, i1].Real, out_eigenVectorMatrix[i0, i1].Imaginary);
                    m.unit.SetValue((TNumber)x, i0, i1);
                }
            }
            result = Entry.Create(m.ToTerms());
            return true;
        }


        public Boolean NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            // Returns true and leaves result untouched; evaluation is done in
            // TryEvaluateExpression.
            return true;
        }
    }
}
