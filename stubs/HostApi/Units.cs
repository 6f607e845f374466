// Stand-in for the host program's API (not the host itself): units, carried as given and printed; nothing converts them.
using SMath.Manager;
using System.Linq;
using SMath.Math;

namespace SMath.Math.Symbolic
{
    /// <summary>A unit expression, such as m or kg*m/s^2; One is no unit.</summary>
    public class MItem
    {
        public readonly Term[] Terms;
        public MItem(Term[] terms) { Terms = terms ?? new Term[0]; }
        public MItem(string unit) : this(new[] { new Term(unit) }) { }
        public bool IsOne => Terms.Length == 0;
        public Entry ToEntry() => IsOne ? new Entry("1") : Entry.Create(Terms);
        public Term[] ToTerms() => IsOne ? new[] { new Term("1", TermType.Number) } : Terms;
        public static MItem operator *(MItem a, MItem b) => a.IsOne ? b : b.IsOne ? a : new MItem(a.Terms.Concat(b.Terms).Concat(new[] { new Term("*", TermType.Operator, 2) }).ToArray());
        public static bool operator ==(MItem a, Term[] b) => a is object && b != null && a.ToTerms().SequenceEqual(b);
        public static bool operator !=(MItem a, Term[] b) => !(a == b);
        public static MItem operator /(MItem a, MItem b) => b.IsOne ? a : a == b ? Constants.OneCopy : new MItem(a.ToTerms().Concat(b.Terms).Concat(new[] { new Term("/", TermType.Operator, 2) }).ToArray());
        public override string ToString() => TermsConverter.ToString(Terms);
        public override bool Equals(object obj) => obj is MItem m && m.Terms.SequenceEqual(Terms);
        public override int GetHashCode() => Terms.Length;
        public static bool operator ==(MItem a, MItem b) => Equals(a, b);
        public static bool operator !=(MItem a, MItem b) => !Equals(a, b);
    }

    public static class Constants
    {
        public static readonly MItem One = new MItem(new Term[0]);
        public static MItem OneCopy => new MItem(new Term[0]);
    }
}

namespace SMath.Math
{
    /// <summary>The unit names the engine knows: a name not defined in the worksheet that is one of these is that unit.</summary>
    public static class UnitsManager
    {
        public static readonly string[] Names = { "m", "cm", "mm", "km", "s", "min", "h", "kg", "g", "A", "K", "mol", "cd", "N", "Pa", "bar", "J", "W", "V", "Ω", "Hz", "L", "deg" };
        public static bool IsUnit(string name) => Names.Contains(name);

        /// <summary>The units of length, by name.</summary>
        public static readonly System.Collections.Generic.Dictionary<string, UnitInfo> BuiltInUnitsLinear = new[] { "m", "cm", "mm", "km" }
            .ToDictionary(n => n, n => new UnitInfo(n, "length"));
    }

    public class UnitInfo
    {
        public readonly string Name;
        public readonly string DimensionDescription;
        public UnitInfo(string name, string dimension) { Name = name; DimensionDescription = dimension; }
        /// <summary>The unit as terms; the stand-in has one unit system and converts nothing.</summary>
        public Term[] GetRelationBySystem(string unitsSystem, bool expand) => new[] { new Term(Name) };
    }
}
