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
        public bool IsOne => Terms.Length == 0;
        public Entry ToEntry() => IsOne ? new Entry("1") : Entry.Create(Terms);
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
    }
}
