/*
 * Adds an SMath function named dn_MatrixInverse that inverts a matrix numerically with
 * DotNumerics. TryEvaluateExpression evaluates the single argument to a TMatrix and copies each
 * entry as a double into a DotNumerics Matrix. It then calls Inverse and copies every element back
 * into a new TMatrix of the inverse's size, which becomes the result entry. GetTermInfo supplies
 * the localized description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Function;
using SMath.Math.Numeric;
using DotNumerics.LinearAlgebra;

namespace DotNumericsPlugin.Functions {
	public class MatrixInverse : IFunction {
		private Dictionary<string, string> _description = new Dictionary<string, string> {
			{ "ENG", "( A ) calculate the inverse matrix." },
			{ "RUS", "( A ) вычислить обратную матрицу." },
			{ "UKR", "( A ) вычислить обратную матрицу." },
			{ "BEL", "( A ) вычислить обратную матрицу." }
		};

		public MatrixInverse(int childCount) {
			Info = new Term("dn_MatrixInverse", TermType.Function, childCount);
		}

		public Term Info { get; private set; }

		public static int[] Arguments = new[] { 1 };

		public TermInfo GetTermInfo(string lang) {
			// Uses the English text when the requested language code has no entry.
			string desc = _description.Any(p => p.Key.Equals(lang)) ? _description[lang] : _description["ENG"];
			return new TermInfo(Info.Text, Info.Type, desc, FunctionSections.None, true, 
				new ArgumentInfo(ArgumentSections.Any));
		}
		public bool TryEvaluateExpression(Entry value, Store context, ref Entry result) {
			// The explicit cast throws InvalidCastException when the argument does not evaluate to
			// a matrix.
			TMatrix arg = (TMatrix)Computation.NumericCalculation(value.Items[0], context);

			int M = arg.unit.GetLength(0);
			int N = arg.unit.GetLength(1);

			Matrix matrix = new Matrix(M, N);

			for (int i = 0; i < M; i++) {
				for (int j = 0; j < N; j++) {
					matrix[i, j] = arg.unit[i, j].obj.ToDouble();
				}
			}

			Matrix invMatrix = matrix.Inverse();

			TMatrix resM = new TMatrix(new TNumber[invMatrix.RowCount, invMatrix.ColumnCount]);

			for (int i = 0; i < invMatrix.RowCount; i++) {
				for (int j = 0; j < invMatrix.ColumnCount; j++) {
					resM.unit.SetValue((TNumber)invMatrix[i, j], i, j);
				}
			}

			result = Entry.Create(resM.ToTerms());

			return true;
		}
		public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result) {
			return true;
		}
	}
}
