/*
 * Holds one drawable figure: its vertices in normalized coordinates, a pen, and an optional fill
 * brush. When no points are set, Points returns an eight-vertex placeholder that traces the unit
 * square and both diagonals, and Pen returns red instead of the stored pen, so an empty figure
 * still shows up visibly.
 */
using SMath.Drawing;
using System.Drawing;

namespace SMath.Controls
{
    public class Figure
    {
        Vertex[] points;
        ColorPen pen;

        public Vertex[] Points
        {
            get
            {
                // The placeholder array is created anew on every read, so any changes written into
                // it are not kept.
                if (this.points.Length > 0)
                    return this.points;
                else
                    return new Vertex[] { new Vertex(0, 0), new Vertex(1, 0), new Vertex(1, 1), new Vertex(0, 1), new Vertex(0, 0), new Vertex(1, 1), new Vertex(0, 1), new Vertex(1, 0) }; 
            }
            set { this.points = value; }
        }
        public ColorPen Pen
        {
            get
            {
                if (this.points.Length > 0)
                    return this.pen;
                else
                    return new ColorPen(Color.Red);
            }
            set { this.pen = value; }
        }
        public ColorBrush Brush { get; set; }

        public Figure()
        {
            this.Points = new Vertex[] { };
            this.Pen = new ColorPen(Color.Blue);
            this.Brush = null;
        }
    }
}
