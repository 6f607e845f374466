// Stand-in for the host program's API (not the host itself): infix text to terms and back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SMath.Math;

namespace SMath.Manager
{
    public static class TermsConverter
    {
        static readonly Dictionary<string, int> Precedence = new Dictionary<string, int>
            { { ":", 1 }, { "=", 1 }, { "+", 2 }, { "-", 2 }, { "*", 3 }, { "/", 3 }, { "^", 5 } };

        /// <summary>Parses infix text ("f(a;b)*2", "x:3", "y=") into reverse Polish terms.</summary>
        public static Term[] ToTerms(string text)
        {
            var output = new List<Term>();
            int pos = 0;
            void Skip() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
            char Peek() { Skip(); return pos < text.Length ? text[pos] : '\0'; }
            Exception Fail() => new MathException($"Syntax error at position {pos + 1} of \"{text}\".");
            bool NameChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '#';

            void Primary()
            {
                char c = Peek();
                int start = pos;
                if (c == '(')
                {
                    pos++; Expr(0);
                    if (Peek() != ')') throw Fail();
                    pos++;
                }
                else if (c == '-')
                {
                    pos++; Expr(4);
                    output.Add(new Term("-", TermType.Operator, 1));
                }
                else if (c == '"')
                {
                    int end = text.IndexOf('"', pos + 1);
                    if (end < 0) throw Fail();
                    output.Add(new Term(text.Substring(pos, end - pos + 1), TermType.Number, 0));
                    pos = end + 1;
                }
                else if (char.IsDigit(c))
                {
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                    if (pos + 1 < text.Length && (text[pos] == 'e' || text[pos] == 'E')
                        && (char.IsDigit(text[pos + 1]) || (pos + 2 < text.Length && (text[pos + 1] == '-' || text[pos + 1] == '+') && char.IsDigit(text[pos + 2]))))
                    {
                        pos += 2;
                        while (pos < text.Length && char.IsDigit(text[pos])) pos++;
                    }
                    if (pos < text.Length && text[pos] == 'i' && (pos + 1 == text.Length || !NameChar(text[pos + 1]))) pos++;
                    output.Add(new Term(text.Substring(start, pos - start), TermType.Number, 0));
                }
                else if (c != '\0' && NameChar(c))
                {
                    while (pos < text.Length && NameChar(text[pos])) pos++;
                    string name = text.Substring(start, pos - start);
                    if (Peek() == '(')
                    {
                        pos++;
                        int count = 0;
                        if (Peek() != ')')
                        {
                            for (;;)
                            {
                                Expr(0); count++;
                                if (Peek() == GlobalParams.ArgumentsSeparator) { pos++; continue; }
                                break;
                            }
                        }
                        if (Peek() != ')') throw Fail();
                        pos++;
                        output.Add(new Term(name, TermType.Function, count));
                    }
                    else output.Add(new Term(name, TermType.Undefined, 0));
                }
                else throw Fail();
            }

            void Expr(int minPrec)
            {
                Primary();
                for (;;)
                {
                    string op = Peek().ToString();
                    if (!Precedence.TryGetValue(op, out int prec) || prec < minPrec) return;
                    pos++;
                    if (op == "=" && Peek() == '\0') { output.Add(new Term(op, TermType.Operator, 1)); return; }
                    bool right = op == "^" || op == ":";
                    Expr(right ? prec : prec + 1);
                    output.Add(new Term(op, TermType.Operator, 2));
                }
            }

            Expr(0);
            if (Peek() != '\0') throw Fail();
            return output.ToArray();
        }

        /// <summary>Writes terms back as infix text.</summary>
        public static string ToString(Term[] terms)
        {
            if (terms == null || terms.Length == 0) return "";
            return Write(Entry.Create(terms), out _);
        }

        static string Write(Entry e, out int prec)
        {
            prec = 9;
            if (e.Type == TermType.Function)
                return e.Text + "(" + string.Join(GlobalParams.ArgumentsSeparator.ToString(), e.Items.Select(i => Write(i, out _))) + ")";
            if (e.Type != TermType.Operator || e.ArgsCount == 0) return e.Text;
            if (e.ArgsCount == 1)
            {
                string a = Write(e.Items[0], out int p);
                if (e.Text == "=") { prec = 1; return a + "="; }
                prec = 4;
                return "-" + (p < 5 ? "(" + a + ")" : a);
            }
            prec = Precedence.TryGetValue(e.Text, out int q) ? q : 1;
            string l = Write(e.Items[0], out int lp), r = Write(e.Items[1], out int rp);
            bool rightAssoc = e.Text == "^" || e.Text == ":";
            if (lp < prec || (lp == prec && rightAssoc)) l = "(" + l + ")";
            if (rp < prec || (rp == prec && !rightAssoc)) r = "(" + r + ")";
            return l + e.Text + r;
        }
    }
}
