// Stand-in for the host program's API (not the host itself): worksheet regions, history, menus and the worksheet.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SMath.Manager;
using SMath.Math;

namespace SMath.Controls
{
    public enum ElementPosition { Left, Top, Right, Bottom }

    public delegate void RegionChangedEventHandler(RegionBase sender);

    public class FileParsingContext { }

    /// <summary>A region of the worksheet: its place, its painting, mouse and keyboard, history and XML.</summary>
    public abstract class RegionBase : IComparable<RegionBase>
    {
        public SessionProfile SessionProfile;
        public Point Location;
        public Size Size = new Size(100, 20);
        public bool Focused;
        public string ErrorText;
        /// <summary>The region's status line; the host shows it.</summary>
        public string Status;
        public void ChangeStatus(string status) { Status = status; Parent?.RequestEvaluation(); }
        Worksheet parent;
        internal RegionBase Holder;

        protected RegionBase(SessionProfile sessionProfile) { SessionProfile = sessionProfile; }
        protected RegionBase(RegionBase region) : this(region.SessionProfile) { Location = region.Location; Size = region.Size; }

        /// <summary>The worksheet the region (or the region that holds it) stands in.</summary>
        public Worksheet Parent { get => parent ?? Holder?.Parent; set => parent = value; }

        // The region's look.
        public bool Border;
        public double FontHeight = 10;
        public Color TextColor = Color.Black;
        public Color BackColor = Color.White;
        public virtual SMath.Drawing.FontInfo Font => new SMath.Drawing.FontInfo(FontFamily.GenericSansSerif.Name, (float)FontHeight);
        /// <summary>True while the host evaluates the worksheet.</summary>
        public virtual bool InEvaluation { get; set; }
        protected virtual Rectangle ResizeBounds => new Rectangle(Point.Empty, Size);

        /// <summary>Lays the region out (its Size) by painting it once off screen.</summary>
        public virtual void PrePainter() => DrawToBitmap(Color.White, false);

