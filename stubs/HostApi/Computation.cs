// Stand-in for the host program's API (not the host itself): the plain numeric and symbolic engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SMath.Manager;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Math
{
    public static class Computation
    {
        /// <summary>Evaluates an expression to a value; an unknown name is an error "NAME not defined.".</summary>
        public static TNumber NumericCalculation(Entry e, Store store)
        {
            switch (e.Type)
            {
                case TermType.Number:
                    return Literal(e.Text);
                case TermType.Undefined:
                    if (e.Text == "π") return System.Math.PI;
                    if (double.TryParse(e.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
                    var def = store.Find(e.Text, false);
                    if (def == null && UnitsManager.IsUnit(e.Text)) return new TDouble(1) { Units = new MItem(new[] { e.ToTerm() }) };
                    if (def == null) throw new MathException(e.Text + " not defined.");
                    return NumericCalculation(def.Result, store);
                case TermType.Operator:
                    var a = e.Items.Select(i => NumericCalculation(i, store)).ToArray();
                    if (a.Length == 1) return e.Text == "-" ? -a[0] : a[0];
                    switch (e.Text)
                    {
                        case "+": return a[0] + a[1];
                        case "-": return a[0] - a[1];
                        case "*": return a[0] * a[1];
                        case "/": return a[0] / a[1];
                        case "^": return a[0] ^ a[1];
                        case "=": return a[0];
                    }
                    break;
                case TermType.Function:
                    return Call(e, store);
            }
            throw new MathException(Errors.EvaluationError);
        }

        public static TNumber NumericCalculation(Term[] terms, ref Store store) => NumericCalculation(Entry.Create(terms), store);

        /// <summary>Takes a definition "NAME:EXPR" or "F(a;b):EXPR" into the store.</summary>
        public static void Preprocessing(Entry e, Store store)
        {
            if (e.Type == TermType.Operator && e.Text == ":" && e.ArgsCount == 2) store.AddDefinition(e.Items[0], e.Items[1]);
        }

        static TNumber Literal(string text)
        {
            if (text.StartsWith("\"")) return new TDouble(text);
            if (text.EndsWith("i")) return new TComplex(0, double.Parse(text.TrimEnd('i'), CultureInfo.InvariantCulture));
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        static TNumber Call(Entry e, Store store)
        {
            int n = e.ArgsCount;
            Func<TNumber[]> values = () => e.Items.Select(i => NumericCalculation(i, store)).ToArray();
            switch (n == 0 ? "" : e.Text)
            {
                case Functions.Mat:
                case Functions.Sys:
                {
                    var v = values();
                    int rows = (int)v[n - 2].obj.ToDouble(), cols = (int)v[n - 1].obj.ToDouble();
                    if (rows * cols != n - 2) throw new MathException(Errors.InvalidParameters);
                    var unit = new TNumber[rows, cols];
                    for (int k = 0; k < n - 2; k++) unit[k / cols, k % cols] = v[k];
                    return new TMatrix(unit) { IsSystem = e.Text == Functions.Sys };
                }
                case Functions.El:
                {
                    var v = values();
                    var m = (TMatrix)v[0];
                    int i = (int)v[1].obj.ToDouble() - 1, j = n > 2 ? (int)v[2].obj.ToDouble() - 1 : 0;
                    if (n == 2 && m.Rows == 1) { j = i; i = 0; }
                    if (i < 0 || j < 0 || i >= m.Rows || j >= m.Cols) throw new MathException(Errors.OutOfRange);
                    return m.unit[i, j];
                }
                case "sin" when n == 1: return Scalar(values()[0], System.Numerics.Complex.Sin);
                case "cos" when n == 1: return Scalar(values()[0], System.Numerics.Complex.Cos);
                case "sqrt" when n == 1:
                    return Scalar(values()[0], x => x.Imaginary == 0 && x.Real >= 0 ? System.Math.Sqrt(x.Real) : System.Numerics.Complex.Sqrt(x));
                case "round":
                {
                    var v = values();
                    int digits = n > 1 ? (int)v[1].obj.ToDouble() : 0;
                    return System.Math.Round(v[0].obj.ToDouble(), digits, MidpointRounding.AwayFromZero);
                }
                case "sum":
                {
                    var v = values();
                    TNumber s = 0;
                    foreach (var x in v) s += x.obj is TMatrix m ? m.unit.Cast<TNumber>().Aggregate((TNumber)0, (p, q) => p + q) : x;
                    return s;
                }
            }
            var def = store.Find(e.Text, true, n);
            if (def != null)
            {
                var inner = new Store(store);
                var v = values();
                for (int k = 0; k < n; k++) inner.AddDefinition(def.Variables[k].Text, new Term[0], v[k].ToTerms());
                return NumericCalculation(def.Result, inner);
            }
            var root = e.ToTerm();
            var args = e.Items.Select(i => i.ToTerms()).ToArray();
            foreach (var plugin in PluginsManager.Plugins.OfType<IPluginLowLevelEvaluation>())
            {
                Term[] result = null;
                var context = store;
                if (plugin.ExpressionEvaluation(root, args, ref context, ref result) && result != null)
                    return NumericCalculation(Entry.Create(result), context);
            }
            TNumber[] evaluated = null;
            foreach (var plugin in PluginsManager.Plugins.OfType<IPluginMathNumericEvaluation>())
            {
                TNumber result = null;
                if (plugin.NumericEvaluation(root, evaluated = evaluated ?? values(), ref result) && result != null) return result;
            }
            throw new MathException(e.Text + " not defined.");
        }

        static TNumber Scalar(TNumber x, Func<System.Numerics.Complex, System.Numerics.Complex> f)
            => TNumber.Elementwise(x, 0, (a, b) => f(a));

        /// <summary>Substitutes definitions and folds what can be evaluated; unknown names stay.</summary>
        internal static Entry Simplify(Entry e, Store store)
        {
            try { return Entry.Create(NumericCalculation(e, store).ToTerms()); }
            catch (MathException) { }
            if (e.Type == TermType.Undefined && store.Find(e.Text, false) is Definition d) return Simplify(d.Result, store);
            return new Entry(e.Text, e.Type, e.Items.Select(i => Simplify(i, store)).ToArray());
        }
    }

    public static class Decision
    {
        public static TNumber NumericCalculation(Entry e, Store store) => Computation.NumericCalculation(e, store);
        public static TNumber NumericCalculation(Term[] terms, ref Store store) => Computation.NumericCalculation(Entry.Create(terms), store);
        public static Term[] SymbolicCalculation(Term[] terms, ref Store store) => Computation.Simplify(Entry.Create(terms), store).ToTerms();
        public static Term[] SymbolicCalculation(Entry e, Store store) => Computation.Simplify(e, store).ToTerms();
        public static Term[] Preprocessing(Term[] terms, ref Store store)
        {
            Computation.Preprocessing(Entry.Create(terms), store);
            return terms;
        }
    }
}

namespace SMath.Manager
{
    using SMath.Math;

    public static class Expression
    {
        /// <summary>Where the sequence of terms first stands in terms, or -1.</summary>
        public static int IndexOf(Term[] terms, Term[] sequence)
        {
            for (int i = 0; i + sequence.Length <= terms.Length; i++)
                if (terms.Skip(i).Take(sequence.Length).SequenceEqual(sequence)) return i;
            return -1;
        }

        /// <summary>The arguments (as terms) of the function or operator at index.</summary>
        public static Term[][] Split(Term[] terms, int index)
        {
            var parts = new Term[terms[index].ArgsCount][];
            int end = index - 1;
            for (int k = parts.Length - 1; k >= 0; k--)
            {
                int start = end, need = 1;
                for (; need > 0; start--) need += terms[start].ArgsCount - 1;
                start++;
                parts[k] = terms.Skip(start).Take(end - start + 1).ToArray();
                end = start - 1;
            }
            return parts;
        }
    }
}
