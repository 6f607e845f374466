/*
 * Replaces the base class's step doubling with adaptive steps. Each attempt builds seven stages,
 * takes the fifth-order combination as the new state and uses the embedded difference as its
 * error. A step is accepted when the scaled error norm is at most 1, and the next size is rescaled
 * from that norm either way. Because h is a field, the last proposed size carries into the next
 * output interval.
 */
using System;

namespace DotNumerics.ODE
{
    /// <summary>
    /// The explicit Runge-Kutta (4)5 pair of Dormand and Prince with step-size control, for
    /// nonstiff systems.
    /// </summary>
    public class OdeExplicitRungeKutta45 : OdeSolver
    {
        private static readonly double[] C = { 0, 1.0 / 5, 3.0 / 10, 4.0 / 5, 8.0 / 9, 1, 1 };
        private static readonly double[][] A =
        {
            new double[0],
            new[] { 1.0 / 5 },
            new[] { 3.0 / 40, 9.0 / 40 },
            new[] { 44.0 / 45, -56.0 / 15, 32.0 / 9 },
            new[] { 19372.0 / 6561, -25360.0 / 2187, 64448.0 / 6561, -212.0 / 729 },
            new[] { 9017.0 / 3168, -355.0 / 33, 46732.0 / 5247, 49.0 / 176, -5103.0 / 18656 },
            new[] { 35.0 / 384, 0, 500.0 / 1113, 125.0 / 192, -2187.0 / 6784, 11.0 / 84 }
        };
        /// <summary>
        /// Fifth-order weights less the fourth-order ones: the estimate of the local error.
        /// </summary>
        private static readonly double[] E = { 71.0 / 57600, 0, -71.0 / 16695, 71.0 / 1920, -17253.0 / 339200, 22.0 / 525, -1.0 / 40 };

        private double h;

        public OdeExplicitRungeKutta45(OdeFunction function, int numEquations) : base(function, numEquations)
        {
        }

        protected override double[] Advance(double t, double[] y, double tOut, object obj)
        {
            // Only while h is still zero: one tenth of the first output interval.
            if (h <= 0) h = (tOut - t) / 10;
            // The relative slack keeps round-off in t from forcing a vanishingly small last step.
            while (t < tOut - 1.0E-12 * Math.Abs(tOut))
            {
                // Clipping to the remaining span lands exactly on tOut, and a clipped step also
                // sets the base for the next h.
                double step = Math.Min(h, tOut - t);
                var k = new double[7][];
                for (int s = 0; s < 7; s++)
                {
                    var stage = (double[])y.Clone();
                    for (int j = 0; j < s; j++)
                        for (int i = 0; i < NEquations; i++) stage[i] += step * A[s][j] * k[j][i];
                    k[s] = Function(t + C[s] * step, stage, obj);
                }
                // The last row of A doubles as the fifth-order weights; its zero second weight
                // leaves k[1] out.
                var yNew = Combine(y, step, (A[6][0], k[0]), (A[6][2], k[2]), (A[6][3], k[3]), (A[6][4], k[4]), (A[6][5], k[5]));
                var error = new double[NEquations];
                for (int i = 0; i < NEquations; i++)
                    for (int s = 0; s < 7; s++) error[i] += step * E[s] * k[s][i];
                double norm = ErrorNorm(error, y, yNew);
                if (norm <= 1)
                {
                    t += step;
                    y = yNew;
                }
                // The factor 0.9·norm^(-1/5) is held within [0.2, 5]: a norm of 32 gives 0.45, and
                // a zero norm is floored so that the factor reaches the cap of 5.
                h = step * Math.Min(5, Math.Max(0.2, 0.9 * Math.Pow(Math.Max(norm, 1.0E-10), -0.2)));
            }
            return y;
        }
    }
}
