// Stand-in for the host program's API (not the host itself): the number objects of its plain engine.
using SMath.Manager;
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using SMath.Math;
using SMath.Math.Symbolic;
using Complex = System.Numerics.Complex;

namespace SMath.Math.Numeric
{
    /// <summary>What a TNumber holds: a real, complex, text or matrix value.</summary>
    public abstract class BaseEntry
    {
        /// <summary>The value's units, carried as given.</summary>
        public MItem Units { get; set; } = Constants.OneCopy;
        public abstract double ToDouble();
        public abstract Term[] ToTerms();
        protected Term[] WithUnits(Term[] value) => Units.IsOne ? value : value.Concat(Units.Terms).Concat(new[] { new Term("*", TermType.Operator, 2) }).ToArray();
        protected string WithUnits(string value) => Units.IsOne ? value : value + " " + Units;
        internal virtual Complex ToComplex() => ToDouble();
        /// <summary>The value as text with the given decimal places and digits.</summary>
        public virtual string ToString(int decimalPlaces, int digits) => ToString();
        public string ToString(int decimalPlaces, int digits, FractionsType fractions, bool exponent) => ToString(decimalPlaces, digits);
    }

    public class TDouble : BaseEntry
    {
        public double D;
        /// <summary>The text of a "string" value, without its quotes; null for a number.</summary>
        public string Text;

        public TDouble(double d) { D = d; }
        public TDouble(string text) { Text = text.Length > 1 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text; }
        public bool isText => Text != null;
        public static explicit operator TDouble(double d) => new TDouble(d);
        public override string ToString(int decimalPlaces, int digits) => isText ? "\"" + Text + "\"" : WithUnits(System.Math.Round(D, decimalPlaces).ToString("G" + digits, CultureInfo.InvariantCulture));

        public override double ToDouble() => isText ? throw new MathException("Text is not a number.") : D;
        public override Term[] ToTerms()
        {
            if (isText) return new[] { new Term("\"" + Text + "\"", TermType.Number, 0) };
            var t = new Term(System.Math.Abs(D).ToString("R", CultureInfo.InvariantCulture), TermType.Number, 0);
            return WithUnits(D < 0 ? new[] { t, new Term("-", TermType.Operator, 1) } : new[] { t });
        }
        public override string ToString() => isText ? "\"" + Text + "\"" : WithUnits(Format(D));

        internal static string Format(double d) => System.Math.Round(d, 12).ToString("G10", CultureInfo.InvariantCulture);
    }

    public class TComplex : BaseEntry
    {
        public double Re, Im;
        public TComplex(double re, double im) { Re = re; Im = im; }
        internal override Complex ToComplex() => new Complex(Re, Im);
        public override double ToDouble() => Re;
        public override Term[] ToTerms()
        {
            var im = new Term(System.Math.Abs(Im).ToString("R", CultureInfo.InvariantCulture) + "i", TermType.Number, 0);
            return WithUnits(new TDouble(Re).ToTerms().Concat(new[] { im, new Term(Im < 0 ? "-" : "+", TermType.Operator, 2) }).ToArray());
        }
        public override string ToString()
        {
            string im = TDouble.Format(System.Math.Abs(Im)) + "i";
            if (Re == 0) return WithUnits((Im < 0 ? "-" : "") + im);
            return WithUnits(TDouble.Format(Re) + (Im < 0 ? "-" : "+") + im);
        }
    }

    public class TMatrix : BaseEntry
    {
        public TNumber[,] unit;
        /// <summary>Made by sys (a system of items): written back as sys, not mat.</summary>
        public bool IsSystem;
        public TMatrix(TNumber[,] unit) { this.unit = unit; }
        public int Rows => unit.GetLength(0);
        public int Cols => unit.GetLength(1);

        public override double ToDouble() => throw new MathException("Matrix is not a number.");
        public override Term[] ToTerms()
        {
            var list = new List<Term>();
            for (int i = 0; i < Rows; i++)
                for (int j = 0; j < Cols; j++) list.AddRange(unit[i, j].obj.ToTerms());
            list.Add(new Term(Rows.ToString(), TermType.Number, 0));
            list.Add(new Term(Cols.ToString(), TermType.Number, 0));
            list.Add(new Term(IsSystem ? Functions.Sys : Functions.Mat, TermType.Function, Rows * Cols + 2));
            return list.ToArray();
        }
        public override string ToString()
            => "[" + string.Join("; ", Enumerable.Range(0, Rows).Select(i => string.Join(" ", Enumerable.Range(0, Cols).Select(j => unit[i, j].ToString())))) + "]";

        public TNumber this[int row, int column] => unit[row, column];
        public static explicit operator TMatrix(TNumber n) => n.obj as TMatrix ?? throw new InvalidCastException("Argument must be a matrix.");
    }

    /// <summary>A value of the engine.</summary>
    public class TNumber
    {
        public BaseEntry obj;

        public TNumber(BaseEntry obj) { this.obj = obj; }
        public TNumber(double d) : this(new TDouble(d)) { }
        public TNumber() : this(1) { }