        /// <summary>The region drawn on a background of its own.</summary>
        public SMath.Drawing.IBitmap DrawToBitmap(Color background, bool selected)
        {
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe)) OnPaint(new PaintEventArgs(g, new Rectangle(Point.Empty, Size)));
            var bitmap = new Bitmap(System.Math.Max(1, Size.Width), System.Math.Max(1, Size.Height));
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(background);
                OnPaint(new PaintEventArgs(g, new Rectangle(Point.Empty, Size)));
            }
            return new SMath.Drawing.BitmapWrapper(bitmap);
        }

        /// <summary>Regions sort by their place: top to bottom, then left to right.</summary>
        public int CompareTo(RegionBase other) => Location.Y != other.Location.Y ? Location.Y.CompareTo(other.Location.Y) : Location.X.CompareTo(other.Location.X);
        public virtual Rectangle InnerBounds => new Rectangle(Point.Empty, Size);

        public event RegionChangedEventHandler Changed;

        public abstract RegionBase Clone();
        public virtual void OnPaint(PaintEventArgs e) { }
        public virtual void OnMouseDown(MouseEventArgs e) { }
        public virtual void OnMouseUp(MouseEventArgs e) { }
        public virtual void OnMouseMove(MouseEventArgs e) { }
        public virtual void OnCommandSend(string value) { }
        public virtual void Invalidate() { }

        // The host calls these forms; by default they hand on to the WinForms-args forms above.
        public virtual void OnPaint(PaintEventOptions e) => OnPaint(new PaintEventArgs(e.Graphics.Unwrap(), e.ClipRectangle));
        public virtual void OnMouseDown(MouseEventOptions e) => OnMouseDown(e.ToArgs());
        public virtual void OnMouseUp(MouseEventOptions e) => OnMouseUp(e.ToArgs());
        public virtual void OnMouseMove(MouseEventOptions e) => OnMouseMove(e.ToArgs());
        public virtual bool OnMouseWheel(MouseEventOptions e, int wheelDelta) => false;
        public virtual CursorType GetCursorType(MouseEventOptions e) => CursorType.Default;

        /// <summary>Called before OnEvaluation each time the worksheet is evaluated.</summary>
        public virtual void InitLayout(Store store) { }
        public void ShowError(Exception error, Term term) => ErrorText = error.Message;

        /// <summary>Asks the host to evaluate the worksheet again.</summary>
        public virtual void RequestEvaluation(bool createHistoryStep) => Parent?.RequestEvaluation();
        /// <summary>Tells whoever listens (the holding region, the host's history) that the region changed.</summary>
        public virtual void CreateHistoryStep(string name) => Changed?.Invoke(this);
        public virtual HistoryStepBase GetHistoryStep() => new HistoryStepBase(this);

        public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext) { }
        public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext) { }
    }

    /// <summary>A region that takes part in the evaluation of the worksheet.</summary>
    public abstract class RegionEvaluable : RegionBase
    {
        /// <summary>The region's expression, or the variable it defines.</summary>
        public Term[] Terms = new Term[0];
        public RegionDescription Description = new RegionDescription();
        public ElementPosition DescriptionLocation = ElementPosition.Top;
        public bool ShowDescription;
        public string DescriptionText => Description.Text;

        protected RegionEvaluable(SessionProfile sessionProfile) : base(sessionProfile) { }
        protected RegionEvaluable(RegionEvaluable region) : base(region)
        {
            Terms = region.Terms;
            DescriptionLocation = region.DescriptionLocation;
        }

        public void CreateDescription() => Description = new RegionDescription();
        public virtual void OnEvaluation(Store store) { }
    }

    /// <summary>A region whose text can be given per language.</summary>
    public abstract class RegionTranslatable : RegionBase
    {
        protected string Text = "";
        string translation = "";
        protected RegionTranslatable(SessionProfile sessionProfile) : base(sessionProfile) { }
        public void SetTranslationValue(string text, string language) => translation = text;
        public void SetCurrentValue() { Text = translation; PrePainter(); }
        public override string ToString() => Text;
    }


    /// <summary>A text region.</summary>
    public class TextRegion : RegionTranslatable, SMath.Math.Boolean.IRegionFormatable
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }

        public TextRegion(SessionProfile sessionProfile) : base(sessionProfile) { }
        public override RegionBase Clone() => (RegionBase)MemberwiseClone();
        public override SMath.Drawing.FontInfo Font => new SMath.Drawing.FontInfo(FontFamily.GenericSansSerif.Name, (float)FontHeight, (Bold ? FontStyle.Bold : 0) | (Italic ? FontStyle.Italic : 0) | (Underline ? FontStyle.Underline : 0));

        public override void OnPaint(PaintEventArgs e)
        {
            using (Font font = Font)
            {
                Size = Size.Ceiling(e.Graphics.MeasureString(Text, font));
                using (var back = new SolidBrush(BackColor)) e.Graphics.FillRectangle(back, new Rectangle(Point.Empty, Size));
                using (var brush = new SolidBrush(TextColor)) e.Graphics.DrawString(Text, font, brush, 0, 0);
            }
        }
    }

    /// <summary>The top or bottom line of an area of regions, which can be collapsed.</summary>
    public class AreaRegion : RegionBase
    {
        public bool Top;
        public bool Collapsed;
        public string Label = "";

        public AreaRegion(SessionProfile sessionProfile) : base(sessionProfile) { }
        public override RegionBase Clone() => (RegionBase)MemberwiseClone();
        public void Collapse(bool collapse) => Collapsed = collapse;

        public override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawLine(Pens.Gray, 0, Size.Height / 2, Size.Width, Size.Height / 2);
            using (Font font = Font) e.Graphics.DrawString((Collapsed ? "+ " : "") + Label, font, Brushes.Black, 0, 0);
        }
    }

    public class RegionDescription
    {
        public string Text = "";
        string translation = "";
        public void SetTranslationValue(string text) => translation = text;
        public void SetCurrentValue() => Text = translation;
    }

    /// <summary>A region drawn by a canvas region it holds; painting, mouse and keys go to the canvas.</summary>
    public abstract class RegionHolder<T> : RegionEvaluable where T : RegionBase
    {
        protected T canv;

        protected RegionHolder(SessionProfile sessionProfile) : base(sessionProfile)
        {
            Hold((T)Activator.CreateInstance(typeof(T), sessionProfile));
        }

        protected RegionHolder(RegionHolder<T> region) : base(region)
        {
            Hold((T)region.canv.Clone());
        }

        void Hold(T canvas)
        {
            canv = canvas;
            canv.Holder = this;
            Size = canv.Size;
        }

        public override void OnPaint(PaintEventArgs e) => canv.OnPaint(e);
        public override void OnMouseDown(MouseEventArgs e) => canv.OnMouseDown(e);
        public override void OnMouseUp(MouseEventArgs e) => canv.OnMouseUp(e);
        public override void OnMouseMove(MouseEventArgs e) => canv.OnMouseMove(e);
        public override void OnCommandSend(string value) => canv.OnCommandSend(value);
        public override void OnPaint(PaintEventOptions e) => canv.OnPaint(e);
        public override void OnMouseDown(MouseEventOptions e) => canv.OnMouseDown(e);
        public override void OnMouseUp(MouseEventOptions e) => canv.OnMouseUp(e);
        public override void OnMouseMove(MouseEventOptions e) => canv.OnMouseMove(e);
        public override bool OnMouseWheel(MouseEventOptions e, int wheelDelta) => canv.OnMouseWheel(e, wheelDelta);
        public override CursorType GetCursorType(MouseEventOptions e) => canv.GetCursorType(e);

        public T GetCanvas() => canv;

        /// <summary>Runs the context-menu button with that Name, as a click on it would.</summary>
        public void ClickMenuButton(string name)
        {
            var plugin = PluginsManager.Plugins.OfType<IPluginCustomRegion>().First(p => p.RegionType == GetType());
            var context = new MenuContext { SessionProfile = SessionProfile, CurrentRegions = new RegionBase[] { this } };
            var button = MenuButton.Find(plugin.GetContextMenuItems(context), name);
            button.Action(new MenuButtonArgs { SessionProfile = SessionProfile, CurrentRegion = this, MenuButton = button, DialogPath = DialogPath });
        }

        /// <summary>The file a save dialog gives, set by the host before a button runs.</summary>
        public string DialogPath;
    }

    public class HistoryStepBase
    {
        public RegionBase Region;
        public HistoryStepBase(RegionBase region) { Region = region; }
        public virtual void Apply(RegionBase region) => region.Invalidate();
        public override bool Equals(object obj) => obj is HistoryStepBase step && step.Region == Region;
        public override int GetHashCode() => Region.GetHashCode();
    }

    /// <summary>A region that shows a WinForms control of its own in the viewer.</summary>
    public interface IRegionForViewer
    {
        void UpdateLayout();
        void UpdateTranslation();
        bool CreateControlContent(Control control, ref bool showOrdinal);
    }

    public enum WorksheetEditStatus { Normal, EditRaw }

    /// <summary>The regions in worksheet order; the host evaluates them in order into a fresh store.</summary>
    public class Worksheet
    {
        public WorksheetEditStatus Status;
        /// <summary>The definitions of the whole worksheet, evaluated into a fresh store.</summary>
        public EvaluationContext GetEvaluationContext() => new WorksheetContext(this);

        class WorksheetContext : EvaluationContext
        {
            readonly Worksheet sheet;
            public WorksheetContext(Worksheet sheet) : base(SessionsManager.Current) { this.sheet = sheet; }
            public override Store CreateStore()
            {
                var store = new Store();
                foreach (var math in sheet.Regions.OfType<MathRegion>().Where(m => !m.IsEvaluation))
                    Computation.Preprocessing(Entry.Create(math.Terms), store);
                return store;
            }
        }

        public readonly List<RegionBase> Regions = new List<RegionBase>();
        public PageModel PageModel = new PageModel();
        public PagesOptions PagesOptions = new PagesOptions();
        /// <summary>Raised when a region asks for evaluation; the host evaluates the worksheet.</summary>
        public event Action EvaluationRequested;

        public void RequestEvaluation() => EvaluationRequested?.Invoke();

        /// <summary>Each region's OnEvaluation in turn, into a fresh store.</summary>
        public void Evaluate()
        {
            var store = new Store();
            foreach (var region in Regions.OfType<RegionEvaluable>())
            {
                region.ErrorText = null;
                region.InEvaluation = true;
                region.InitLayout(store);
                region.OnEvaluation(store);
                region.InEvaluation = false;
            }
        }
    }
}

