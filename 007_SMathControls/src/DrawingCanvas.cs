/*
 * Implements an interactive shape editor region. Primitives are stored in model units and mapped
 * to pixels through Factor and CoordZero, then painted on a white background with a scale bar and
 * a column of template buttons on the right. Pressing a button and dragging creates a primitive
 * from that template; pressing a primitive selects it, and dragging either moves it together with
 * its descendants or resizes it from one of eight 4-pixel handles. OnMouseDown records the handle,
 * anchor and pointer offset in fields that OnMouseMove reads and OnMouseUp clears, so each gesture
 * relies on that order of calls. Unless Shift is held, dragged edges and anchor points snap to
 * other visible primitives, and delete, nudge and double-click dialog edits are reported through
 * RequestEvaluation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Drawing;
using System.Drawing;
using System.Threading;
using SMath.MathObjects;
using SMath.MathObjects.Primitive;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Controls;
using System.Windows.Forms;

namespace SMath.Controls
{
    /// <summary>
    /// Holds two lists of primitives: PredifinedPrimitives is only painted, while Primitives is
    /// painted, hit-tested, snapped against and edited. Mouse state is kept in private fields
    /// between the down, move and up handlers.
    /// </summary>
    public class DrawingCanvas : RegionEvaluable
    {
        /// <summary>
        /// True between OnMouseDown and OnMouseUp; OnMouseMove does drag work only while it is set,
        /// and snap guides are only drawn while it is set.
        /// </summary>
        private bool isMouseDown = false;
        /// <summary>
        /// Set once a drag on an existing shape leaves the 4-pixel dead zone. It is cleared on the
        /// next press, not on release, so IsShapeMoved still reports the last drag after the button
        /// is up.
        /// </summary>
        private bool isMoveStarted = false;
        /// <summary>
        /// Marks a press that began on the template panel; OnMouseMove then creates a new primitive
        /// from CurrentTemplateId on the first move.
        /// </summary>
        private bool isButtonClicked = false;
        /// <summary>
        /// Set when a press changes the selection or a drag changes geometry. On release it
        /// triggers RequestEvaluation and prevents that click from counting toward a double-click.
        /// </summary>
        private bool isChanged = false;
        /// <summary>
        /// Pixel point: the press location for a panel press, or the selected shape's truncated
        /// screen top-left. During a resize it becomes the fixed anchor opposite the dragged
        /// handle.
        /// </summary>
        private PointF startPoint = Point.Empty;
        /// <summary>
        /// Pointer offset in pixels captured at press time; a body drag subtracts it from the
        /// pointer so the shape keeps its grab point instead of jumping to the cursor.
        /// </summary>
        private SizeF movingDelta = Size.Empty;
        private ColorPen rectPen;
        private ColorPen snapPen;
        /// <summary>
        /// Handle grabbed at press time, or None for a body drag. The resize code rewrites it once
        /// per drag to Right, Bottom or BottomRight.
        /// </summary>
        private SizeType sizeType = SizeType.None;
        /// <summary>
        /// Guide recorded by SnappingRoutine when an x position or width snaps; DrawPrimitive
        /// renders it as a vertical dotted line.
        /// </summary>
        private SnapInfo snapVertical = null;
        private SnapInfo snapHorizontal = null;
        /// <summary>
        /// Pixel tolerance shared by the snap tests (&lt;=) and by the drag dead zone (&lt;), both
        /// measured at the current zoom.
        /// </summary>
        private const int snapAccuracy = 4;
        /// <summary>
        /// Initial CurrentLayout.Value, also handed to the properties dialog.
        /// </summary>
        public readonly float DefaultScale = 100.0f;

        /// <summary>
        /// Editable shapes. UniqueId, ParentId, TemplateId and LayoutId link each one to its parent
        /// shape, its template in Templates and the layout it is shown on; LayoutId 0 means every
        /// layout.
        /// </summary>
        public List<Primitive> Primitives { get; set; }
        public List<Primitive> PredifinedPrimitives { get; set; }
        /// <summary>
        /// Selected primitive, or null. It is drawn last so it sits on top, gets the dashed frame
        /// and handles, and is the target of commands, drags and the dialog.
        /// </summary>
        public Primitive CurrentShape { get; set; }
        public List<ShapeTemplate> Templates { get; set; }
        /// <summary>
        /// Index into Templates of the highlighted panel button, or -1 for none. It is set by
        /// hovering or pressing, and reset when the canvas is painted unfocused or after a creation
        /// drag ends.
        /// </summary>
        public int CurrentTemplateId { get; set; }
        /// <summary>
        /// Key filters primitives by LayoutId. Value is the factor that turns model units into the
        /// numbers shown in the properties dialog and the scale label.
        /// </summary>
        public KeyValuePair<long, TNumber> CurrentLayout { get; set; }
        public int ButtonSize { get; set; }
        public bool DrawTemplates { get; set; }
        public bool DrawScale { get; set; }
        /// <summary>
        /// Zoom changed by the mouse wheel; clamped to at least 0.25.
        /// </summary>
        public float UserFactor { get; set; }
        /// <summary>
        /// Zoom changed by StartAnimation; multiplied with UserFactor into Factor.
        /// </summary>
        public float PredefinedFactor { get; set; }
        public float Factor { get { return UserFactor * PredefinedFactor; } }
        public Worksheet ParentWorksheet { get; set; }
        /// <summary>
        /// Origin of the drawing area multiplied by Factor, so the pixel origin is CoordZero /
        /// Factor. For example, a 200x150 canvas with the 30-pixel panel shown, no shift and Factor
        /// 2 gives (170, 150); dividing by Factor gives the pixel origin (85, 75), the middle of
        /// the area left of the panel.
        /// </summary>
        public PointF CoordZero
        {
            get
            {
                // The width minus the panel is divided as an integer before the shift is
                // subtracted, so an odd width drops half a pixel. CoordShift.Y is added, so a
                // positive shift moves the origin down on screen.
                return new PointF(((Size.Width - (DrawTemplates ? ButtonSize : 0)) / 2 - CoordShift.X) * Factor, (Size.Height / 2 + CoordShift.Y) * Factor);
            }
        }
        public PointF CoordShift { get; set; }
        /// <summary>
        /// Filter for the template panel and for which child shapes can be picked. A positive value
        /// is a primitive UniqueId that new shapes get as their ParentId; a negative value is
        /// compared, negated, with template parents.
        /// </summary>
        public long SelectedShapeTypeId { get; set; }


        /// <summary>
        /// New canvas at 200x150 pixels with both zoom parts at 1 and the template panel and scale
        /// bar shown.
        /// </summary>
        public DrawingCanvas(SessionProfile sessionProfile) : base(sessionProfile)
        {
            Init();

            UserFactor = 1.0f;
            PredefinedFactor = 1.0f;
            DrawTemplates = true;
            DrawScale = true;
            Size = new Size(200, 150);
        }


        /// <summary>
        /// Copy constructor used by Clone. It copies zoom, flags, size and both primitive lists
        /// through the Primitive copy constructor. Templates, CurrentLayout, CoordShift and
        /// SelectedShapeTypeId keep the defaults set by Init instead of being taken from value.
        /// </summary>
        public DrawingCanvas(DrawingCanvas value) : base(value)
        {
            Init();

            UserFactor = value.UserFactor;
            PredefinedFactor = value.PredefinedFactor;
            DrawTemplates = value.DrawTemplates;
            DrawScale = value.DrawScale;
            Size = value.Size;

            // Init has just created empty lists, so the copies are the only entries.
            foreach (var item in value.Primitives)
            {
                this.Primitives.Add(new Primitive(item));
            }
            foreach (var item in value.PredifinedPrimitives)
            {
                this.PredifinedPrimitives.Add(new Primitive(item));
            }
        }


        /// <summary>
        /// Resets shared editing state and creates the pens and the double-click timer; both
        /// constructors call it before any other assignment.
        /// </summary>
        private void Init()
        {
            CurrentLayout = new KeyValuePair<long, TNumber>(0, (TNumber)(double)DefaultScale);
            ButtonSize = 30;
            Templates = new List<ShapeTemplate>();
            CurrentTemplateId = -1;
            sizeType = SizeType.None;
            isMouseDown = isMoveStarted = isChanged = false;
            startPoint = Point.Empty;
            movingDelta = Size.Empty;
            Primitives = new List<Primitive>();
            PredifinedPrimitives = new List<Primitive>();
            rectPen = new ColorPen(Color.Black);
            rectPen.DashStyle = StrokeStyle.Dashed;
            snapPen = new ColorPen(Color.Green);
            snapPen.DashStyle = StrokeStyle.Dotted;
            CoordShift = new PointF(0f, 0f);
            // The timer runs for the system double-click time after each mouse up and then
            // switches itself off in its Tick handler, so its Enabled flag tells OnMouseUp whether
            // the previous release was recent enough.
            dblclick = new System.Windows.Forms.Timer { Interval = System.Windows.Forms.SystemInformation.DoubleClickTime };
            dblclick.Tick += (sender, args) => dblclick.Enabled = false;
        }

        /// <summary>
        /// Enabled from a mouse up for the system's double-click time: a second click within it
        /// opens the properties dialog.
        /// </summary>
        private System.Windows.Forms.Timer dblclick;


        /// <summary>
        /// Moves PredefinedFactor and CoordShift toward the targets in 8 equal steps. It repaints
        /// after each of the first 7 steps and blocks 10 ms between them, then sets the exact
        /// targets so float rounding cannot leave them off. For example, going from factor 1 to 2
        /// passes through 1.125 up to 1.875 and ends at 2.
        /// </summary>
        public void StartAnimation(float factor, float offsetX, float offsetY)
        {
            int delay = 8;
            float framingStep = (factor - PredefinedFactor) / delay;
            float offsetXStep = (offsetX - CoordShift.X) / delay;
            float offsetYStep = (offsetY - CoordShift.Y) / delay;

            // When nothing changes, the frame loop is skipped and the final assignment is a no-op.
            if ((framingStep != 0f) || (offsetXStep != 0f) || (offsetYStep != 0f))
                for (int i = 1; i < delay; i++)
                {
                    PredefinedFactor += framingStep;
                    CoordShift = new PointF(CoordShift.X + offsetXStep, CoordShift.Y + offsetYStep);
                    Invalidate();
                    Thread.Sleep(10);
                }
            PredefinedFactor = factor;
            CoordShift = new PointF(offsetX, offsetY);
        }

        /// <summary>
        /// Reports whether the most recent drag on an existing shape got past the dead zone; it
        /// stays true after release until the next press.
        /// </summary>
        public bool IsShapeMoved()
        {
            return isMoveStarted;
        }

        /// <summary>
        /// Bounds-checked lookup by list index. An out-of-range id, including the -1 "no template"
        /// value, yields a new default ShapeTemplate rather than throwing.
        /// </summary>
        public ShapeTemplate TemplateById(int templateId)
        {
            if (templateId >= 0 && templateId < Templates.Count)
            {
                return Templates[templateId];
            }
            else
            {
                return new ShapeTemplate();
            }
        }

        /// <summary>
        /// Linear search of Primitives by UniqueId; returns null when no match exists, which
        /// callers use for "no parent".
        /// </summary>
        public Primitive GetShapeById(long shapeId)
        {
            for (int i = 0; i < Primitives.Count; i++)
            {
                if (Primitives[i].UniqueId == shapeId)
                {
                    return Primitives[i];
                }
            }
            return null;
        }

        /// <summary>
        /// A missing shape yields 0, the same value as a real template at index 0.
        /// </summary>
        public long GetTemplateIdByShapeId(long shapeId)
        {
            Primitive shape = GetShapeById(shapeId);
            if (shape != null)
            {
                return shape.TemplateId;
            }
            return 0;
        }

        /// <summary>
        /// Converts a primitive's Bounds into the coordinates shown to the user. The template's
        /// CoordOrigin, taken relative to its DefaultSize and scaled to the current size, gives the
        /// anchor point, and Y is negated so it grows upward. For example, Bounds (10, 20, 40, 30)
        /// with origin (5, 5) on a 10x10 default gives (30, -35).
        /// </summary>
        public PointF GetRelativeCoords(Primitive primitive)
        {
            ShapeTemplate template = TemplateById(primitive.TemplateId);
            return new PointF(primitive.Bounds.X + primitive.Bounds.Width * template.Shape.CoordOrigin.X / template.Shape.DefaultSize.Width,						  -(primitive.Bounds.Y + primitive.Bounds.Height * template.Shape.CoordOrigin.Y / template.Shape.DefaultSize.Height));
        }

        /// <summary>
        /// Inverse of GetRelativeCoords: given the anchor point and a size, it rebuilds Bounds by
        /// subtracting the scaled CoordOrigin and negating Y back.
        /// </summary>
        public RectangleF GetAbsoluteCoords(int templateId, float x, float y, float width, float height)
        {
            ShapeTemplate template = TemplateById(templateId);
            return new RectangleF(x - width * template.Shape.CoordOrigin.X / template.Shape.DefaultSize.Width, -y - height * template.Shape.CoordOrigin.Y / template.Shape.DefaultSize.Height, width, height);
        }

        /// <summary>
        /// Maps model Bounds to pixels: scale by Factor, then add the pixel origin CoordZero /
        /// Factor. With the origin (85, 75) and Factor 2, Bounds (10, -5, 20, 10) becomes (105, 65,
        /// 40, 20). Callers that need the origin removed, as SnappingRoutine does, subtract
        /// CoordZero / Factor again.
        /// </summary>
        private RectangleF CalculateBounds(RectangleF rect)
        {
            return new RectangleF(rect.X * Factor + CoordZero.X / Factor, rect.Y * Factor + CoordZero.Y / Factor, rect.Width * Factor, rect.Height * Factor);
        }

        /// <summary>
        /// Handles editing commands for the selected shape, then always passes the command on to
        /// the base class.
        /// </summary>
        public override void OnCommandSend(string value)
        {
            if (value == "DELETE" || value == "\b")
            {
                if (CurrentShape != null)
                {
                    isMoveStarted = false;
                    // Removes only direct children of the deleted shape. Iterating backwards keeps
                    // RemoveAt from skipping the element that slides into the removed slot.
                    for (int i = Primitives.Count - 1; i >= 0; i--)
                    {
                        if (Primitives[i].ParentId == CurrentShape.UniqueId)
                        {
                            Primitives.RemoveAt(i);
                        }
                    }
                    // The parent is looked up before the removal so that selection can move up one
                    // level; it becomes null for a top-level shape.
                    Primitive parent = GetShapeById(CurrentShape.ParentId);
                    Primitives.Remove(CurrentShape);
                    CurrentShape = parent;
                    RequestEvaluation(false);
                }
            }
            else if (CurrentShape != null)
            {
                if (value == "LEFT")
                {
                    // Nudge commands shift the shape by 10 model units, so the on-screen step
                    // grows with Factor. TOP lowers Y, which moves the shape up on screen.
                    // Children are not moved, and no evaluation is requested here.
                    CurrentShape.Bounds = new RectangleF(CurrentShape.Bounds.Location + new SizeF(-10f, 0f), CurrentShape.Bounds.Size);
                }
                else if (value == "RIGHT")
                {
                    CurrentShape.Bounds = new RectangleF(CurrentShape.Bounds.Location + new SizeF(10f, 0f), CurrentShape.Bounds.Size);
                }
                else if (value == "TOP")
                {
                    CurrentShape.Bounds = new RectangleF(CurrentShape.Bounds.Location + new SizeF(0f, -10f), CurrentShape.Bounds.Size);
                }
                else if (value == "BOTTOM")
                {
                    CurrentShape.Bounds = new RectangleF(CurrentShape.Bounds.Location + new SizeF(0f, 10f), CurrentShape.Bounds.Size);
                }
            }
            base.OnCommandSend(value);
        }


        /// <summary>
        /// Returns resize cursors over the same eight 4x4 pixel handles that OnPaint draws and
        /// OnMouseDown tests, in the same order, so on a small shape whose handles overlap the
        /// first matching one wins. Anywhere else inside the selected shape gives the move cursor.
        /// </summary>
        public override CursorType GetCursorType(MouseEventOptions e)
        {
            if (CurrentShape != null)
            {
                RectangleF rectA = CalculateBounds(CurrentShape.Bounds);
                RectangleF rectB = new RectangleF(rectA.X, rectA.Y, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeNWSE;
                }
                rectB = new RectangleF(rectA.X + (rectA.Width - 4) / 2, rectA.Y, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeNS;
                }
                rectB = new RectangleF(rectA.Right - 4, rectA.Y, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeNESW;
                }
                rectB = new RectangleF(rectA.X, rectA.Y + (rectA.Height - 4) / 2, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeWE;
                }
                rectB = new RectangleF(rectA.Right - 4, rectA.Y + (rectA.Height - 4) / 2, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeWE;
                }
                rectB = new RectangleF(rectA.X, rectA.Bottom - 4, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeNESW;
                }
                rectB = new RectangleF(rectA.X + (rectA.Width - 4) / 2, rectA.Bottom - 4, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeNS;
                }
                rectB = new RectangleF(rectA.Right - 4, rectA.Bottom - 4, 4, 4);
                if (rectB.Contains(e.Location))
                {
                    return CursorType.SizeNWSE;
                }
                // The body test comes after all handles, so handle cursors take priority over the
                // move cursor.
                if (rectA.Contains(e.Location))
                {
                    return CursorType.SizeAll;
                }
            }
            return base.GetCursorType(e);
        }


        /// <summary>
        /// Draws every primitive in the list except topPrimitive, then draws topPrimitive last so
        /// the selected shape and its frame appear above overlapping shapes.
        /// </summary>
        private void DrawPrimitives(PaintEventOptions e, List<Primitive> primitives, Primitive topPrimitive)
        {
            RectangleF rectClip = e.ClipRectangle;

            for (int i = 0; i < primitives.Count; i++)
            {
                if (primitives[i] != topPrimitive)
                {
                    DrawPrimitive(e.Graphics, primitives[i], rectClip);
                }
            }
            // The Contains check stops the selected shape from being drawn by a list it does not
            // belong to.
            if (((topPrimitive != null)) && ((primitives.Contains(topPrimitive))))
            {
                DrawPrimitive(e.Graphics, topPrimitive, rectClip);
            }
        }


        /// <summary>
        /// Draws one primitive through its template at its pixel rectangle. For the selected shape
        /// it also adds the snap guides, the dashed frame and the handles.
        /// </summary>
        private void DrawPrimitive(IGraphics g, Primitive primitive, RectangleF clip)
        {
            // Hidden shapes and shapes bound to another layout are skipped; the same filter is
            // used for hit testing and snapping.
            if ((!primitive.Visible) || (primitive.LayoutId != 0 && primitive.LayoutId != CurrentLayout.Key))
            {
                return;
            }
            RectangleF rect = CalculateBounds(primitive.Bounds);
            // Shifts from canvas pixels to the graphics surface using the clip origin, as every
            // drawing step in this class does.
            rect.Offset(clip.X, clip.Y);

            ShapeTemplate template = TemplateById(primitive.TemplateId);
            template.Shape.Draw(primitive, g, rect, false);

            // Selection decorations are drawn only on the selected shape.
            if (CurrentShape == primitive)
            {
                if (isMouseDown && Focused)
                {
                    if (snapVertical != null)
                    {
                        // A guide is drawn only when this primitive took part in the snap. It
                        // spans from the top of the higher shape to the bottom of the lower one.
                        if (snapVertical.From == primitive || snapVertical.To == primitive)
                        {
                            float x = primitive.Bounds.Left;
                            float yFrom = System.Math.Min(snapVertical.From.Bounds.Top, snapVertical.To.Bounds.Top);
                            float yTo = System.Math.Max(snapVertical.From.Bounds.Bottom, snapVertical.To.Bounds.Bottom);

                            // The guide's x follows the kind of snap: the left edge for Start, the
                            // template anchor for Center and the right edge for End.
                            switch (snapVertical.Type)
                            {
                                case SnapType.Center:
                                    x += primitive.Bounds.Width * template.Shape.CoordOrigin.X / template.Shape.DefaultSize.Width;
                                    break;
                                case SnapType.End:
                                    x += primitive.Bounds.Width;
                                    break;
                            }
                            RectangleF snap = CalculateBounds(new RectangleF(x, yFrom, 0, yTo - yFrom));
                            snap.Offset(clip.X, clip.Y);
                            g.DrawLine(snapPen, snap.X, snap.Y, snap.X, snap.Bottom);
                        }
                    }
                    if (snapHorizontal != null)
                    {
                        if (snapHorizontal.From == primitive || snapHorizontal.To == primitive)
                        {
                            float y = primitive.Bounds.Top;
                            float xFrom = System.Math.Min(snapHorizontal.From.Bounds.Left, snapHorizontal.To.Bounds.Left);
                            float xTo = System.Math.Max(snapHorizontal.From.Bounds.Right, snapHorizontal.To.Bounds.Right);

                            switch (snapHorizontal.Type)
                            {
                                case SnapType.Center:
                                    y += primitive.Bounds.Height * template.Shape.CoordOrigin.Y / template.Shape.DefaultSize.Height;
                                    break;
                                case SnapType.End:
                                    y += primitive.Bounds.Height;
                                    break;
                            }
                            RectangleF snap = CalculateBounds(new RectangleF(xFrom, y, xTo - xFrom, 0));
                            snap.Offset(clip.X, clip.Y);
                            g.DrawLine(snapPen, snap.X, snap.Y, snap.Right, snap.Y);
                        }
                    }
                }
                // Frame drawn one pixel outside the truncated rectangle so it does not cover the
                // shape's own outline.
                g.DrawRectangle(rectPen, (int)rect.X - 1, (int)rect.Y - 1, (int)rect.Width + 2, (int)rect.Height + 2);
                if (Focused)
                {
                    g.FillRectangle(ColorBrushes.Black, rect.X, rect.Y, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.X + (rect.Width - 4) / 2, rect.Y, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.Right - 4, rect.Y, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.X, rect.Y + (rect.Height - 4) / 2, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.Right - 4, rect.Y + (rect.Height - 4) / 2, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.X, rect.Bottom - 4, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.X + (rect.Width - 4) / 2, rect.Bottom - 4, 4, 4);
                    g.FillRectangle(ColorBrushes.Black, rect.Right - 4, rect.Bottom - 4, 4, 4);
                }
            }
        }


        /// <summary>
        /// Decides whether template i gets a panel slot. Hidden templates never do. A template with
        /// a nonzero Parent is shown only if it matches the selection: for a negative
        /// SelectedShapeTypeId, Parent must equal its negation; for a positive one, Parent must
        /// equal the selected shape's TemplateId plus one. With SelectedShapeTypeId 0 every visible
        /// template is shown.
        /// </summary>
        private bool IsButtonInvisible(int i)
        {
            return !Templates[i].Shape.Visible || ((Templates[i].Shape.Parent != 0) && ((SelectedShapeTypeId < 0 && Templates[i].Shape.Parent != -SelectedShapeTypeId) || ((SelectedShapeTypeId > 0 && Templates[i].Shape.Parent != GetTemplateIdByShapeId(SelectedShapeTypeId) + 1))));
        }


        /// <summary>
        /// Paint order sets stacking: white background, predefined shapes, editable shapes with the
        /// selection on top, scale bar, then the template panel over the right edge.
        /// </summary>
        public override void OnPaint(PaintEventOptions e)
        {
            base.OnPaint(e);

            RectangleF rectClip = e.ClipRectangle;

            e.Graphics.Clear(Color.White);
            // Predefined primitives never receive selection decorations because no top primitive
            // is passed.
            DrawPrimitives(e, PredifinedPrimitives, null);
            DrawPrimitives(e, Primitives, CurrentShape);

            // The scale bar is a fixed 100-pixel line with end ticks, placed 7 pixels in from the
            // bottom-right corner of the drawing area, left of the panel.
            if (DrawScale)
            {
                int margin = 7;
                RectangleF rect = new RectangleF(0, 0, Size.Width - (DrawTemplates ? ButtonSize : 0), Size.Height);
                rect.Offset(rectClip.X, rectClip.Y);
                e.Graphics.DrawLine(ColorPens.Black, rect.Right - 100 - margin, rect.Bottom - margin, rect.Right - margin, rect.Bottom - margin);
                e.Graphics.DrawLine(ColorPens.Black, rect.Right - 100 - margin, rect.Bottom - margin - 5, rect.Right - 100 - margin, rect.Bottom - margin);
                e.Graphics.DrawLine(ColorPens.Black, rect.Right - margin, rect.Bottom - margin - 5, rect.Right - margin, rect.Bottom - margin);

                FontInfo font = new FontInfo(this.Font.FontFamily, 8);

                // The label is CurrentLayout.Value divided by Factor; for example, Value 100 at
                // Factor 2 prints 50. The replacements drop apostrophes, turn asterisks into
                // spaces and braces into parentheses in the formatted number.
                string text = (CurrentLayout.Value / (TNumber)(double)Factor).obj.ToString(2, 15).Replace("'", "").Replace("*", " ").Replace("{", "(").Replace("}", ")");
                Size size = e.Graphics.MeasureString(text, font).ToSize();

                e.Graphics.DrawString(text, font, ColorBrushes.Black, (rect.Right - margin) - 50 - size.Width / 2, rect.Bottom - margin - 1 - size.Height);
            }
            // Buttons are stacked from the top, one ButtonSize slot per visible template, so
            // hidden templates leave no gaps. OnMouseDown and OnMouseMove count visible buttons
            // the same way to map a y position back to a template index.
            if (DrawTemplates)
            {
                RectangleF panelRect = new RectangleF(Size.Width - ButtonSize, 0, ButtonSize, Size.Height);
                panelRect.Offset(rectClip.X, rectClip.Y);
                ColorBrush panelBrush = new ColorBrush(Color.FromArgb(240, 240, 240));
                e.Graphics.FillRectangle(panelBrush, panelRect.X, panelRect.Y, panelRect.Width, panelRect.Height);

                int height = 0;
                for (int i = 0; i < Templates.Count; i++)
                {
                    if (!IsButtonInvisible(i))
                    {
                        RectangleF buttonRect = new RectangleF(Size.Width - ButtonSize, height, ButtonSize, ButtonSize);
                        buttonRect.Offset(rectClip.X, rectClip.Y);

                        // Losing focus clears the hover highlight, but only once the loop reaches
                        // a visible button.
                        if (!Focused)
                        {
                            CurrentTemplateId = -1;
                        }
                        ColorBrush buttonBrush = (i == CurrentTemplateId) ? new ColorBrush(Color.FromArgb(220, 240, 220)) : new ColorBrush(Color.FromArgb(225, 225, 225));
                        e.Graphics.FillRectangle(buttonBrush, buttonRect.X, buttonRect.Y, buttonRect.Width, buttonRect.Height);

                        // The name bubble is drawn to the left of the hovered button and is
                        // suppressed while a mouse button is held.
                        if (i == CurrentTemplateId && !isMouseDown)
                        {
                            SizeF bubbleSize = e.Graphics.MeasureString(Templates[i].Shape.Name, Font);
                            RectangleF bubbleRect = new RectangleF(buttonRect.Left - (int)bubbleSize.Width - 7, buttonRect.Top + (buttonRect.Height - (int)bubbleSize.Height) / 2 - 2, (int)bubbleSize.Width + 7, (int)bubbleSize.Height + 4);
                            e.Graphics.FillRoundedRectangle(SystemColorBrushes.Info, bubbleRect.Left, bubbleRect.Top, bubbleRect.Width, bubbleRect.Height, 8.0f);
                            e.Graphics.DrawRoundedRectangle(ColorPens.Black, bubbleRect.Left, bubbleRect.Top, bubbleRect.Width, bubbleRect.Height, 8.0f);
                            e.Graphics.DrawString(Templates[i].Shape.Name, Font, ColorBrushes.Black, buttonRect.Left - (int)bubbleSize.Width - 2, buttonRect.Top + (buttonRect.Height - (int)bubbleSize.Height) / 2);
                        }

                        RectangleF rect = buttonRect;
                        rect.Inflate(-4, -4);
                        rect.Offset(0, -1);

                        // Keeps the thumbnail's aspect ratio inside the inset square. For a
                        // 30-pixel button the square is 22x22; a ratio of 2 gives an inflate of
                        // (11 - 22) / 2 = -5.5, truncated to -5, which leaves a height of 12.
                        double ratio = (double)Templates[i].Shape.DefaultSize.Width / (double)Templates[i].Shape.DefaultSize.Height;
                        if (ratio > 1)
                        {
                            rect.Inflate(0, (float)(int)((rect.Height / ratio - rect.Height) / 2.0));
                        }
                        else if (ratio < 1)
                        {
                            rect.Inflate((float)(int)((rect.Width * ratio - rect.Width) / 2.0), 0);
                        }

                        Templates[i].Shape.Draw(Templates[i].Shape.Thumbnail, e.Graphics, rect, true);
                        e.Graphics.DrawLine(ColorPens.Black, buttonRect.Left, buttonRect.Bottom - 1, buttonRect.Right, buttonRect.Bottom - 1);

                        // Only visible buttons advance the slot position.
                        height += ButtonSize;
                    }
                }
                e.Graphics.DrawLine(ColorPens.Black, panelRect.Left, panelRect.Top, panelRect.Left, panelRect.Bottom);
            }
        }


        /// <summary>
        /// Zooms by changing UserFactor in steps of 0.25 per 3 units of delta. The delta is divided
        /// as an integer first, so 120 adds 10 and a delta of 1 or 2 adds nothing. The result is
        /// clamped so zooming out never goes below 0.25.
        /// </summary>
        public override bool OnMouseWheel(MouseEventOptions e, int wheelDelta)
        {
            float step = 1.0f / 4;
            UserFactor += wheelDelta / 3 * step;
            if (UserFactor < step)
            {
                UserFactor = step;
            }
            Invalidate();
            return true;
        }


        /// <summary>
        /// Starts a gesture: either selects a template button or picks the shape under the pointer
        /// and works out which handle was grabbed. It also stores startPoint, movingDelta and
        /// sizeType for OnMouseMove.
        /// </summary>
        public override void OnMouseDown(MouseEventOptions e)
        {
            // Presses are ignored while the parent worksheet is in EditRaw status, so no selection
            // or drag begins.
            if (ParentWorksheet != null && ParentWorksheet.Status == WorksheetEditStatus.EditRaw)
            {
                return;
            }

            isChanged = false;

            Primitive oldCurrentShape = CurrentShape;
            RectangleF panelRect = new RectangleF(Size.Width - ButtonSize, 0, ButtonSize, Size.Height);
            // A press on the panel chooses a template and deselects any shape; the shape itself is
            // created on the first mouse move.
            if (panelRect.Contains(e.Location))
            {
                CurrentTemplateId = -1;
                // Row from the y position in 30-pixel slots, matched against the j-th visible
                // button so hidden templates are skipped as they are in painting.
                int y = (int)e.Y / 30;
                for (int i = 0, j = 0; i < Templates.Count; i++)
                {
                    if (!IsButtonInvisible(i))
                    {
                        if (j == y)
                        {
                            CurrentTemplateId = i;
                            break;
                        }
                        j++;
                    }
                }
                CurrentShape = null;
                isButtonClicked = true;
                startPoint = e.Location;
            }
            else
            {
                isButtonClicked = false;
                CurrentShape = null;
                // Every eligible shape under the pointer is tested. Among several, the one with
                // the smallest pixel area wins, so a small shape inside a larger one can still be
                // picked; on equal area the later one in the list wins.
                foreach (Primitive primitive in Primitives)
                {
                    if ((!primitive.Visible) || (primitive.LayoutId != 0 && primitive.LayoutId != CurrentLayout.Key))
                    {
                        continue;
                    }

                    // Only top-level shapes and children of the selected shape type can be picked.
                    if (primitive.ParentId == 0 || primitive.ParentId == SelectedShapeTypeId)
                    {
                        RectangleF rect = CalculateBounds(primitive.Bounds);
                        if (rect.Contains(e.Location))
                        {
                            if (CurrentShape != null)
                            {
                                RectangleF rectOld = CalculateBounds(CurrentShape.Bounds);
                                if (rect.Width * rect.Height > rectOld.Width * rectOld.Height)
                                {
                                    continue;
                                }
                            }

                            // Truncated pixel top-left, used as the reference for the drag dead
                            // zone and later as the resize anchor.
                            startPoint = new Point((int)rect.Location.X, (int)rect.Location.Y);

                            CurrentShape = primitive;
                            RectangleF areaRect = new RectangleF(rect.X, rect.Y, 4, 4);
                            if (areaRect.Contains(e.Location))
                            {
                                sizeType = SizeType.TopLeft;
                            }
                            else
                            {
                                areaRect = new RectangleF(rect.X + (rect.Width - 4) / 2, rect.Y, 4, 4);
                                if (areaRect.Contains(e.Location))
                                {
                                    sizeType = SizeType.Top;
                                }
                                else
                                {
                                    areaRect = new RectangleF(rect.Right - 4, rect.Y, 4, 4);
                                    if (areaRect.Contains(e.Location))
                                    {
                                        sizeType = SizeType.TopRight;
                                    }
                                    else
                                    {
                                        areaRect = new RectangleF(rect.X, rect.Y + (rect.Height - 4) / 2, 4, 4);
                                        if (areaRect.Contains(e.Location))
                                        {
                                            sizeType = SizeType.Left;
                                        }
                                        else
                                        {
                                            areaRect = new RectangleF(rect.Right - 4, rect.Y + (rect.Height - 4) / 2, 4, 4);
                                            if (areaRect.Contains(e.Location))
                                            {
                                                sizeType = SizeType.Right;
                                            }
                                            else
                                            {
                                                areaRect = new RectangleF(rect.X, rect.Bottom - 4, 4, 4);
                                                if (areaRect.Contains(e.Location))
                                                {
                                                    sizeType = SizeType.BottomLeft;
                                                }
                                                else
                                                {
                                                    areaRect = new RectangleF(rect.X + (rect.Width - 4) / 2, rect.Bottom - 4, 4, 4);
                                                    if (areaRect.Contains(e.Location))
                                                    {
                                                        sizeType = SizeType.Bottom;
                                                    }
                                                    else
                                                    {
                                                        areaRect = new RectangleF(rect.Right - 4, rect.Bottom - 4, 4, 4);
                                                        if (areaRect.Contains(e.Location))
                                                        {
                                                            sizeType = SizeType.BottomRight;
                                                        }
                                                        else
                                                        {
                                                            // Offset of the pointer from the shape's position,
                                                            // plus the origin term that OnMouseMove subtracts
                                                            // again. For a body drag, e.X - movingDelta.Width -
                                                            // CoordZero.X then equals Bounds.X * Factor plus the
                                                            // pointer's travel.
                                                            movingDelta = new SizeF((int)e.X - ((int)(rect.X + CoordZero.X - CoordZero.X / Factor)), (int)e.Y - ((int)(rect.Y + CoordZero.Y - CoordZero.Y / Factor)));
                                                            sizeType = SizeType.None;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            isMouseDown = true;
            // A change in selection, or a press on a selected shape while the previous drag's flag
            // is still set, counts as a change. That requests evaluation on release and stops this
            // press from completing a double-click.
            if((CurrentShape != oldCurrentShape) || (((CurrentShape != null) && (isMoveStarted))))
            {
                isChanged = true;
            }
            // Cleared here, after the test above, so the new gesture starts without a move.
            isMoveStarted = false;

            Invalidate();

            base.OnMouseDown(e);
        }


        /// <summary>
        /// While a button is held it creates, moves or resizes CurrentShape, with snapping;
        /// otherwise it only tracks which panel button is hovered so the highlight and name bubble
        /// can be repainted.
        /// </summary>
        public override void OnMouseMove(MouseEventOptions e)
        {
            if (isMouseDown)
            {
                RectangleF bouds;
                if (CurrentShape == null)
                {
                    // Without a selected shape or a valid template there is nothing to drag.
                    if (CurrentTemplateId < 0 || CurrentTemplateId >= Templates.Count)
                    {
                        base.OnMouseMove(e);
                        return;
                    }

                    if (isButtonClicked)
                    {
                        ShapeTemplate template = TemplateById(CurrentTemplateId);
                        // The new primitive takes the template's default size and is centred on
                        // the press point, its parameter values are copied from the template, and
                        // it is appended and selected. The move branch below then places it under
                        // the cursor.
                        Primitive newShape = new Primitive(startPoint.X - template.Shape.DefaultSize.Width / 2, startPoint.Y - template.Shape.DefaultSize.Height / 2, template.Shape.DefaultSize.Width, template.Shape.DefaultSize.Height);
                        newShape.TemplateId = CurrentTemplateId;
                        newShape.LayoutId = CurrentLayout.Key;
                        if (SelectedShapeTypeId > 0)
                        {
                            newShape.ParentId = SelectedShapeTypeId;
                        }
                        foreach (var pair in template.Shape.Params)
                        {
                            newShape.Values.Add((TDouble)pair.Value.ToDouble());
                        }
                        newShape.Figures = template.Shape.Thumbnail.Figures;
                        Primitives.Add(newShape);
                        CurrentShape = Primitives[Primitives.Count - 1];
                        sizeType = SizeType.None;
                        // Chosen so the move branch centres the new shape on the pointer. Its
                        // pixel left edge works out to e.X - DefaultSize.Width * Factor / 2, so
                        // the shape's pixel rectangle straddles the cursor.
                        movingDelta = new Size(
                            (int)(template.Shape.DefaultSize.Width * Factor / 2.0f - (CoordZero.X - CoordZero.X / Factor)),
                            (int)(template.Shape.DefaultSize.Height * Factor / 2.0f - (CoordZero.Y - CoordZero.Y / Factor))
                        );
                    }
                    else
                    {
                        return;
                    } 
                }
                else
                {
                    if (!isMoveStarted)
                    {
                        // For a body drag this expression reduces to the pointer's travel since
                        // the press. While both axes stay under snapAccuracy, the move is ignored,
                        // so a plain click does not nudge the shape.
                        if (System.Math.Abs(startPoint.X - (e.X - movingDelta.Width) + (CoordZero.X - CoordZero.X / Factor)) < snapAccuracy)
                        {
                            if (System.Math.Abs(startPoint.Y - (e.Y - movingDelta.Height) + (CoordZero.Y - CoordZero.Y / Factor)) < snapAccuracy)
                            {
                                return;
                            }
                        }
                    }
                    // From here on the drag counts as a move until the next press.
                    isMoveStarted = true;
                }

                snapVertical = null;
                snapHorizontal = null;
                bouds = CalculateBounds(CurrentShape.Bounds);

                // Resize: the edge opposite the grabbed handle stays fixed at startPoint, and the
                // pointer sets the other edge.
                if (sizeType != SizeType.None)
                {
                    // Grabbing a left or top handle moves the anchor to the right or bottom edge.
                    // The switch below then renames the handle to its right or bottom counterpart,
                    // so on later moves these branches no longer match and the anchor is not
                    // shifted twice.
                    if (sizeType == SizeType.TopLeft || sizeType == SizeType.Left || sizeType == SizeType.BottomLeft)
                    {
                        startPoint.X += bouds.Width;
                        bouds.Offset(bouds.Width, 0);
                    }
                    if (sizeType == SizeType.TopLeft || sizeType == SizeType.Top || sizeType == SizeType.TopRight)
                    {
                        startPoint.Y += bouds.Height;
                        bouds.Offset(0, bouds.Height);
                    }
                    // After this rewrite only Right, Bottom or BottomRight remain: Right changes
                    // width only, Bottom changes height only, and BottomRight changes both.
                    switch (sizeType)
                    {
                        case SizeType.TopLeft:
                            sizeType = SizeType.BottomRight;
                            break;
                        case SizeType.Left:
                            sizeType = SizeType.Right;
                            break;
                        case SizeType.BottomLeft:
                            sizeType = SizeType.BottomRight;
                            break;
                        case SizeType.Top:
                            sizeType = SizeType.Bottom;
                            break;
                        case SizeType.TopRight:
                            sizeType = SizeType.BottomRight;
                            break;
                    }

                    float x = startPoint.X;
                    float y = startPoint.Y;
                    float width = bouds.Width;
                    float height = bouds.Height;

                    // Width is measured from the anchor to the pointer. When the pointer crosses
                    // to the other side, the rectangle flips: an anchor at 100 with the pointer at
                    // 130 gives width 30, and with the pointer at 80 it gives x 79 and width 21.
                    if (sizeType != SizeType.Bottom)
                    {
                        if (e.X > x)
                        {
                            width = e.X - x;
                        }
                        else
                        {
                            width = x - e.X + 1;
                            x = e.X - 1;
                        }
                    }
                    
                    if (sizeType != SizeType.Right)
                    {
                        if (e.Y > y)
                        {
                            height = e.Y - y;
                        }
                        else
                        {
                            height = y - e.Y + 1;
                            y = e.Y - 1;
                        }
                    }

                    isChanged = true;
                    // Provisional Bounds in model units. SnappingRoutine reads CurrentShape.Bounds
                    // for the size it keeps when nothing snaps, so this assignment has to come
                    // first.
                    CurrentShape.Bounds = new RectangleF(x / Factor, y / Factor, width / Factor, height / Factor);

                    // Only the axes being resized are snapped. End snaps the moving far edge when
                    // the pointer is past the anchor; Start snaps the near edge when it has
                    // flipped.
                    SnapType snapX;
                    SnapType snapY;
                    switch (sizeType)
                    {
                        case SizeType.TopLeft:
                        case SizeType.TopRight:
                        case SizeType.Left:
                        case SizeType.Right:
                        case SizeType.BottomLeft:
                        case SizeType.BottomRight:
                            snapX = (startPoint.X < e.X) ? SnapType.End : SnapType.Start;
                            break;
                        default:
                            snapX = SnapType.None;
                            break;
                    }
                    switch (sizeType)
                    {
                        case SizeType.TopLeft:
                        case SizeType.Top:
                        case SizeType.TopRight:
                        case SizeType.BottomLeft:
                        case SizeType.Bottom:
                        case SizeType.BottomRight:
                            snapY = (startPoint.Y < e.Y) ? SnapType.End : SnapType.Start;
                            break;
                        default:
                            snapY = SnapType.None;
                            break;
                    }
                    // Passes the pixel x and y with the origin removed, which is the unit
                    // SnappingRoutine compares in.
                    CurrentShape.Bounds = SnappingRoutine(x - CoordZero.X / Factor, y - CoordZero.Y / Factor, snapX, snapY);
                }
                else
                {
                    isChanged = true;
                    RectangleF old = CurrentShape.Bounds;
                    // A move allows every snap kind on both axes; only the position is adjusted
                    // and the size is kept.
                    CurrentShape.Bounds = SnappingRoutine(e.X - movingDelta.Width - CoordZero.X, e.Y - movingDelta.Height - CoordZero.Y, SnapType.Start | SnapType.Center | SnapType.End, SnapType.Start | SnapType.Center | SnapType.End);
                    // Descendants are shifted by the same distance so they travel with the moved
                    // shape.
                    MoveShape(CurrentShape, old.Left - CurrentShape.Bounds.Left, old.Top - CurrentShape.Bounds.Top);
                }
                Invalidate();
            }
            else
            {
                // Hover tracking recomputes the button under the pointer and repaints only when it
                // changes.
                int oldCurrentTemplateId = CurrentTemplateId;
                CurrentTemplateId = -1;
                RectangleF panelRect = new RectangleF(Size.Width - ButtonSize, 0, ButtonSize, Size.Height);
                if (panelRect.Contains(e.Location))
                {
                    int y = (int)e.Y / ButtonSize;
                    for (int i = 0, j = 0; i < Templates.Count; i++)
                    {
                        if (!IsButtonInvisible(i))
                        {
                            if (j == y)
                            {
                                CurrentTemplateId = i;
                                break;
                            }
                            j++;
                        }
                    }
                }
                if (oldCurrentTemplateId != CurrentTemplateId)
                {
                    Invalidate();
                }
            }

            base.OnMouseMove(e);
        }


        /// <summary>
        /// Recursively shifts every descendant of shape by the negated offsets; callers pass old
        /// minus new position, so each child moves by the parent's displacement. Primitives that
        /// are not descendants are untouched.
        /// </summary>
        private void MoveShape(Primitive shape, float offsetX, float offsetY)
        {
            for (int i = Primitives.Count - 1; i >= 0; i--)
            {
                if (Primitives[i].ParentId == shape.UniqueId)
                {
                    Primitives[i].Bounds = new RectangleF(Primitives[i].Bounds.Left - offsetX, Primitives[i].Bounds.Top - offsetY, Primitives[i].Bounds.Width, Primitives[i].Bounds.Height);
                    MoveShape(Primitives[i], offsetX, offsetY);
                }
            }
        }


        /// <summary>
        /// Adjusts a proposed position (and, for single-edge modes, the size) so that edges or
        /// anchor points line up with the first nearby primitive. xInit and yInit are in pixels
        /// relative to the origin, meaning Bounds times Factor. The result is converted back to
        /// model Bounds, and the chosen guides are stored in snapVertical and snapHorizontal.
        /// </summary>
        private RectangleF SnappingRoutine(float xInit, float yInit, SnapType xMode, SnapType yMode)
        {
            float? xSnap = null;
            float? ySnap = null;
            float? widthSnap = null;
            float? heightSnap = null;

            // Holding Shift turns snapping off, so the proposed position and current size are
            // returned unchanged.
            if (!GlobalProfile.IsShiftKeyPressed)
            {
                foreach (List<Primitive> primitives in new List<Primitive>[] { Primitives })
                {
                    foreach (Primitive primitive in primitives)
                    {
                        if ((primitive != CurrentShape) && ((primitive.Visible) && ((primitive.LayoutId == 0 || primitive.LayoutId == CurrentLayout.Key))))
                        {
                            RectangleF rectPrimitive = CalculateBounds(primitive.Bounds);
                            RectangleF rectShape = CalculateBounds(CurrentShape.Bounds);
                            rectPrimitive.Offset(-CoordZero.X / Factor, -CoordZero.Y / Factor);

                            ShapeTemplate templatePrimitive = TemplateById(primitive.TemplateId);
                            ShapeTemplate templateShape = TemplateById(CurrentShape.TemplateId);

                            // Snapping Y-axis
                            if (ySnap == null)
                            {
                                // Tests are tried in order: anchor to anchor (Center), top to top,
                                // bottom to bottom, top to bottom, bottom to top. Once ySnap is
                                // set, later primitives are not tested on this axis. In End-only
                                // mode only heightSnap is set, so later primitives are still
                                // tested and the last match decides.
                                if ((yMode & SnapType.Center) == SnapType.Center && System.Math.Abs(yInit + rectShape.Height * templateShape.Shape.CoordOrigin.Y / templateShape.Shape.DefaultSize.Height - (rectPrimitive.Top + rectPrimitive.Height * templatePrimitive.Shape.CoordOrigin.Y / templatePrimitive.Shape.DefaultSize.Height)) <= snapAccuracy)
                                {
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.Center);
                                    ySnap = rectPrimitive.Top + rectPrimitive.Height * templatePrimitive.Shape.CoordOrigin.Y / templatePrimitive.Shape.DefaultSize.Height - rectShape.Height * templateShape.Shape.CoordOrigin.Y / templateShape.Shape.DefaultSize.Height;
                                }
                                else if ((yMode & SnapType.Start) == SnapType.Start && System.Math.Abs(yInit - rectPrimitive.Top) <= snapAccuracy)
                                {
                                    // With Start alone the top edge is being dragged, so snapping
                                    // it also changes the height. For example, at Factor 2 with
                                    // yInit 52 snapping to 50, a height of 20 becomes 21 and the
                                    // bottom edge stays put.
                                    if (yMode == SnapType.Start)
                                    {
                                        heightSnap = CurrentShape.Bounds.Height + (yInit - rectPrimitive.Top) / Factor;
                                    }
                                    ySnap = rectPrimitive.Top;
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((yMode & SnapType.End) == SnapType.End && System.Math.Abs(yInit + rectShape.Height - rectPrimitive.Bottom) <= snapAccuracy)
                                {
                                    // With End alone the bottom edge is being dragged, so only the
                                    // height changes. In move mode the whole shape is shifted so
                                    // its bottom meets the other edge instead.
                                    if (yMode == SnapType.End)
                                    {
                                        heightSnap = CurrentShape.Bounds.Height + (rectPrimitive.Bottom - (yInit + rectShape.Height)) / Factor;
                                    }
                                    else
                                    {
                                        ySnap = rectPrimitive.Bottom - rectShape.Height;
                                    }
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                                else if ((yMode & SnapType.Start) == SnapType.Start && System.Math.Abs(yInit - rectPrimitive.Bottom) <= snapAccuracy)
                                {
                                    if (yMode == SnapType.Start)
                                    {
                                        heightSnap = CurrentShape.Bounds.Height + (yInit - rectPrimitive.Bottom) / Factor;
                                    }
                                    ySnap = rectPrimitive.Bottom;
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((yMode & SnapType.End) == SnapType.End && System.Math.Abs(yInit + rectShape.Height - rectPrimitive.Top) <= snapAccuracy)
                                {
                                    if (yMode == SnapType.End)
                                    {
                                        heightSnap = CurrentShape.Bounds.Height + (rectPrimitive.Top - (yInit + rectShape.Height)) / Factor;
                                    }
                                    else
                                    {
                                        ySnap = rectPrimitive.Top - rectShape.Height;
                                    }
                                    snapHorizontal = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                            }

                            // Snapping X-axis
                            if (xSnap == null)
                            {
                                if ((xMode & SnapType.Center) == SnapType.Center && System.Math.Abs(xInit + rectShape.Width * templateShape.Shape.CoordOrigin.X / templateShape.Shape.DefaultSize.Width - (rectPrimitive.Left + rectPrimitive.Width * templatePrimitive.Shape.CoordOrigin.X / templatePrimitive.Shape.DefaultSize.Width)) <= snapAccuracy)
                                {
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.Center);
                                    xSnap = rectPrimitive.Left + rectPrimitive.Width * templatePrimitive.Shape.CoordOrigin.X / templatePrimitive.Shape.DefaultSize.Width - rectShape.Width * templateShape.Shape.CoordOrigin.X / templateShape.Shape.DefaultSize.Width;
                                }
                                else if ((xMode & SnapType.Start) == SnapType.Start && System.Math.Abs(xInit - rectPrimitive.Left) <= snapAccuracy)
                                {
                                    if (xMode == SnapType.Start)
                                    {
                                        widthSnap = CurrentShape.Bounds.Width + (xInit - rectPrimitive.Left) / Factor;
                                    }
                                    xSnap = rectPrimitive.Left;
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((xMode & SnapType.End) == SnapType.End && System.Math.Abs(xInit + rectShape.Width - rectPrimitive.Right) <= snapAccuracy)
                                {
                                    if (xMode == SnapType.End)
                                    {
                                        widthSnap = CurrentShape.Bounds.Width + (rectPrimitive.Right - (xInit + rectShape.Width)) / Factor;
                                    }
                                    else
                                    {
                                        xSnap = rectPrimitive.Right - rectShape.Width;
                                    }
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                                else if ((xMode & SnapType.Start) == SnapType.Start && System.Math.Abs(xInit - rectPrimitive.Right) <= snapAccuracy)
                                {
                                    if (xMode == SnapType.Start)
                                    {
                                        widthSnap = CurrentShape.Bounds.Width + (xInit - rectPrimitive.Right) / Factor;
                                    }
                                    xSnap = rectPrimitive.Right;
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.Start);
                                }
                                else if ((xMode & SnapType.End) == SnapType.End && System.Math.Abs(xInit + rectShape.Width - rectPrimitive.Left) <= snapAccuracy)
                                {
                                    if (xMode == SnapType.End)
                                    {
                                        widthSnap = CurrentShape.Bounds.Width + (rectPrimitive.Left - (xInit + rectShape.Width)) / Factor;
                                    }
                                    else
                                    {
                                        xSnap = rectPrimitive.Left - rectShape.Width;
                                    }
                                    snapVertical = new SnapInfo(CurrentShape, primitive, SnapType.End);
                                }
                            }
                        }
                    }
                }
            }

            // Axes that did not snap keep the proposed position and the current size.
            if (xSnap == null)
            {
                xSnap = xInit;
            }
            if (ySnap == null)
            {
                ySnap = yInit;
            }
            if (widthSnap == null)
            {
                widthSnap = CurrentShape.Bounds.Width;
            }
            if (heightSnap == null)
            {
                heightSnap = CurrentShape.Bounds.Height;
            }
            // Position is divided by Factor back to model units; widthSnap and heightSnap are
            // already in model units.
            return new RectangleF(xSnap.Value / Factor, ySnap.Value / Factor, widthSnap.Value, heightSnap.Value);
        }


        /// <summary>
        /// Ends a gesture: clears drag state and guides, reports any change, and detects a
        /// double-click on an unchanged selection to open the properties dialog.
        /// </summary>
        public override void OnMouseUp(MouseEventOptions e)
        {
            isMouseDown = false;

            if (isButtonClicked && CurrentShape != null)
            {
                isButtonClicked = false;
                CurrentTemplateId = -1;
            }
            snapVertical = null;
            snapHorizontal = null;

            // A single evaluation request covers a whole drag or a selection change.
            if (isChanged)
            {
                RequestEvaluation(false);
            }
            
            Invalidate();

            // Example: the first click selects a shape, which counts as a change, and starts the
            // timer. A second click on the same shape within the double-click time changes
            // nothing, finds the timer still enabled, and opens the dialog.
            if (!isChanged && CurrentShape != null)
            {
                if (dblclick.Enabled)
                {
                    ShowPropertiesDialog(CurrentShape);
                }
            }
            // Re-arms the window for the next click; the Tick handler closes it after the system
            // double-click time.
            dblclick.Enabled = true;
            isChanged = false;

            base.OnMouseUp(e);
        }


        /// <summary>
        /// Opens a modal dialog listing position, size and template parameters. Values entered are
        /// written back to the primitive and its descendants, and an evaluation is requested when
        /// the dialog returns OK.
        /// </summary>
        private void ShowPropertiesDialog(Primitive primitive)
        {
            ShapeTemplate template = TemplateById(primitive.TemplateId);

            ShapeProperties dlg = new ShapeProperties(SessionProfile, this, template.Shape.Name);
            dlg.DefaultScale = DefaultScale;

            // Position is shown relative to the parent's anchor when the shape has a parent, and
            // as an absolute value otherwise.
            PointF coords = GetRelativeCoords(primitive);
            float x = coords.X, y = coords.Y;
            Primitive parent = GetShapeById(primitive.ParentId);
            PointF parentCoords = PointF.Empty;
            if (parent != null)
            {
                parentCoords = GetRelativeCoords(parent);
                x -= parentCoords.X;
                y -= parentCoords.Y;
            }
            // Height is listed under the name Length. The dialog's results are read back by these
            // same keys.
            Dictionary<string, TNumber> properties = new Dictionary<string, TNumber>()
			{
				{"X coordinate", (TNumber)x}, 
				{"Y coordinate", (TNumber)y},
				{"Width", (TNumber)(double)primitive.Bounds.Width}, 
				{"Length", (TNumber)(double)primitive.Bounds.Height}, 
			};
            foreach (var property in properties)
            {
                // Model units are scaled by CurrentLayout.Value for display; the OK path divides
                // by it to convert back.
                TNumber value = CurrentLayout.Value * property.Value;
                dlg.AddProperty(property.Key, (TDouble)(float)value.obj.ToDouble(), value.obj.Units, -1, false);
            }

            // Parameter i in key order pairs with primitive.Values[i], the order in which the
            // values were copied when the shape was created, so Values must have an entry for
            // every parameter.
            var list = new List<string>(template.Shape.Params.Keys);
            for (int i = 0; i < list.Count; i++)
            {
                dlg.AddProperty(list[i], primitive.Values[i], template.Shape.Params[list[i]].Units, template.Shape.Params[list[i]].SelectedUnitIndex, true);
            }

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                int unitIndex = -1;

                // The parent's anchor is added back so that GetAbsoluteCoords receives an absolute
                // anchor point.
                float newX = (float)((TNumber)(double)dlg.GetProperty("X coordinate", out unitIndex) / CurrentLayout.Value).obj.ToDouble() + parentCoords.X;
                float newY = (float)((TNumber)(double)dlg.GetProperty("Y coordinate", out unitIndex) / CurrentLayout.Value).obj.ToDouble() + parentCoords.Y;
                float newWidth = (float)((TNumber)(double)dlg.GetProperty("Width", out unitIndex) / CurrentLayout.Value).obj.ToDouble();
                float newLength = (float)((TNumber)(double)dlg.GetProperty("Length", out unitIndex) / CurrentLayout.Value).obj.ToDouble();
                RectangleF r = GetAbsoluteCoords(primitive.TemplateId, newX, newY, newWidth, newLength);

                // Descendants are moved by the same displacement before the new Bounds are
                // assigned, while the old Left and Top are still readable.
                MoveShape(primitive, primitive.Bounds.Left - r.Left, primitive.Bounds.Top - r.Top);
                primitive.Bounds = r;

                // The chosen unit index is stored on the template's parameter, not on the
                // primitive, so it applies to every shape built from that template.
                for (int i = 0; i < list.Count; i++)
                {
                    primitive.Values[i] = (TDouble)dlg.GetProperty(list[i], out unitIndex);
                    template.Shape.Params[list[i]].SelectedUnitIndex = unitIndex;
                }
                RequestEvaluation(false);
                Invalidate();
            }
        }

        #region RegionBase interface implementation

        /// <summary>
        /// Returns a copy built by the copy constructor, with the same zoom, flags, size and copied
        /// primitives.
        /// </summary>
        public override RegionBase Clone()
        {
            return new DrawingCanvas(this);
        }

        #endregion
    }
}
