// Stand-in for the host program's API (not the host itself): the math region, a definition or an evaluation.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Controls
{
    /// <summary>A definition "NAME:EXPR" or an evaluation "EXPR=" of the worksheet.</summary>
    public class MathRegion : RegionEvaluable
    {
        /// <summary>The value of an evaluation, once the worksheet is evaluated.</summary>
        public TNumber Result;

        public MathRegion(SessionProfile sessionProfile) : base(sessionProfile) { }
        public MathRegion(MathRegion region) : base(region) { }

        public bool IsEvaluation => Terms.Length > 0 && Terms.Last().Text == "=" && Terms.Last().Type == TermType.Operator;
        Term[] Evaluated => IsEvaluation ? SMath.Manager.Expression.Split(Terms, Terms.Length - 1)[0] : Terms;

        /// <summary>"EXPR = VALUE" of an evaluation, the text of a definition.</summary>
        public string ResultText => IsEvaluation
            ? TermsConverter.ToString(Evaluated) + " = " + (ErrorText != null ? "?" : Result?.ToString())
            : TermsConverter.ToString(Terms);

        public override RegionBase Clone() => new MathRegion(this);

        public override void OnCommandSend(string value) => OnCommandSend(TermsConverter.ToTerms(value));
        public void OnCommandSend(Term[] terms) { Terms = terms; RequestEvaluation(true); }

        public override void OnEvaluation(Store store)
        {
            Result = null;
            try
            {
                var entry = Entry.Create(Evaluated);
                if (IsEvaluation) Result = Computation.NumericCalculation(entry, store);
                else Computation.Preprocessing(entry, store);
            }
            catch (Exception ex) { ErrorText = ex.Message; }
        }

        public override void OnPaint(PaintEventArgs e)
        {
            using (var font = new Font(FontFamily.GenericSansSerif, 10f))
            {
                Size = Size.Ceiling(e.Graphics.MeasureString(ResultText, font));
                e.Graphics.DrawString(ResultText, font, ErrorText != null ? Brushes.Red : Brushes.Black, 0, 0);
            }
        }
    }
}
