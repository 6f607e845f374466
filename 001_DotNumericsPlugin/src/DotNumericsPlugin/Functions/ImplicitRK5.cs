/*
 * Provides the worksheet function dn_ImplicitRK5, which integrates an ODE system between two
 * bounds with the implicit Runge-Kutta order-5 solver and returns time and state rows as a matrix.
 * TryEvaluateExpression resolves the system argument into a call D(t,x,...) and makes a trial call
 * to confirm that D's result size matches the initial column. It converts bounds, interval count
 * and initial values to doubles and applies the optional worksheet tolerances AbsTol and RelTol.
 * Finally it solves with ODEBase.Functions and an ODEBase.Options bundle and copies the rows out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace DotNumericsPlugin.Functions
{
    public class ImplicitRK5 : IFunction
    {
        /// <summary>
        /// Language-keyed help text. Every entry holds the same English sentence.
        /// </summary>
        private Dictionary<string, string> _description = new Dictionary<string, string>
        {
            {"ENG", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the implicit Runge-Kutta method of order 5."},
            {"RUS", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the implicit Runge-Kutta method of order 5."},
            {"UKR", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the implicit Runge-Kutta method of order 5."},
            {"BEL", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the implicit Runge-Kutta method of order 5."},
        };

        /// <summary>
        /// Holds the single value 5, matching the five items read from value.Items.
        /// </summary>
        public static int[] Arguments = new[] { 5 };
        
        public ImplicitRK5(int childCount)
        {
            // The term stores the worksheet name dn_ImplicitRK5 and the child count given by the
            // caller.
            Info = new Term("dn_ImplicitRK5", TermType.Function, childCount);
        }

        public TermInfo GetTermInfo(string lang)
        {
            // A language code with no entry falls back to ENG.
            string description = _description.Any(p => p.Key.Equals(lang))
            ? _description[lang]
            : _description["ENG"];

            // Argument descriptors in call order: initial values, x1, x2, intvls, then the system
            // D.
            ArgumentInfo[] args = new[]{
                    new ArgumentInfo(ArgumentSections.VariableBindings),
                    new ArgumentInfo(ArgumentSections.Numeric),
                    new ArgumentInfo(ArgumentSections.Numeric),
                    new ArgumentInfo(ArgumentSections.Numeric),
                    new ArgumentInfo(ArgumentSections.Creator, true),
            };

            return new TermInfo(Info.Text, Info.Type, description, FunctionSections.None, true, args);
        }

        public bool TryEvaluateExpression(Entry value, Store context, ref Entry result)
        {
            var init = value.Items[0];
            var x1 = value.Items[1];
            var x2 = value.Items[2];
            var intvls = value.Items[3];
            var sysfunc = value.Items[4];

            // An inline ':' definition: Preprocessing handles the whole entry, and only its
            // left-hand side is kept as the function.
            if (sysfunc.Type == TermType.Symbol && sysfunc.Text == ":")
            {
                var v = sysfunc.Items[0];
                Computation.Preprocessing(sysfunc, context);
                sysfunc = v;
            }

            // A bare name is rebuilt as a call using the variables of its definition from the
            // context. A missing definition throws.
            if (sysfunc.Type == TermType.Identifier)
            {
                var def = context.FirstOrDefault(d => d.Name.Equals(sysfunc.Text));
                if (def == null)
                {
                    throw new Exception(sysfunc + " not defined.");
                }
                sysfunc = new Entry(sysfunc.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
            }
            // D needs at least time and state arguments.
            if (sysfunc.ArgsCount < 2)
            {
                throw new Exception(sysfunc + " - required form is D(t,x[,...]).");
            }

            var initColumn = (TMatrix)Computation.NumericCalculation(init, context);
            var order = initColumn.unit.GetLength(0);
            // D's first two arguments are replaced in place by the start time and the initial
            // vector. The trial result must have as many rows as init, or the method throws.
            sysfunc.Items[0] = x1;
            sysfunc.Items[1] = init;
            var checkresult = Computation.NumericCalculation(sysfunc, context);
            bool isColumn = checkresult.obj is TMatrix;
            var rank = ((TMatrix)checkresult).unit.GetLength(0);
            if (order != rank)
            {
                throw new Exception("ics size not equal the system size.");
            }
            var t0 = Computation.NumericCalculation(x1, context).obj.ToDouble();
            var t1 = Computation.NumericCalculation(x2, context).obj.ToDouble();
            // The truncating cast turns 3.9 intervals into 3. Zero intervals make step infinite or
            // NaN.
            var n = (int)Computation.NumericCalculation(intvls, context).obj.ToDouble();
            int points = n + 1;
            // Example: x1 = 1, x2 = 2 and intvls = 10 give step 0.1 and points = 11.
            var step = (t1 - t0) / n;
            var y0 = new double[order];
            for (int i = 0; i < order; i++)
            {
                y0[i] = initColumn.unit[i, 0].obj.ToDouble();
            }

            // Defaults of absolute 1e-7 and relative 1e-4 give way to worksheet variables AbsTol
            // and RelTol when those are defined.
            double Tolerance1 = 1.0E-7, Tolerance2 = 1.0E-4;
            Entry check = new Entry("AbsTol");
            if (context.IsDefined(check, false))
            {
                Tolerance1 = Computation.NumericCalculation(check, context).obj.ToDouble();
            }
            check = new Entry("RelTol");
            if (context.IsDefined(check, false))
            {
                Tolerance2 = Computation.NumericCalculation(check, context).obj.ToDouble();
            }


            var ode = new DotNumerics.ODE.OdeImplicitRungeKutta5(new DotNumerics.ODE.OdeFunction(ODEBase.Functions), order);
            ode.RelTol = Tolerance2;
            ode.AbsTol = Tolerance1;
            // Options carries isColumn, order, sysfunc and the context into Solve alongside the
            // ODEBase.Functions delegate.
            var options = new ODEBase.Options(isColumn, order, sysfunc, ref context);
            // The end time is (points + 1) * step + t0. In the example above that is 2.2, past x2
            // = 2.
            var y2 = ode.Solve(y0, t0, step, (points + 1) * step + t0, options);
            // Extra solver rows beyond points are dropped. A shorter result lowers points.
            if (points > y2.GetLength(0))
                points = y2.GetLength(0);
            var columns = y2.GetLength(1);
            var result1 = new TMatrix(new TNumber[points, columns]);
            // Row 0 first gets t0 and the initial values. The copy loop below then writes every
            // cell from y2, row 0 included.
            result1.unit.SetValue(new TNumber(t0), 0, 0);
            for (int i = 1; i <= order; i++)
            {
                result1.unit.SetValue(new TNumber(y0[i - 1]), 0, i);
            }
            for (long i = 0; i < points; i++)
            {
                for (long j = 0; j < columns; j++)
                {
                    result1.unit.SetValue(new TNumber(y2[i, j]), i, j);
                }
            }
            // Hands the matrix back as worksheet terms. Reaching this line always returns true.
            result = Entry.Create(result1.ToTerms());
            return true;
        }

        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            return true;
        }

        public Term Info { get; private set; }
    }
}
