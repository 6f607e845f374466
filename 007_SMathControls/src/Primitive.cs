/*
 * Represents a template instance placed on the canvas: its bounds, figures, layout, parent and
 * parameter values, plus an id drawn from a counter shared by every primitive. ToTerms serializes
 * the primitive into one flat term list in this order: the one-based template number, relative x,
 * y, width and height, a current-shape flag, the layout id, the unique id, a parameter column or
 * 0, and the parent id. The copy constructor keeps the geometry and parent but takes a fresh id
 * and empty Values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SMath.Math;
using SMath.Math.Symbolic;
using SMath.Math.Numeric;
using SMath.Manager;

namespace SMath.Controls
{
    public class Primitive
    {
        long uniqueId;
        /// <summary>
        /// Shared by all primitives. Assigning UniqueId raises it, so an id loaded from stored data
        /// is never issued again by CreateNewId.
        /// </summary>
        static long PreviousId;

        static long CreateNewId()
        {
            // Wraps back to 0 one step before the maximum so the increment cannot overflow, after
            // which the sequence restarts at 1.
            if (PreviousId == long.MaxValue - 1)
                PreviousId = 0;

            return ++PreviousId;
        }

        public Figure[] Figures { get; set; }
        public RectangleF Bounds { get; set; }
        public int TemplateId { get; set; }
        public long ParentId { get; set; }
        public bool Visible { get; set; }
        public long UniqueId
        {
            get { return this.uniqueId; }
            set 
            {
                this.uniqueId = value;

                if (value > PreviousId)
                    PreviousId = value;
            }
        }
        public long LayoutId { get; set; }
        public List<TDouble> Values { get; set; }

        public Primitive(Primitive primitive)
        {
            // The Figures array reference is shared rather than copied, so changes to a figure's
            // points show up in both primitives.
            this.Figures = primitive.Figures;
            this.Visible = primitive.Visible;
            this.LayoutId = primitive.LayoutId;
            this.Bounds = primitive.Bounds;
            this.TemplateId = primitive.TemplateId;
            this.UniqueId = Primitive.CreateNewId();
            this.ParentId = primitive.ParentId;
            this.Values = new List<TDouble>();
        }

        public Primitive(float x, float y, float width, float height)
        {
            this.Figures = new Figure[] { };
            this.Visible = true;
            this.LayoutId = 0;
            this.Bounds = new RectangleF(x, y, width, height);
            this.TemplateId = 0;
            this.ParentId = 0;
            this.UniqueId = Primitive.CreateNewId();
            this.Values = new List<TDouble>();
        }

        public List<Term> ToTerms(ModellerRegion region, Store store)
        {
            var terms = new List<Term>();

            // The template id is written one-based: template 0 is emitted as "1".
            terms.Add(new Term((TemplateId + 1).ToString(), TermType.Number, 0));

            var termsIndex = 1;

            var vbc = region.GetCanvas();
            var pt = vbc.GetRelativeCoords(this);

            // Each value is rounded to 5 decimals. With a dependent layout selected, the value is
            // multiplied by that layout's expression, divided by the canvas DefaultScale, and
            // simplified symbolically against the store. For example, width 50 with layout value 2
            // and DefaultScale 100 gives 50*2/100 = 1.
            foreach (var prop in new float[] { pt.X, pt.Y, Bounds.Width, Bounds.Height })
            {
                var liTerms = TermsConverter.ToTerms(MathMethods.LongNumber(System.Math.Round(prop, 5)));

                if (string.IsNullOrEmpty(region.selectedDependedLayout) == false)
                {
                    var temp = new List<Term>();

                    temp.AddRange(liTerms);
                    // Looks the layout up by this primitive's LayoutId, so Layouts must hold an
                    // entry for that id.
                    temp.AddRange(region.Layouts[this.LayoutId].obj.ToTerms());
                    temp.Add(new Term("*", TermType.Operator, 2));
                    temp.Add(new Term(MathMethods.LongNumber(vbc.DefaultScale), TermType.Number, 0));
                    temp.Add(new Term(Operators.Div, TermType.Operator, 2));

                    terms.AddRange(SMath.Math.Decision.SymbolicCalculation(temp.ToArray(), ref store));

                    termsIndex += temp.Count;
                }
                else
                {
                    terms.AddRange(liTerms);
                    termsIndex++;
                }
            }

            terms.Add(new Term((vbc.CurrentShape == this) ? "1" : "0", TermType.Number, 0));
            terms.Add(new Term(LayoutId.ToString(), TermType.Number, 0));
            terms.Add(new Term(UniqueId.ToString(), TermType.Number, 0));

            // Parameters are emitted only when Values is not empty and the template declares
            // parameters. Each template parameter consumes the next entry of Values in order. A
            // value whose text is empty takes that parameter's default units; otherwise its units
            // are set to Constants.OneCopy. The emitted values are then wrapped as mat(...,
            // Values.Count, 1), which forms a single column.
            if (Values.Count > 0)
            {
                var tpl = vbc.TemplateById(this.TemplateId);

                if (tpl.Shape.Params.Count > 0)
                {
                    var valuesIndex = 0;

                    foreach (var valuesItem in tpl.Shape.Params)
                    {
                        var value = Values[valuesIndex++];
                        value.Units = string.IsNullOrEmpty(value.Text) ? valuesItem.Value.Units : Constants.OneCopy;

                        terms.AddRange(value.ToTerms());
                    }

                    terms.Add(new Term(Values.Count.ToString(), TermType.Number, 0));
                    terms.Add(new Term("1", TermType.Number, 0));
                    terms.Add(new Term(Functions.Mat, TermType.Function, Values.Count + 2));
                }
                else
                    terms.Add(new Term("0", TermType.Number, 0));
            }
            else
                terms.Add(new Term("0", TermType.Number, 0));

            terms.Add(new Term(ParentId.ToString(), TermType.Number, 0));

            return terms;
        }
    }
}
