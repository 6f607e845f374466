// Stand-in for the host program's API (not the host itself): the math region, a definition or an evaluation.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace SMath.Controls
{
    /// <summary>A definition "NAME:EXPR" or an evaluation "EXPR=" of the worksheet.</summary>
    public class MathRegion : RegionEvaluable
    {
        /// <summary>The value of an evaluation or a definition, once the worksheet is evaluated.</summary>
        public TNumber Result;
        /// <summary>The units an evaluation is shown in ("EXPR= @ UNITS").</summary>
        public Term[] Units = new Term[0];
        public OptimizationType Optimization;

        public MathRegion(SessionProfile sessionProfile) : base(sessionProfile) { }
        public MathRegion(MathRegion region) : base(region) { }

        Term[] Shown => Terms.Length > 0 && Terms.Last().Text == "@" ? SMath.Manager.Expression.Split(Terms, Terms.Length - 1)[0] : Terms;
        public bool IsEvaluation => Shown.Length > 0 && Shown.Last().Text == "=" && Shown.Last().Type == TermType.Operator;
        Term[] Evaluated => IsEvaluation ? SMath.Manager.Expression.Split(Shown, Shown.Length - 1)[0] : Terms;

        /// <summary>"EXPR = VALUE" of an evaluation, the text of a definition.</summary>
        public string ResultText => IsEvaluation
            ? TermsConverter.ToString(Evaluated) + " = " + (ErrorText != null ? "?" : Result?.ToString())
            : TermsConverter.ToString(Terms);

        public override RegionBase Clone() => new MathRegion(this);

        /// <summary>The name, the value (without its units) and the units of a definition or evaluation.</summary>
        public bool SplitToComponents(ref bool option, ref MItem desc, ref string name, ref TNumber numValue, ref bool comment)
        {
            if (Result == null) return false;
            name = TermsConverter.ToString(IsEvaluation ? Evaluated : SMath.Manager.Expression.Split(Terms, Terms.Length - 1)[0]);
            numValue = Computation.NumericCalculation(Entry.Create(Result.ToTerms()), new Store());
            desc = numValue.obj.Units;
            return true;
        }

        public override void OnCommandSend(string value) => OnCommandSend(TermsConverter.ToTerms(value));
        public void OnCommandSend(Term[] terms) { Terms = terms; RequestEvaluation(true); }

        public override void OnEvaluation(Store store)
        {
            Result = null;
            try
            {
                var entry = Entry.Create(Evaluated);
                if (IsEvaluation) Result = Computation.NumericCalculation(entry, store);
                else
                {
                    Computation.Preprocessing(entry, store);
                    try { Result = Computation.NumericCalculation(entry.Items[1], store); }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) { ErrorText = ex.Message; }
        }

        /// <summary>Draws the expression through the plain math painter, then " = VALUE" of an evaluation.</summary>
        public override void OnPaint(PaintEventArgs e)
        {
            var context = new PaintContext { Graphics = e.Graphics };
            if (ErrorText != null) context.CurLineClr = Color.Red;
            var painter = new MathPainter();
            var box = painter.Layout(Evaluated, context);
            painter.Paint(context, Point.Empty);
            string value = IsEvaluation ? " = " + (ErrorText != null ? "?" : Result?.ToString()) : "";
            var size = e.Graphics.MeasureString(value, context.NormalFont, PointF.Empty, MathPainter.Format);
            using (var brush = new SolidBrush(context.CurLineClr))
                e.Graphics.DrawString(value, context.NormalFont, brush, box.Size.Width, box.Center - context.NormalFont.Height / 2, MathPainter.Format);
            Size = new Size(box.Size.Width + (int)size.Width + 1, box.Size.Height);
        }
    }
}

namespace SMath.Manager
{
    public enum OptimizationType { Symbolic, Numeric, Partial }
}
