using System;
using MathNet.Numerics.LinearAlgebra;

namespace DotNumerics.ODE
{
    /// <summary>
    /// What the four solvers share: the tolerances, stepping to each output time, and for the
    /// fixed-step methods an error control by step doubling over each output interval.
    /// </summary>
    public abstract class OdeSolver
    {
        protected readonly OdeFunction Function;
        protected readonly int NEquations;
        protected readonly double[] RelTolerances;
        protected readonly double[] AbsTolerances;

        /// <summary>
        /// Substeps per output interval of a fixed-step method; adapted to the tolerances.
        /// </summary>
        private int substeps = 1;

        protected OdeSolver(OdeFunction function, int numEquations)
        {
            Function = function;
            NEquations = numEquations;
            RelTolerances = new double[numEquations];
            AbsTolerances = new double[numEquations];
            RelTol = 1.0E-3;
            AbsTol = 1.0E-6;
        }

        public double RelTol
        {
            get { return RelTolerances[0]; }
            set { for (int i = 0; i < NEquations; i++) RelTolerances[i] = value; }
        }

        public double AbsTol
        {
            get { return AbsTolerances[0]; }
            set { for (int i = 0; i < NEquations; i++) AbsTolerances[i] = value; }
        }

        /// <summary>
        /// Rows [t, y1 ... yn] at t0, t0 + deltaT, ... up to tEnd.
        /// </summary>
        public double[,] Solve(double[] y0, double t0, double deltaT, double tEnd, object obj)
        {
            int rows = (int)Math.Floor((tEnd - t0) / deltaT + 1.0E-9) + 1;
            var result = new double[rows, NEquations + 1];
            var y = (double[])y0.Clone();
            double t = t0;
            for (int row = 0; row < rows; row++)
            {
                double tOut = t0 + row * deltaT;
                if (row > 0) y = Advance(t, y, tOut, obj);
                t = tOut;
                result[row, 0] = t;
                for (int i = 0; i < NEquations; i++) result[row, i + 1] = y[i];
            }
            return result;
        }

        /// <summary>
        /// The state at tOut: the interval is integrated with m and with 2m substeps until the two
        /// agree within the tolerances.
        /// </summary>
        protected virtual double[] Advance(double t, double[] y, double tOut, object obj)
        {
            for (;;)
            {
                double[] coarse = Integrate(t, y, tOut, substeps, obj);
                double[] fine = Integrate(t, y, tOut, 2 * substeps, obj);
                var difference = new double[NEquations];
                for (int i = 0; i < NEquations; i++) difference[i] = (fine[i] - coarse[i]) / (Math.Pow(2, Order) - 1);
                double error = ErrorNorm(difference, y, fine);
                if (error <= 1)
                {
                    if (error < 0.01 && substeps > 1) substeps /= 2;
                    return fine;
                }
                substeps *= 2;
                if (substeps > 1 << 20) throw new Exception("The step size became too small at t = " + t + ".");
            }
        }

        /// <summary>
        /// The order of the method's global error, for the step-doubling estimate.
        /// </summary>
        protected virtual int Order => 4;

        /// <summary>
        /// The state at tOut after m equal substeps of the method.
        /// </summary>
        protected virtual double[] Integrate(double t, double[] y, double tOut, int m, object obj)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The root mean square of the error, each component scaled by its tolerance.
        /// </summary>
        protected double ErrorNorm(double[] error, double[] y, double[] yNew)
        {
            double sum = 0;
            for (int i = 0; i < NEquations; i++)
            {
                double scale = AbsTolerances[i] + RelTolerances[i] * Math.Max(Math.Abs(y[i]), Math.Abs(yNew[i]));
                sum += (error[i] / scale) * (error[i] / scale);
            }
            return Math.Sqrt(sum / NEquations);
        }

        protected static double[] Combine(double[] y, double h, params (double weight, double[] f)[] terms)
        {
            var r = (double[])y.Clone();
            foreach (var term in terms)
                for (int i = 0; i < r.Length; i++) r[i] += h * term.weight * term.f[i];
            return r;
        }

        /// <summary>
        /// The Jacobian ∂f/∂y by forward differences.
        /// </summary>
        protected Matrix<double> Jacobian(double t, double[] y, double[] f, object obj)
        {
            var jacobian = Matrix<double>.Build.Dense(NEquations, NEquations);
            for (int k = 0; k < NEquations; k++)
            {
                var shifted = (double[])y.Clone();
                double delta = Math.Sqrt(2.2E-16) * Math.Max(Math.Abs(y[k]), 1.0);
                shifted[k] += delta;
                double[] g = Function(t, shifted, obj);
                for (int i = 0; i < NEquations; i++) jacobian[i, k] = (g[i] - f[i]) / delta;
            }
            return jacobian;
        }

        /// <summary>
        /// Newton iterations for G(x) = 0 with a fixed iteration matrix M ≈ ∂G/∂x.
        /// </summary>
        protected static double[] Newton(Func<double[], double[]> G, double[] x, Matrix<double> M)
        {
            var lu = M.LU();
            for (int iteration = 0; iteration < 50; iteration++)
            {
                var step = lu.Solve(Vector<double>.Build.DenseOfArray(G(x)));
                double size = 0;
                for (int i = 0; i < x.Length; i++)
                {
                    x[i] -= step[i];
                    size = Math.Max(size, Math.Abs(step[i]) / (1.0E-2 + Math.Abs(x[i])));
                }
                if (size < 1.0E-10) return x;
            }
            throw new Exception("The Newton iterations did not converge.");
        }
    }
}
