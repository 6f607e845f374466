/*
 * Defines a point in double precision, and a text label anchored at a point with a font height,
 * angle and color. VertexText strips one pair of surrounding double quotes, so "\"abc\"" becomes
 * abc. FontHeight starts at float.MinValue and TextColor at Color.Empty until they are assigned.
 */
using System;
using System.Drawing;

namespace SMath.Controls
{
    public class Vertex
    {
        public double X;
        public double Y;

        public Vertex(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }
    }

    public class VertexText : Vertex
    {
        public string Text;
        public float FontHeight;
        public float Angle;
        public Color TextColor;

        public VertexText(double x, double y, string text)
            :
            base(x, y)
        {
            this.FontHeight = float.MinValue;
            this.TextColor = Color.Empty;
            this.Angle = 0;

            if ((text.Length >= 2) && (text.StartsWith("\"")) && (text.EndsWith("\"")))
                text = text.Substring(1, text.Length - 2);

            this.Text = text;
        }
    }
}
