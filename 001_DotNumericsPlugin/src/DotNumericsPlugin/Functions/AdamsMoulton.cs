/*
 * Provides the worksheet function dn_AdamsMoulton, which integrates a system of ordinary
 * differential equations from x1 to x2 and returns the solution as a matrix. TryEvaluateExpression
 * first turns the system argument into a call D(t,x,...). A trial evaluation then checks that D
 * returns as many rows as the initial column. Next it converts the bounds, the interval count and
 * the initial values to doubles. Finally it passes ODEBase.Functions and an ODEBase.Options bundle
 * to the Adams-Moulton solver and copies the solver's rows into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace DotNumericsPlugin.Functions
{
    public class AdamsMoulton : IFunction
    {
        /// <summary>
        /// Help text keyed by language code. All four entries hold the same English sentence.
        /// </summary>
        private Dictionary<string, string> _description = new Dictionary<string, string>
        {
            {"ENG", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the Adams-Moulton method."},
            {"RUS", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the Adams-Moulton method."},
            {"UKR", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the Adams-Moulton method."},
            {"BEL", "(init, x1, x2, intvls, D) solves an initial-value problem for nonstiff ordinary differential equations using the Adams-Moulton method."},
        };

        /// <summary>
        /// Holds the single value 5, matching the five items TryEvaluateExpression reads from
        /// value.Items.
        /// </summary>
        public static int[] Arguments = new[] { 5 };

        public AdamsMoulton(int childCount)
        {
            // The term carries the worksheet name and the child count given by the caller, and
            // GetTermInfo reuses its text and type.
            Info = new Term("dn_AdamsMoulton", TermType.Function, childCount);
        }

        public TermInfo GetTermInfo(string lang)
        {
            // A language code missing from the table, such as "DEU", gets the ENG text.
            string description = _description.Any(p => p.Key.Equals(lang))
            ? _description[lang]
            : _description["ENG"];

            // One descriptor per argument in call order: the initial values, then x1, x2 and
            // intvls as numbers, then the system D.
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

            // An inline ':' definition: Preprocessing runs on the whole entry, and then only its
            // left-hand side is kept as the function to call.
            if (sysfunc.Type == TermType.Symbol && sysfunc.Text == ":")
            {
                var v = sysfunc.Items[0];
                Computation.Preprocessing(sysfunc, context);
                sysfunc = v;
            }

            // A bare name is looked up in the context and rebuilt as a call whose arguments are
            // the definition's own variables, so D becomes D(t,x). An unknown name throws.
            if (sysfunc.Type == TermType.Identifier)
            {
                var def = context.FirstOrDefault(d => d.Name.Equals(sysfunc.Text));
                if (def == null)
                {
                    throw new Exception(sysfunc + " not defined.");
                }
                sysfunc = new Entry(sysfunc.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
            }
            // D needs at least a time argument and a state argument.
            if (sysfunc.ArgsCount < 2)
            {
                throw new Exception(sysfunc + " - required form is D(t,x[,...]).");
            }

            var initColumn = (TMatrix)Computation.NumericCalculation(init, context);
            var order = initColumn.unit.GetLength(0);
            // D's first two arguments become the start time and the initial vector. This writes
            // into sysfunc's Items. The trial result must have as many rows as init, or the method
            // throws.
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
            // The cast truncates, so an intvls of 10.7 gives n = 10. An n of 0 makes step infinite
            // or NaN.
            var n = (int)Computation.NumericCalculation(intvls, context).obj.ToDouble();
            int points = n + 1;
            // Example: x1 = 0, x2 = 1 and intvls = 4 give step 0.25 and points = 5.
            var step = (t1 - t0) / n;
            var y0 = new double[order];
            for (int i = 0; i < order; i++)
            {
                y0[i] = initColumn.unit[i, 0].obj.ToDouble();
            }

            // The solver calls this delegate for the right-hand side. The Options object built
            // below carries isColumn, order, sysfunc and the context into Solve.
            DotNumerics.ODE.OdeFunction f = new DotNumerics.ODE.OdeFunction(ODEBase.Functions);

            // The defaults are 1e-7 absolute and 1e-4 relative. Each is replaced when the
            // worksheet defines AbsTol or RelTol.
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

            var ode = new DotNumerics.ODE.OdeAdamsMoulton(f, order);
            ode.RelTol = Tolerance2;
            ode.AbsTol = Tolerance1;
            var options = new ODEBase.Options(isColumn, order, sysfunc, ref context);
            // Output times run from t0 in steps of step up to (points + 1) * step + t0. In the
            // example above that end is 1.5, beyond x2 = 1.
            var y2 = ode.Solve(y0, t0, step, (points + 1) * step + t0, options);
            // Only the first points rows of y2 are kept. If the solver returns fewer rows, points
            // shrinks to match.
            if (points > y2.GetLength(0))
                points = y2.GetLength(0);
            var columns = y2.GetLength(1);
            var result1 = new TMatrix(new TNumber[points, columns]);
            // Row 0 first gets t0 and the initial values. The loop below then writes every cell
            // from y2, row 0 included.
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
            // The matrix goes back to the worksheet as terms, and reaching this line returns true.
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
