// Stand-in for the host program's API (not the host itself): the plain drawing of math regions. Not a formula
// renderer: each term is a text box, a call is drawn as name(a, b), an operator between its operands.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace SMath.Controls
{
    /// <summary>The laid-out box of one term: its size and the height of its centre line.</summary>
    public class DrawInfo
    {
        public Size Size;
        public int Center;
    }

    /// <summary>Where one term was placed; pm holds the indexes of its arguments.</summary>
    public class DrawMemory
    {
        public Point Location;
        public int Center;
        public TermType Type;
        public string Text;
        public int ArgsCount;
        public int[] pm = new int[0];
    }

    public class PaintContext
    {
        public Font NormalFont = new Font(FontFamily.GenericSansSerif, 12f, GraphicsUnit.Pixel);
        public Color CurLineClr = Color.Black;
        public Graphics Graphics;
    }

    /// <summary>
    /// Lays out an expression's terms (finish is the stack of laid-out subexpressions, finishNum its
    /// size, Inc the term being laid out), asking the drawing plug-ins first for each call, and paints it.
    /// </summary>
    public class MathPainter
    {
        public int Inc;
        public int finishNum;
        public DrawMemory[] mem;

        Term[] terms;
        DrawInfo[] finish;
        int[] finishRoot;
        Point[][] argOffsets;
        List<(string text, Point at)>[] texts;

        /// <summary>Lays the terms out; gives the size of the whole.</summary>
        public DrawInfo Layout(Term[] terms, PaintContext e)
        {
            this.terms = terms;
            int n = terms.Length;
            finish = new DrawInfo[n];
            finishRoot = new int[n];
            argOffsets = new Point[n][];
            texts = new List<(string, Point)>[n];
            mem = terms.Select(t => new DrawMemory { Type = t.Type, Text = t.Text, ArgsCount = t.ArgsCount }).ToArray();
            finishNum = 0;
            for (Inc = 0; Inc < n; Inc++)
            {
                var t = terms[Inc];
                if (t.Type == TermType.Function
                    && PluginsManager.Plugins.OfType<IPluginRegionDrawing>().Any(p => p.PrepareDrawing(terms, finish, this, e)))
                    continue;
                var pieces = new List<object>();
                if (t.Type == TermType.Function)
                {
                    pieces.Add(t.Text + "(");
                    for (int a = 0; a < t.ArgsCount; a++) { if (a > 0) pieces.Add(", "); pieces.Add(a); }
                    pieces.Add(")");
                }
                else if (t.Type == TermType.Operator && t.ArgsCount == 2)
                {
                    int p = Precedence(t), left = Precedence(terms[finishRoot[finishNum - 2]]), right = Precedence(terms[finishRoot[finishNum - 1]]);
                    bool rightAssociative = t.Text == "^" || t.Text == ":";
                    pieces.AddRange(Bracketed(0, left < p || (left == p && rightAssociative)));
                    pieces.Add(" " + t.Text + " ");
                    pieces.AddRange(Bracketed(1, right < p || (right == p && !rightAssociative)));
                }
                else if (t.Type == TermType.Operator && t.ArgsCount == 1)
                    pieces.AddRange(t.Text == "=" ? new object[] { 0, " =" } : new[] { t.Text }.Concat(Bracketed(0, Precedence(terms[finishRoot[finishNum - 1]]) < 5)));
                else pieces.Add(t.Text);
                Sequence(pieces, e);
            }
            Place(finishRoot[0], Point.Empty);
            return finish[0];
        }

        /// <summary>Places the arguments of the call at Inc at the given offsets inside a box of the given size.</summary>
        public void DrawWizard(Term[] terms, int width, int height, Point[] locations, int inc, int center)
        {
            Reduce(inc, new Size(width, height), center, locations, new List<(string, Point)>());
        }

        /// <summary>Draws a line in the coordinates of the box of the term inc.</summary>
        public void CustomLineDrawing(PaintContext e, Color color, int x1, int y1, int x2, int y2, int inc)
        {
            var o = mem[inc].Location;
            using (var pen = new Pen(color)) e.Graphics.DrawLine(pen, o.X + x1, o.Y + y1, o.X + x2, o.Y + y2);
        }

        /// <summary>Draws each term's own text, then lets the drawing plug-ins draw over each call.</summary>
        public void Paint(PaintContext e, Point origin)
        {
            Place(finishRoot[0], origin);
            using (var brush = new SolidBrush(e.CurLineClr))
                for (int k = 0; k < mem.Length; k++)
                    foreach (var (text, at) in texts[k])
                        e.Graphics.DrawString(text, e.NormalFont, brush, mem[k].Location.X + at.X, mem[k].Location.Y + at.Y, Format);
            for (Inc = 0; Inc < mem.Length; Inc++)
                if (mem[Inc].Type == TermType.Function)
                    PluginsManager.Plugins.OfType<IPluginRegionDrawing>().Any(p => p.ProceedDrawing(mem, this, e));
        }

        static readonly string[][] Levels = { new[] { ":", "=" }, new[] { "+", "-" }, new[] { "*", "/" }, new string[0], new[] { "^" } };

        static int Precedence(Term t)
            => t.Type != TermType.Operator ? 9 : t.ArgsCount == 1 ? 4 : 1 + System.Array.FindIndex(Levels, l => l.Contains(t.Text));

        static object[] Bracketed(int argument, bool brackets) => brackets ? new object[] { "(", argument, ")" } : new object[] { argument };

        internal static readonly StringFormat Format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };

        /// <summary>Lays texts and arguments (by number) side by side on one centre line.</summary>
        void Sequence(List<object> pieces, PaintContext e)
        {
            int args = terms[Inc].ArgsCount;
            var boxes = pieces.Select(p => p is int a ? finish[finishNum - args + a] : Measure((string)p, e)).ToList();
            int up = boxes.Max(b => b.Center), down = boxes.Max(b => b.Size.Height - b.Center), x = 0;
            var offsets = new Point[args];
            var own = new List<(string, Point)>();
            for (int i = 0; i < pieces.Count; i++)
            {
                var at = new Point(x, up - boxes[i].Center);
                if (pieces[i] is int a) offsets[a] = at; else own.Add(((string)pieces[i], at));
                x += boxes[i].Size.Width;
            }
            Reduce(Inc, new Size(x, up + down), up, offsets, own);
        }

        void Reduce(int k, Size size, int center, Point[] offsets, List<(string, Point)> own)
        {
            int n = terms[k].ArgsCount;
            mem[k].pm = Enumerable.Range(finishNum - n, n).Select(i => finishRoot[i]).ToArray();
            mem[k].Center = center;
            argOffsets[k] = offsets;
            texts[k] = own;
            finishNum -= n;
            finish[finishNum] = new DrawInfo { Size = size, Center = center };
            finishRoot[finishNum++] = k;
        }

        void Place(int k, Point at)
        {
            mem[k].Location = at;
            for (int a = 0; a < mem[k].pm.Length; a++)
                Place(mem[k].pm[a], new Point(at.X + argOffsets[k][a].X, at.Y + argOffsets[k][a].Y));
        }

        static DrawInfo Measure(string text, PaintContext e)
        {
            var size = Size.Ceiling(e.Graphics.MeasureString(text, e.NormalFont, PointF.Empty, Format));
            size.Height = System.Math.Max(size.Height, e.NormalFont.Height);
            return new DrawInfo { Size = size, Center = size.Height / 2 };
        }
    }
}
