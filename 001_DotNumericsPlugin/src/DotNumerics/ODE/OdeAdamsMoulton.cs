/*
 * Advances the state over one output interval in m equal substeps; the inherited Advance picks m
 * by step doubling. The first three substeps use classical Runge-Kutta to build the history of
 * derivatives that the four-step Adams formulas need. After that, each substep predicts,
 * evaluates, corrects and evaluates again.
 */
namespace DotNumerics.ODE
{
    /// <summary>
    /// The Adams-Moulton method of order 4 as a predictor-corrector (Adams-Bashforth predictor,
    /// Adams-Moulton corrector, PECE), started with classical Runge-Kutta steps, for nonstiff
    /// systems.
    /// </summary>
    public class OdeAdamsMoulton : OdeSolver
    {
        public OdeAdamsMoulton(OdeFunction function, int numEquations) : base(function, numEquations)
        {
        }

        protected override double[] Integrate(double t, double[] y, double tOut, int m, object obj)
        {
            double h = (tOut - t) / m;
            var f = new double[m + 1][];
            f[0] = Function(t, y, obj);
            for (int n = 0; n < m; n++)
            {
                double tn = t + n * h;
                // Until four derivatives are stored, the Adams formulas cannot start, so when m is
                // 3 or less every substep is a Runge-Kutta step.
                if (n < 3)
                {
                    var k2 = Function(tn + h / 2, Combine(y, h / 2, (1, f[n])), obj);
                    var k3 = Function(tn + h / 2, Combine(y, h / 2, (1, k2)), obj);
                    var k4 = Function(tn + h, Combine(y, h, (1, k3)), obj);
                    y = Combine(y, h / 6, (1, f[n]), (2, k2), (2, k3), (1, k4));
                }
                else
                {
                    var predicted = Combine(y, h / 24, (55, f[n]), (-59, f[n - 1]), (37, f[n - 2]), (-9, f[n - 3]));
                    var fp = Function(tn + h, predicted, obj);
                    y = Combine(y, h / 24, (9, fp), (19, f[n]), (-5, f[n - 1]), (1, f[n - 2]));
                }
                // The last evaluation, at the corrected y, becomes f[n] for the next predictor and
                // corrector.
                f[n + 1] = Function(tn + h, y, obj);
            }
            return y;
        }
    }
}
