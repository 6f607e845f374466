/*
 * Connects DotNumerics ODE solvers to SMath. Functions fits the OdeFunction signature, and its
 * Options carry the system expression, context, dimension N and a matrix flag. Each call
 * overwrites the expression's first two arguments with t and the state, evaluates it, and reads N
 * derivatives from the first column of the result.
 */
using SMath.Manager;
using SMath.Math;
using SMath.Math.Function;
using SMath.Math.Numeric;

namespace DotNumericsPlugin.Functions {
	public class ODEBase {
		public class Options{
			public bool isMatrix;
			public int N;
			public Store context;
			public Entry system;

			public Options(bool isMatrix, int N, Entry system, ref Store context) {
				this.isMatrix = isMatrix;
				this.N = N;
				this.context = context;
				this.system = system;
			}
		}

		public static double[] Functions(double t, double[] x, object obj){
			Options o = (Options)obj;
			Store context = o.context;
			Entry system = o.system;
			system.Items[0] = Entry.Create(new TDouble(t).ToTerms());
			if (o.isMatrix) {
				TMatrix Mat = new TMatrix(new TNumber[o.N, 1]);
				for (int i = 0; i < o.N; i++) {
					Mat.unit.SetValue(new TNumber((TInfinity)x[i]), i, 0);
				}
				system.Items[1] = Entry.Create(Mat.ToTerms());
			} else {
				// In scalar mode only x[0] is passed, but the result is still read as an N-row
				// matrix.
				system.Items[1] = Entry.Create(new TDouble(x[0]).ToTerms());
			}
			TMatrix derivatives = (TMatrix)Computation.NumericCalculation(system, context);
			double[] dx = new double[o.N];
			for (int i = 0; i < o.N; i++) {
				dx[i] = derivatives.unit[i, 0].obj.ToDouble();
			}
			return dx;
		}

	}
}
