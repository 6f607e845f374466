/*
 * Compiles and draws template geometry. Compile evaluates Terms into figures, rescales every
 * vertex into the 0..1 box of their combined extent, assigns the figures to the primitive, and
 * sets DefaultSize from the measured size when it is unset. Draw maps those normalized points into
 * a target rectangle: it fills first, then writes text labels, then draws segments between
 * consecutive non-null vertices. CoordOrigin defaults lazily to the center of DefaultSize and
 * caches that value, so DefaultSize should be settled before the origin is first read.
 */
using System;
using System.Collections.Generic;
using SMath.Manager;
using System.Drawing;
using SMath.Drawing;
using SMath.Math;
using SMath.Math.Symbolic;
using SMath.Math.Numeric;

namespace SMath.Controls
{
    public class Shape
    {
        /// <summary>
        /// Null until it is first read or set. The first read caches the center using integer
        /// halving: 40x20 gives (20, 10), and a width of 41 also gives 20.
        /// </summary>
        Point? coordOrigin;

        public string Name { get; set; }
        public Term[] Terms { get; set; }
        public string Variable { get; set; }
        public Primitive Thumbnail { get; set; }
        public bool Visible { get; set; }
        public Size DefaultSize { get; set; }
        public long Parent { get; set; }

        public Point CoordOrigin
        {
            get 
            {
                if (this.coordOrigin == null)
                    this.coordOrigin = new Point(this.DefaultSize.Width / 2, this.DefaultSize.Height / 2);

                return this.coordOrigin.Value;
            }
            set { this.coordOrigin = value; }
        }

        public Dictionary<string, ParamValue> Params { get; set; }

        public Shape()
        {
            this.Visible = true;

            this.Name = string.Empty;
            this.Terms = new Term[] { };
            this.Variable = string.Empty;
            this.DefaultSize = new Size(0, 0);
            this.coordOrigin = null;
            this.Parent = 0;
            this.Params = new Dictionary<string, ParamValue>();
        }

        public Shape(Term[] Terms)
            :
            this()
        {
            this.Terms = Terms;
        }

