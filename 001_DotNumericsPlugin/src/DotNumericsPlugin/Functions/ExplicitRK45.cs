/*
 * Provides the worksheet function dn_ExplicitRK45, which integrates an ODE system between two
 * bounds with the explicit Runge-Kutta (4)5 solver and returns a matrix of time and state rows.
 * TryEvaluateExpression resolves the system argument into a call D(t,x,...). It checks by a trial
 * evaluation that D's result has as many rows as the initial column, then reads the bounds, the
 * interval count and the initial values as doubles. Worksheet variables AbsTol and RelTol, when
 * defined, override the default tolerances before Solve runs with ODEBase.Functions and an
 * ODEBase.Options bundle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace DotNumericsPlugin.Functions
{
    public class ExplicitRK45 : IFunction
    {
        /// <summary>
        /// Help text per language code. Every entry is the same English sentence.
        /// </summary>
        private Dictionary<string, string> _description = new Dictionary<string, string>
        {
            {"ENG", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the explicit Runge-Kutta method of order (4)5."},
            {"RUS", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the explicit Runge-Kutta method of order (4)5."},
            {"UKR", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the explicit Runge-Kutta method of order (4)5."},
            {"BEL", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the explicit Runge-Kutta method of order (4)5."},
        };

        /// <summary>
        /// Holds the single value 5, matching the five items read from value.Items.
        /// </summary>
        public static int[] Arguments = new[] { 5 };
        
        public ExplicitRK45(int childCount)
        {
            // The term pairs the worksheet name dn_ExplicitRK45 with the child count passed in.
            // GetTermInfo reuses its text and type.
            Info = new Term("dn_ExplicitRK45", TermType.Function, childCount);
        }

        public TermInfo GetTermInfo(string lang)
        {
            // Any code without its own entry falls back to ENG.
            string description = _description.Any(p => p.Key.Equals(lang))
            ? _description[lang]
            : _description["ENG"];

            // Argument descriptors in call order: initial values, x1, x2, intvls, then the system
            // function D.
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

            // For an inline ':' definition, Preprocessing runs on the whole entry, and only the
            // left-hand side is then used as the function.
            if (sysfunc.Type == TermType.Symbol && sysfunc.Text == ":")
            {
                var v = sysfunc.Items[0];
                Computation.Preprocessing(sysfunc, context);
                sysfunc = v;
            }

            // A bare function name is resolved through the context into a call with the
            // definition's variables as arguments. A name with no definition throws.
            if (sysfunc.Type == TermType.Identifier)
            {
                var def = context.FirstOrDefault(d => d.Name.Equals(sysfunc.Text));
                if (def == null)
                {
                    throw new Exception(sysfunc + " not defined.");
                }
                sysfunc = new Entry(sysfunc.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
            }

            // The system must take at least time and state.
            if (sysfunc.ArgsCount < 2)
            {
                throw new Exception(sysfunc + " - required form is D(t,x[,...]).");
            }

            var initColumn = (TMatrix)Computation.NumericCalculation(init, context);
            var order = initColumn.unit.GetLength(0);
            // A trial call of D at the start time with the initial vector. The result's row count
            // must equal the number of initial values, or the method throws. This overwrites D's
            // first two arguments in place.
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
            // Truncating cast: an intvls of 7.9 becomes 7. Zero intervals make step infinite or
            // NaN.
            var n = (int)Computation.NumericCalculation(intvls, context).obj.ToDouble();
            int points = n + 1;
            // Example: x1 = 2, x2 = 4 and intvls = 8 give step 0.25 and points = 9.
            var step = (t1 - t0) / n;
            var y0 = new double[order];
            for (int i = 0; i < order; i++)
            {
                y0[i] = initColumn.unit[i, 0].obj.ToDouble();
            }

            
            // Tolerance1 is the absolute tolerance, 1e-7 by default. Tolerance2 is the relative
            // tolerance, 1e-4 by default. A worksheet variable AbsTol or RelTol replaces the
            // matching value.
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
            
            
            // The solver receives the right-hand-side delegate and the system size. The Options
            // object below hands it isColumn, order, sysfunc and the context.
            var ode = new DotNumerics.ODE.OdeExplicitRungeKutta45(new DotNumerics.ODE.OdeFunction(ODEBase.Functions), order);
            ode.RelTol = Tolerance2;
            ode.AbsTol = Tolerance1;
            var options = new ODEBase.Options(isColumn, order, sysfunc, ref context);
            // The end time is (points + 1) * step + t0. In the example above that is 4.5, half a
            // unit past x2.
            var y2 = ode.Solve(y0, t0, step, (points + 1) * step + t0, options);
            // Rows past points are dropped. A shorter solver result lowers points instead.
            if (points > y2.GetLength(0))
                points = y2.GetLength(0);
            var columns = y2.GetLength(1);
            var result1 = new TMatrix(new TNumber[points, columns]);
            // Row 0 is seeded with t0 and the initial state. The copy loop then overwrites every
            // cell, row 0 included, with values from y2.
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
            // Once here, the solution is returned as worksheet terms and the method reports
            // success.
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
