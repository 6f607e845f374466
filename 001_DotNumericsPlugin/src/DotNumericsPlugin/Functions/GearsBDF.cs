/*
 * Provides the worksheet function dn_GearsBDF, which integrates a system of ODEs between two
 * bounds with a Gear BDF solver and returns the result as a matrix. TryEvaluateExpression turns
 * the system argument into a call D(t,x,...). It checks with a trial evaluation that D's result
 * matches the size of the initial column, then converts the bounds, interval count and initial
 * values to doubles. Unlike the scalar-tolerance solvers, this one is seeded with SetInitialValues
 * and receives AbsTol and RelTol per component before Solve runs with ODEBase.Functions and
 * ODEBase.Options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace DotNumericsPlugin.Functions
{
    public class GearsBDF : IFunction
    {
        /// <summary>
        /// Help text by language code. All four entries carry the same English sentence.
        /// </summary>
        private Dictionary<string, string> _description = new Dictionary<string, string>
        {
            {"ENG", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the Gear’s BDF method."},
            {"RUS", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the Gear’s BDF method."},
            {"UKR", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the Gear’s BDF method."},
            {"BEL", "(init, x1, x2, intvls, D) solves an initial-value problem for stiff ordinary differential equations using the Gear’s BDF method."},
        };

        /// <summary>
        /// Holds the single value 5, matching the five items TryEvaluateExpression reads.
        /// </summary>
        public static int[] Arguments = new[] { 5 };
        
        public GearsBDF(int childCount)
        {
            // The term holds the worksheet name dn_GearsBDF and the child count passed in.
            Info = new Term("dn_GearsBDF", TermType.Function, childCount);
        }

        public TermInfo GetTermInfo(string lang)
        {
            // Codes without an entry fall back to the ENG text.
            string description = _description.Any(p => p.Key.Equals(lang))
            ? _description[lang]
            : _description["ENG"];

            // Descriptors in call order: initial values, x1, x2, intvls, and last the system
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

            // An inline ':' definition is run through Preprocessing as a whole. Only its left-hand
            // side is then kept as the function to call.
            if (sysfunc.Type == TermType.Symbol && sysfunc.Text == ":")
            {
                var v = sysfunc.Items[0];
                Computation.Preprocessing(sysfunc, context);
                sysfunc = v;
            }

            // A bare name becomes a call built from the context's definition, with that
            // definition's variables as arguments. An unknown name throws.
            if (sysfunc.Type == TermType.Identifier)
            {
                var def = context.FirstOrDefault(d => d.Name.Equals(sysfunc.Text));
                if (def == null)
                {
                    throw new Exception(sysfunc + " not defined.");
                }
                sysfunc = new Entry(sysfunc.Text, TermType.Function, def.Variables.Select(v => new Entry(v)).ToArray());
            }

            // D must accept at least time and state.
            if (sysfunc.ArgsCount < 2)
            {
                throw new Exception(sysfunc + " - required form is D(t,x[,...]).");
            }

            var initColumn = (TMatrix)Computation.NumericCalculation(init, context);
            var order = initColumn.unit.GetLength(0);
            // D is evaluated once with the start time and the initial vector. These overwrite its
            // first two arguments. The result must have exactly as many rows as init, or the
            // method throws.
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
            // The cast truncates, so 5.5 intervals count as 5. A count of 0 makes step infinite or
            // NaN.
            var n = (int)Computation.NumericCalculation(intvls, context).obj.ToDouble();
            int points = n + 1;
            // Example: x1 = 0, x2 = 10 and intvls = 5 give step 2 and points = 6.
            var step = (t1 - t0) / n;
            var y0 = new double[order];
            for (int i = 0; i < order; i++)
            {
                y0[i] = initColumn.unit[i, 0].obj.ToDouble();
            }

            var ode = new DotNumerics.ODE.OdeGearsBDF(new DotNumerics.ODE.OdeFunction(ODEBase.Functions), order);
            // The solver is seeded at time 0 with y0, and the Solve call below passes y0 and t0
            // again.
            ode.SetInitialValues(0, y0);

            // The defaults are absolute 1e-7 and relative 1e-4. Worksheet variables AbsTol and
            // RelTol override them.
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


            // The same absolute and relative tolerance is written to each of the order components.
            for (int i = 0; i < order; i++)
            {
                ode.RelTolArray[i] = Tolerance2;
                ode.AbsTolArray[i] = Tolerance1;
            }

            var options = new ODEBase.Options(isColumn, order, sysfunc, ref context);
            // The end time is (points + 1) * step + t0. In the example above that is 14, beyond x2
            // = 10.
            var y2 = ode.Solve(y0, t0, step, (points + 1) * step + t0, options);
            // Only the first points rows are kept. If the solver returns fewer, points drops to
            // that count.
            if (points > y2.GetLength(0))
                points = y2.GetLength(0);
            var columns = y2.GetLength(1);
            var result1 = new TMatrix(new TNumber[points, columns]);
            // Row 0 starts as t0 followed by the initial values. The loop below then writes every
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
            // Returns the matrix as worksheet terms and reports success.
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
