// Stand-in for the host program's API (not the host itself): the plain drawing of math regions.
using System.Drawing;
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
        public Font NormalFont = new Font(FontFamily.GenericSansSerif, 10f, GraphicsUnit.Pixel);
        public Color CurLineClr = Color.Black;
        public Graphics Graphics;
    }

    public class MathPainter
    {
        public int Inc;
        public int finishNum;

        public void DrawWizard(Term[] terms, int width, int height, Point[] locations, int inc, int center) { }
        public void CustomLineDrawing(PaintContext e, Color color, int x1, int y1, int x2, int y2, int inc) { }
    }
}