        /// <summary>
        /// Returns without touching the primitive when Terms is empty. The last split part holds
        /// the number of parts per figure, and the last two parts carry no figure data. If the
        /// first part ends in a Mat call, the figures are laid out in groups of that many parts:
        /// points, pen color name, pen width and fill color name. Otherwise the whole Terms list is
        /// treated as a single point matrix. Example: 10 parts with valuesCount 4 give 2 figures,
        /// starting at parts 0 and 4.
        /// </summary>
        public void Compile(Primitive primitive, Store store)
        {
            if (Terms.Length <= 0) return;

            var src = new Figure[] { };
            var dst = Expression.Split(Terms, Terms.Length - 1);
            var valuesCount = Convert.ToInt32(dst[dst.Length - 1][0].Text);
            var figureIndex = 0;

            for (var i = 0; i < dst.Length - 2; i++)
            {
                if (i == 0)
                    if ((dst[i][dst[i].Length - 1].Text == Functions.Mat)
                        && (dst[i][dst[i].Length - 1].Type == TermType.Function))
                        src = new Figure[(dst.Length - 2) / valuesCount];
                    else
                    {
                        src = new Figure[]
                            {
                                ModellerRegion.Calculate2DPointsMat(Terms, store, 0, 0, 1, 1, 0, 0)
                            };

                        break;
                    }

                src[figureIndex] = ModellerRegion.Calculate2DPointsMat(dst[i], store, 0, 0, 1, 1, 0, 0);

                // Each optional field is read only when the group has room for it. A pen width
                // that is not an integer makes Convert.ToInt32 throw. A brush is set only when the
                // fourth text is non-empty after removing quotes.
                if (valuesCount >= 2)
                    src[figureIndex].Pen = new ColorPen(GlobalProfile.GetColorByName(dst[i + 1][0].Text));

                if (valuesCount >= 3)
                    src[figureIndex].Pen.Width = Convert.ToInt32(dst[i + 2][0].Text);

                if (valuesCount >= 4)
                    if (string.IsNullOrEmpty(dst[i + 3][0].Text.Replace("\"", "")) == false)
                        src[figureIndex].Brush = new ColorBrush(GlobalProfile.GetColorByName(dst[i + 3][0].Text));

                i += (valuesCount - 1);
                figureIndex++;
            }

            #region CalculateSize
            // Computes the extent of the non-null vertices. A text vertex resets the box corner to
            // (0, 0) and sets the far corner to the measured text size, with width and height
            // swapped for a 270° angle. The first text measured also fixes sz as a square of its
            // larger side. Point vertices that come after a text vertex extend that box.
            var sz = new Size();
            var x1 = 0.0;
            var y1 = 0.0;
            var x2 = 0.0;
            var y2 = 0.0;

            var hasData = false;

            foreach (var figure in src)
            {
                foreach (var vertex in figure.Points)
                {
                    if (vertex != null)
                    {
                        if (vertex is VertexText)
                        {
                            x1 = 0;
                            y1 = 0;

                            using (var gr = SessionsManager.Current.Specifics.GraphicsFromBitmap(SessionsManager.Current.Specifics.CreateBitmap(1, 1)))
                            {
                                var textSize = gr.MeasureString(((VertexText)vertex).Text, new FontInfo(SessionsManager.Current.Specifics.GenericMonospace, ((VertexText)vertex).FontHeight));

                                if (((VertexText)vertex).Angle == 270.0f)
                                {
                                    x2 = textSize.Height;
                                    y2 = textSize.Width;
                                }
                                else
                                {
                                    x2 = textSize.Width;
                                    y2 = textSize.Height;
                                }

                                if ((sz.Width == 0) && (sz.Height == 0))
                                {
                                    var maxSize = (int)System.Math.Max(x2, y2);

                                    sz = new Size(maxSize, maxSize);
                                }
                            }

                            hasData = true;
                        }
                        else
                        {
                            if (!hasData)
                            {
                                x1 = vertex.X;
                                y1 = vertex.Y;

                                x2 = vertex.X;
                                y2 = vertex.Y;

                                hasData = true;
                            }
                            else
                            {
                                if (vertex.X < x1) x1 = vertex.X;
                                if (vertex.Y < y1) y1 = vertex.Y;

                                if (vertex.X > x2) x2 = vertex.X;
                                if (vertex.Y > y2) y2 = vertex.Y;
                            }
                        }
                    }
                }
            }

            var width = x2 - x1;
            var height = y2 - y1;

            // A zero extent is replaced by 20 so normalization never divides by zero. For example,
            // a line from (0, 5) to (40, 5) gets height 20, and both of its points end up with y =
            // 0.
            if (width == 0) width = 20;
            if (height == 0) height = 20;

            // Without any text, sz is simply the extent, truncated to whole numbers.
            if ((sz.Width == 0) && (sz.Height == 0))
                sz = new Size((int)width, (int)height);

            #endregion

            foreach (var figure in src)
            {
                for (var i = 0; i < figure.Points.Length; i++)
                {
                    if (figure.Points[i] != null)
                    {
                        // Example: with x1 = 10 and width 40, a vertex at X = 30 becomes 0.5. Text
                        // vertices are rebuilt at the new position, keeping their color, font
                        // height and angle.
                        var _x = (figure.Points[i].X - x1) / width;
                        var _y = (figure.Points[i].Y - y1) / height;

                        if (figure.Points[i] is VertexText)
                        {
                            var color = ((VertexText)figure.Points[i]).TextColor;
                            var height2 = ((VertexText)figure.Points[i]).FontHeight;
                            var angle = ((VertexText)figure.Points[i]).Angle;

                            figure.Points[i] = new VertexText(_x, _y, ((VertexText)figure.Points[i]).Text);

                            ((VertexText)figure.Points[i]).TextColor = color;
                            ((VertexText)figure.Points[i]).FontHeight = height2;
                            ((VertexText)figure.Points[i]).Angle = angle;
                        }
                        else
                            figure.Points[i] = new Vertex(_x, _y);
                    }
                    else
                        continue;
                }
            }

            // The primitive receives the freshly built figures before the size adjustment below.
            primitive.Figures = src;

            // The shorter side of sz is shrunk by the extent's aspect ratio. For example, a 40x40
            // text size with a 40 by 20 extent becomes 40x20.
            if (width > height)
                sz = new Size(sz.Width, (int)(sz.Height / (width / height)));
            else
                if (width < height)
                    sz = new Size((int)(sz.Width * (width / height)), sz.Height);

            // DefaultSize is filled only while one of its sides is zero, so a size that has been
            // set survives later compiles. Non-positive sides fall back to 20.
            if ((DefaultSize.Width == 0) || (DefaultSize.Height == 0))
                DefaultSize = new Size(((sz.Width > 0) ? sz.Width : 20), ((sz.Height > 0) ? sz.Height : 20));
        }