namespace SMath.Manager
{
    using SMath.Controls;

    /// <summary>A plug-in that adds a kind of region: its insert menu, context menu and XML tag.</summary>
    public interface IPluginCustomRegion : IPlugin
    {
        string TagName { get; }
        Type RegionType { get; }
        RegionBase CreateNew(SessionProfile sessionProfile);
        DragAndDropFileType[] DragAndDropFileTypes { get; }
        string[] SupportedClipboardFormats { get; }
        MenuButton[] GetContextMenuItems(MenuContext context);
        MenuButton[] GetMenuItems(SessionProfile sessionProfile);
    }

    public class DragAndDropFileType { }

    public enum MenuButtonBehavior { Default, Silent, KeepMenuAndNoScrapbook }

    public class MenuButton
    {
        public string Text;
        public string Name;
        public bool Checked;
        public string SaveFileFilter;
        public MenuButtonBehavior Behavior;
        public readonly Action<MenuButtonArgs> Action;
        public readonly List<MenuButton> Children = new List<MenuButton>();

        public MenuButton(string text) { Text = text; }
        public MenuButton(string text, Action<MenuButtonArgs> action) : this(text) { Action = action; }
        public void AppendChild(MenuButton child) => Children.Add(child);

        /// <summary>The button whose text or Name is given, in the buttons or their submenus.</summary>
        public static MenuButton Find(IEnumerable<MenuButton> buttons, string textOrName)
            => buttons.Select(b => b.Text == textOrName || b.Name == textOrName ? b : Find(b.Children, textOrName)).FirstOrDefault(b => b != null);
    }

    public class MenuButtonArgs
    {
        public SessionProfile SessionProfile;
        public RegionBase CurrentRegion;
        public MenuButton MenuButton;
        /// <summary>The file chosen in the save dialog of a button with a SaveFileFilter.</summary>
        public string DialogPath;
    }

    public class MenuContext
    {
        public SessionProfile SessionProfile;
        public RegionBase[] CurrentRegions;
    }
}

namespace SMath.Math.Boolean
{
    /// <summary>A region whose text can be bold, italic or underlined.</summary>
    public interface IRegionFormatable
    {
        bool Bold { get; set; }
        bool Italic { get; set; }
        bool Underline { get; set; }
    }
}
