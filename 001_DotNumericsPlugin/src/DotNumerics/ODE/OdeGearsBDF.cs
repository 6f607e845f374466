using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.ODE
{
    /// <summary>
    /// Gear's backward differentiation formula of order 2 (started with one backward Euler step),
    /// solved by Newton iterations on a finite-difference Jacobian, for stiff systems.
    /// </summary>
    public class OdeGearsBDF : OdeSolver
    {
        public OdeGearsBDF(OdeFunction function, int numEquations) : base(function, numEquations)
        {
        }

        /// <summary>
        /// One relative tolerance per equation.
        /// </summary>
        public double[] RelTolArray => RelTolerances;

        /// <summary>
        /// One absolute tolerance per equation.
        /// </summary>
        public double[] AbsTolArray => AbsTolerances;

        /// <summary>
        /// Solve is given the initial values again and starts from those, so nothing is kept here.
        /// </summary>
        public void SetInitialValues(double t0, double[] y0)
        {
        }

        protected override int Order => 2;

        protected override double[] Integrate(double t, double[] y, double tOut, int m, object obj)
        {
            double h = (tOut - t) / m;
            double[] previous = null;
            for (int n = 0; n < m; n++)
            {
                double tNew = t + (n + 1) * h;
                var J = Jacobian(tNew, y, Function(tNew, y, obj), obj);
                // BDF1: y' = y - yn - h f;  BDF2: y' = y - 4/3 yn + 1/3 yn-1 - 2/3 h f.
                double beta = previous == null ? 1 : 2.0 / 3;
                var yn = y;
                var ynm1 = previous;
                double[] G(double[] x)
                {
                    var fx = Function(tNew, x, obj);
                    var g = new double[x.Length];
                    for (int i = 0; i < x.Length; i++)
                        g[i] = ynm1 == null ? x[i] - yn[i] - h * fx[i] : x[i] - 4.0 / 3 * yn[i] + 1.0 / 3 * ynm1[i] - beta * h * fx[i];
                    return g;
                }
                var M = Matrix<double>.Build.DenseIdentity(NEquations) - beta * h * J;
                previous = y;
                y = Newton(G, (double[])y.Clone(), M);
            }
            return y;
        }
    }
}
