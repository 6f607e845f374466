// Stand-in for the host program's API (not the host itself): its drawing API, over System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SMath.Drawing
{
    public enum StrokeStyle { Solid, Dashed, Dotted }

    public class ColorPen
    {
        public Color Color;
        public float Width = 1;
        public StrokeStyle DashStyle;
        public ColorPen(Color color) { Color = color; }
        internal Pen ToPen() => new Pen(Color, Width) { DashStyle = DashStyle == StrokeStyle.Dashed ? System.Drawing.Drawing2D.DashStyle.Dash : DashStyle == StrokeStyle.Dotted ? System.Drawing.Drawing2D.DashStyle.Dot : System.Drawing.Drawing2D.DashStyle.Solid };
    }

    public class ColorBrush
    {
        public Color Color;
        public ColorBrush(Color color) { Color = color; }
        internal Brush ToBrush() => new SolidBrush(Color);
    }

    public static class ColorPens { public static ColorPen Black => new ColorPen(Color.Black); }
    public static class ColorBrushes { public static ColorBrush Black => new ColorBrush(Color.Black); }
    public static class SystemColorBrushes { public static ColorBrush Info => new ColorBrush(SystemColors.Info); }

    public class FontInfo
    {
        public string FontFamily;
        public float Size;
        public FontStyle Style;
        public string Name => FontFamily;
        public FontInfo(string fontFamily, float size, FontStyle style = FontStyle.Regular) { FontFamily = fontFamily; Size = size; Style = style; }
        public static implicit operator Font(FontInfo font) => new Font(font.FontFamily, font.Size, font.Style);
    }

    public interface IGraphics : IDisposable
    {
        System.Drawing.Graphics Unwrap();
        void Clear(Color color);
        void DrawLine(ColorPen pen, float x1, float y1, float x2, float y2);
        void DrawRectangle(ColorPen pen, float x, float y, float width, float height);
        void FillRectangle(ColorBrush brush, float x, float y, float width, float height);
        void DrawRoundedRectangle(ColorPen pen, float x, float y, float width, float height, float radius);
        void FillRoundedRectangle(ColorBrush brush, float x, float y, float width, float height, float radius);
        void FillPolyline(ColorBrush brush, PointF[] points);
        void DrawString(string text, FontInfo font, ColorBrush brush, float x, float y);
        SizeF MeasureString(string text, FontInfo font);
        void DrawImage(IBitmap image, float x, float y);
    }

    /// <summary>IGraphics over a System.Drawing.Graphics.</summary>
    public class GraphicsAdapter : IGraphics
    {
        readonly System.Drawing.Graphics g;
        public GraphicsAdapter(System.Drawing.Graphics graphics) { g = graphics; }
        public System.Drawing.Graphics Unwrap() => g;
        public void Dispose() => g.Dispose();
        public void Clear(Color color) => g.Clear(color);
        public void DrawLine(ColorPen pen, float x1, float y1, float x2, float y2) { using (var p = pen.ToPen()) g.DrawLine(p, x1, y1, x2, y2); }
        public void DrawRectangle(ColorPen pen, float x, float y, float width, float height) { using (var p = pen.ToPen()) g.DrawRectangle(p, x, y, width, height); }
        public void FillRectangle(ColorBrush brush, float x, float y, float width, float height) { using (var b = brush.ToBrush()) g.FillRectangle(b, x, y, width, height); }
        public void DrawRoundedRectangle(ColorPen pen, float x, float y, float width, float height, float radius) { using (var p = pen.ToPen()) using (var path = Rounded(x, y, width, height, radius)) g.DrawPath(p, path); }
        public void FillRoundedRectangle(ColorBrush brush, float x, float y, float width, float height, float radius) { using (var b = brush.ToBrush()) using (var path = Rounded(x, y, width, height, radius)) g.FillPath(b, path); }
        public void FillPolyline(ColorBrush brush, PointF[] points) { using (var b = brush.ToBrush()) g.FillPolygon(b, points); }
        public void DrawString(string text, FontInfo font, ColorBrush brush, float x, float y) { using (var f = (Font)font) using (var b = brush.ToBrush()) g.DrawString(text, f, b, x, y); }
        public SizeF MeasureString(string text, FontInfo font) { using (var f = (Font)font) return g.MeasureString(text, f); }
        public void DrawImage(IBitmap image, float x, float y) => g.DrawImage(image.Unwrap<Bitmap>(), x, y);

        static GraphicsPath Rounded(float x, float y, float w, float h, float r)
        {
            var path = new GraphicsPath();
            path.AddArc(x, y, 2 * r, 2 * r, 180, 90);
            path.AddArc(x + w - 2 * r, y, 2 * r, 2 * r, 270, 90);
            path.AddArc(x + w - 2 * r, y + h - 2 * r, 2 * r, 2 * r, 0, 90);
            path.AddArc(x, y + h - 2 * r, 2 * r, 2 * r, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}

namespace SMath.Controls
{
    using SMath.Drawing;

    public enum CursorType { Default, SizeAll, SizeNESW, SizeNS, SizeNWSE, SizeWE }

    /// <summary>What the host hands a region to paint with.</summary>
    public class PaintEventOptions
    {
        public IGraphics Graphics;
        public Rectangle ClipRectangle;
        public PaintEventOptions(IGraphics graphics, Rectangle clipRectangle) { Graphics = graphics; ClipRectangle = clipRectangle; }
    }

    /// <summary>A mouse event in the region's own coordinates.</summary>
    public class MouseEventOptions
    {
        public Point Location;
        public MouseButtons Button;
        public int Clicks;
        public MouseEventOptions(MouseButtons button, int clicks, Point location) { Button = button; Clicks = clicks; Location = location; }
        public int X => Location.X;
        public int Y => Location.Y;
        internal MouseEventArgs ToArgs() => new MouseEventArgs(Button, Clicks, X, Y, 0);
    }
}

namespace SMath.MathObjects { internal class Placeholder3 { } }
namespace SMath.MathObjects.Primitive { internal class Placeholder4 { } }
