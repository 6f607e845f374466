using System;
using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.ODE
{
    /// <summary>
    /// The 3-stage implicit Runge-Kutta method of order 5 (Radau IIA), solved by Newton
    /// iterations on a finite-difference Jacobian, for stiff systems.
    /// </summary>
    public class OdeImplicitRungeKutta5 : OdeSolver
    {
        private static readonly double S6 = Math.Sqrt(6);
        private static readonly double[] C = { (4 - S6) / 10, (4 + S6) / 10, 1 };
        private static readonly double[,] A =
        {
            { (88 - 7 * S6) / 360, (296 - 169 * S6) / 1800, (-2 + 3 * S6) / 225 },
            { (296 + 169 * S6) / 1800, (88 + 7 * S6) / 360, (-2 - 3 * S6) / 225 },
            { (16 - S6) / 36, (16 + S6) / 36, 1.0 / 9 }
        };

        public OdeImplicitRungeKutta5(OdeFunction function, int numEquations) : base(function, numEquations)
        {
        }

        /// <summary>
        /// Stiff problems reduce the method to its stage order 3.
        /// </summary>
        protected override int Order => 3;

        protected override double[] Integrate(double t, double[] y, double tOut, int m, object obj)
        {
            int n = NEquations;
            double h = (tOut - t) / m;
            for (int step = 0; step < m; step++)
            {
                double tn = t + step * h;
                var yn = y;
                var J = Jacobian(tn, yn, Function(tn, yn, obj), obj);
                // Unknowns Z = (Z1, Z2, Z3), Zi = h Σj aij f(tn + cj h, yn + Zj); y = yn + Z3.
                double[] G(double[] z)
                {
                    var f = new double[3][];
                    for (int j = 0; j < 3; j++)
                    {
                        var stage = new double[n];
                        for (int i = 0; i < n; i++) stage[i] = yn[i] + z[j * n + i];
                        f[j] = Function(tn + C[j] * h, stage, obj);
                    }
                    var g = new double[3 * n];
                    for (int k = 0; k < 3; k++)
                        for (int i = 0; i < n; i++)
                            g[k * n + i] = z[k * n + i] - h * (A[k, 0] * f[0][i] + A[k, 1] * f[1][i] + A[k, 2] * f[2][i]);
                    return g;
                }
                var M = Matrix<double>.Build.DenseIdentity(3 * n);
                for (int k = 0; k < 3; k++)
                    for (int j = 0; j < 3; j++)
                        M.SetSubMatrix(k * n, j * n, M.SubMatrix(k * n, n, j * n, n) - h * A[k, j] * J);
                var Z = Newton(G, new double[3 * n], M);
                y = new double[n];
                for (int i = 0; i < n; i++) y[i] = yn[i] + Z[2 * n + i];
            }
            return y;
        }
    }
}
