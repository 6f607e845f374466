// Stand-in for the host program's API (not the host itself): the expression model of its plain engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;

namespace SMath.Math
{
    /// <summary>An expression as a tree: a term and its arguments.</summary>
    public class Entry
    {
        public string Text;
        public TermType Type;
        public Entry[] Items;
        public int ArgsCount => Items.Length;

        public Entry(string text, TermType type, Entry[] items) { Text = text; Type = type; Items = items ?? new Entry[0]; }
        public Entry(Term term) : this(term.Text, term.Type, new Entry[0]) { }
        /// <summary>The entry of an expression written as text, such as "1" or "AbsTol".</summary>
        public Entry(string text) : this(Create(TermsConverter.ToTerms(text))) { }
        Entry(Entry e) : this(e.Text, e.Type, e.Items) { }

        public static Entry Create(IEnumerable<Term> terms)
        {
            var stack = new Stack<Entry>();
            foreach (var t in terms)
            {
                var items = new Entry[t.ArgsCount];
                for (int i = t.ArgsCount - 1; i >= 0; i--) items[i] = stack.Pop();
                stack.Push(new Entry(t.Text, t.Type, items));
            }
            if (stack.Count != 1) throw new MathException(Errors.EvaluationError);
            return stack.Pop();
        }

        public Term ToTerm() => new Term(Text, Type, ArgsCount);
        public Term[] ToTerms()
        {
            var list = new List<Term>();
            void Walk(Entry e) { foreach (var i in e.Items) Walk(i); list.Add(e.ToTerm()); }
            Walk(this);
            return list.ToArray();
        }
        public override string ToString() => TermsConverter.ToString(ToTerms());
    }

    /// <summary>A definition of the worksheet: NAME(Variables) := Answer.</summary>
    public class Definition
    {
        public string Name;
        public Term[] Variables;
        public Term[] Answer;
        public Entry Result => Answer == null || Answer.Length == 0 ? null : Entry.Create(Answer);
        public bool IsFunction;

        public Definition(string name, Term[] answer, Term[] variables, bool isFunction)
        {
            Name = name; Variables = variables ?? new Term[0]; Answer = answer; IsFunction = isFunction;
        }
        public Definition(string name, Term[] answer, Term[] variables) : this(name, answer, variables, variables.Length > 0) { }
    }

    /// <summary>The definitions in worksheet order; the newest definition of a name wins.</summary>
    public class EvaluationContext
    {
        public SessionProfile SessionProfile;
        public EvaluationContext(SessionProfile sessionProfile) { SessionProfile = sessionProfile; }
        public virtual Store CreateStore() => new Store(this);
    }

    public class Store : IEnumerable<Definition>
    {
        readonly List<Definition> definitions = new List<Definition>();

        public Store() { }
        public Store(EvaluationContext context) { }
        public OptimizationType Optimization;
        public string OutputUnitsSystem = "SI";
        public Store(Store other) { definitions.AddRange(other.definitions); }

        public int Count => definitions.Count;
        public Definition this[int index] => definitions[index];

        public void AddDefinition(Entry name, Entry value)
        {
            bool function = name.Type == TermType.Function;
            definitions.Add(new Definition(name.Text, value.ToTerms(), name.Items.Select(i => i.ToTerm()).ToArray(), function));
        }
        public void AddDefinition(string name, Term[] variables, Entry value) => AddDefinition(name, variables, value.ToTerms());
        public void AddDefinition(string name, Term[] variables, Term[] answer)
            => definitions.Add(new Definition(name, answer, variables));
        /// <summary>Adds a definition, replacing an earlier one of the same name and kind.</summary>
        public void AppendDefinition(string name, Term[] variables, Entry value) => AppendDefinition(name, variables, value.ToTerms());
        public void AppendDefinition(string name, Term[] variables, Term[] answer)
        {
            definitions.RemoveAll(d => d.Name == name && d.IsFunction == variables.Length > 0);
            AddDefinition(name, variables, answer);
        }

        public Definition Find(string name, bool function, int argsCount = 0)
            => definitions.LastOrDefault(d => d.Name == name && d.IsFunction == function && (!function || d.Variables.Length == argsCount));

        public bool IsDefined(Entry name, bool function) => Find(name.Text, function, name.ArgsCount) != null;

        public IEnumerator<Definition> GetEnumerator() => definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Operators
    {
        public const string Div = "/";
    }

    public static class Errors
    {
        public const string EvaluationError = "Evaluation error.";
        public const string InvalidParameters = "Invalid parameters.";
        public const string OutOfRange = "Index out of range.";
    }

    public class MathException : Exception
    {
        public MathException(string message) : base(message) { }
        public MathException(string message, Term term) : base(message) { }
    }
}

namespace SMath.Manager
{
    using SMath.Math;

    public enum TermType { Undefined = 0, Number = 1, Operator = 2, Function = 3, Identifier = Undefined, Symbol = Operator, FUNCTION = Function }

    /// <summary>One element of an expression in reverse Polish order.</summary>
    public class Term
    {
        public string Text;
        public TermType Type;
        public int ArgsCount;

        public Term(string text, TermType type, int argsCount = 0) { Text = text; Type = type; ArgsCount = argsCount; }
        public Term(string text) : this(text, TermType.Undefined, 0) { }
        public static Term Empty => new Term("", TermType.Undefined, 0);

        public override bool Equals(object obj) => obj is Term t && t.Text == Text && t.Type == Type && t.ArgsCount == ArgsCount;
        public override int GetHashCode() => (Text ?? "").GetHashCode() ^ ArgsCount;
        public static bool operator ==(Term a, Term b) => Equals(a, b);
        public static bool operator !=(Term a, Term b) => !Equals(a, b);
        public Term(Term term) : this(term.Text, term.Type, term.ArgsCount) { }
        public override string ToString() => Text;
    }

    public static class Functions
    {
        public const string Mat = "mat";
        public const string Sys = "sys";
        public const string El = "el";
        public const string Line = "line";
    }

    public static class GlobalParams
    {
        public static char ArgumentsSeparator = ';';
        public static char DecimalSymbol = '.';
        public static string CurLang3Letter = "ENG";
    }
}