        public Term[] ToTerms() => obj.ToTerms();
        public override string ToString() => obj.ToString();

        public static implicit operator TNumber(double d) => new TNumber(d);
        public static bool operator ==(TNumber a, TNumber b) => ReferenceEquals(a, b) || (a is object && b is object && a.ToString() == b.ToString());
        public static bool operator !=(TNumber a, TNumber b) => !(a == b);
        public override bool Equals(object obj) => obj is TNumber n && this == n;
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator TNumber(BaseEntry b) => new TNumber(b);

        public static TNumber operator +(TNumber a, TNumber b) => Elementwise(a, b, (x, y) => x + y, Either);
        public static TNumber operator -(TNumber a, TNumber b) => Elementwise(a, b, (x, y) => x - y, Either);
        public static TNumber operator -(TNumber a) => Elementwise(a, new TNumber(0), (x, y) => -x, Either);
        public static TNumber operator /(TNumber a, TNumber b)
            => b.obj is TMatrix ? throw new MathException("Division by a matrix.") : Elementwise(a, b, (x, y) => x / y, (u, v) => Join(u, v, "/"));

        static MItem Either(MItem u, MItem v) => u.IsOne ? v : u;
        static MItem Join(MItem u, MItem v, string op)
            => v.IsOne ? u : new MItem((u.IsOne ? new[] { new Term("1", TermType.Number, 0) } : u.Terms).Concat(v.Terms).Concat(new[] { new Term(op, TermType.Operator, 2) }).ToArray());
        public static TNumber operator *(TNumber a, TNumber b)
        {
            if (a.obj is TMatrix m && b.obj is TMatrix n)
            {
                if (m.Cols != n.Rows) throw new MathException("Matrix sizes do not agree.");
                var r = new TNumber[m.Rows, n.Cols];
                for (int i = 0; i < m.Rows; i++)
                    for (int j = 0; j < n.Cols; j++)
                    {
                        TNumber s = 0;
                        for (int k = 0; k < m.Cols; k++) s += m.unit[i, k] * n.unit[k, j];
                        r[i, j] = s;
                    }
                return new TMatrix(r);
            }
            return Elementwise(a, b, (x, y) => x * y, (u, v) => u * v);
        }
        public static TNumber operator ^(TNumber a, TNumber b)
            => a.obj is TMatrix || b.obj is TMatrix ? throw new MathException("Power of a matrix.")
             : Elementwise(a, b, (x, y) => y.Imaginary == 0 && x.Imaginary == 0 && (x.Real >= 0 || y.Real == System.Math.Round(y.Real)) ? System.Math.Pow(x.Real, y.Real) : Complex.Pow(x, y));

        /// <summary>Applies a scalar operation, element by element where a side is a matrix.</summary>
        internal static TNumber Elementwise(TNumber a, TNumber b, Func<Complex, Complex, Complex> f, Func<MItem, MItem, MItem> units = null)
        {
            if (a.obj is TMatrix m || b.obj is TMatrix)
            {
                var x = a.obj as TMatrix;
                var y = b.obj as TMatrix;
                var shape = x ?? y;
                if (x != null && y != null && (x.Rows != y.Rows || x.Cols != y.Cols)) throw new MathException("Matrix sizes do not agree.");
                var r = new TNumber[shape.Rows, shape.Cols];
                for (int i = 0; i < shape.Rows; i++)
                    for (int j = 0; j < shape.Cols; j++)
                        r[i, j] = Elementwise(x != null ? x.unit[i, j] : a, y != null ? y.unit[i, j] : b, f, units);
                return new TMatrix(r);
            }
            if (a.obj is TDouble s && s.isText || b.obj is TDouble t && t.isText) throw new MathException("Text is not a number.");
            var result = FromComplex(f(a.obj.ToComplex(), b.obj.ToComplex()));
            result.obj.Units = (units ?? ((u, v) => u))(a.obj.Units, b.obj.Units);
            return result;
        }

        internal static TNumber FromComplex(Complex c) => c.Imaginary == 0 ? new TNumber(c.Real) : new TNumber(new TComplex(c.Real, c.Imaginary));
    }
}

namespace SMath.Math.Numeric
{
    public enum FractionsType { Standard, Decimal }

    /// <summary>A fraction n/d.</summary>
    public class TFraction : BaseEntry
    {
        public double Numerator, Denominator;
        public TFraction(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public override double ToDouble() => Numerator / Denominator;
        public override Term[] ToTerms() => new TDouble(ToDouble()).ToTerms();
        public override string ToString() => Numerator + "/" + Denominator;
    }

    public static class MathMethods
    {
        /// <summary>A number written out in full, with '.' as decimal symbol.</summary>
        public static string LongNumber(double value) => value.ToString("0.###############", CultureInfo.InvariantCulture);
    }
}

namespace SMath.Math.Function
{
    using SMath.Math.Numeric;

    /// <summary>A real value that may be infinite.</summary>
    public class TInfinity : TDouble
    {
        public TInfinity(double d) : base(d) { }
        public static explicit operator TInfinity(double d) => new TInfinity(d);
    }
}