        /// <summary>
        /// Every normalized point maps to rect.X + X * rect.Width and rect.Y + Y * rect.Height.
        /// </summary>
        public void Draw(Primitive primitive, IGraphics gr, RectangleF rect, bool isThumb)
        {
            foreach (var figure in primitive.Figures)
            {
                if (figure.Brush != null)
                {
                    // The fill is drawn before the outline, so the lines stay visible on top of
                    // it. Null vertices are skipped, so the fill joins the points on either side
                    // of each gap.
                    var points = new List<PointF>();

                    for (var i = 0; i < figure.Points.Length; i++)
                        if (figure.Points[i] != null)
                            points.Add(new PointF(rect.X + (float)figure.Points[i].X * rect.Width, rect.Y + (float)figure.Points[i].Y * rect.Height));

                    gr.FillPolyline(figure.Brush, points.ToArray());
                }

                if ((figure.Points.Length == 1) && (figure.Points[0] is VertexText))
                {
                    var font = new FontInfo(SessionsManager.Current.Specifics.GenericMonospace, ((VertexText)figure.Points[0]).FontHeight);
                    var text = ((VertexText)figure.Points[0]).Text;

                    var x = rect.X + (float)figure.Points[0].X * rect.Width;
                    var y = rect.Y + (float)figure.Points[0].Y * rect.Height;
                    var angle = ((VertexText)figure.Points[0]).Angle;

                    // Thumbnails replace the label with the sample "Ab" at size 10, centered in
                    // the rectangle.
                    if (isThumb == true)
                    {
                        text = "Ab";
                        font = new FontInfo(font.FontFamily, 10f);
                    }

                    var textSize = gr.MeasureString(text, font);

                    if (isThumb == true)
                    {
                        var newSize = textSize;

                        if (angle == 270.0f)
                            newSize = new SizeF(newSize.Height, newSize.Width);

                        x = rect.X + rect.Width / 2 - (int)newSize.Width / 2;
                        y = rect.Y + rect.Height / 2 - (int)newSize.Height / 2;
                    }

                    // Text at 270° is drawn into an offscreen bitmap, rotated, and then drawn as
                    // an image, centered vertically by the text width. Other text is moved right
                    // by half the rectangle width less half the text width, except in thumbnails.
                    if (angle == 270.0f)
                    {
                        var source = SessionsManager.Current.Specifics.CreateBitmap((int)textSize.Width, (int)textSize.Height);

                        using (var graphics = SessionsManager.Current.Specifics.GraphicsFromBitmap(source))
                            graphics.DrawString(text, font, new ColorBrush(((VertexText)figure.Points[0]).TextColor), 0, 0);

                        source.Rotate(270);
                        gr.DrawImage(source, x, rect.Y + rect.Height / 2 - (int)textSize.Width / 2);
                    }
                    else
                        gr.DrawString(text, font, new ColorBrush(((VertexText)figure.Points[0]).TextColor), isThumb ? x : x + rect.Width / 2 - (int)textSize.Width / 2, y);
                }

                // Segments are drawn only between consecutive non-null points, so a null vertex
                // splits the outline into separate runs. A one-point text figure draws no lines.
                for (var i = 1; i < figure.Points.Length; i++)
                {
                    if ((figure.Points[i - 1] != null) && (figure.Points[i] != null))
                        gr.DrawLine(figure.Pen, rect.X + (float)figure.Points[i - 1].X * rect.Width, rect.Y + (float)figure.Points[i - 1].Y * rect.Height,
                            rect.X + (float)figure.Points[i].X * rect.Width, rect.Y + (float)figure.Points[i].Y * rect.Height);
                }
            }
        }
    }
}
