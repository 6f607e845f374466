// Stand-in for the host program's API (not the host itself): file-type plug-ins, pages and export.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SMath.Controls;

namespace SMath.Manager
{
    [Flags]
    public enum FileBehavior { Import = 1, Export = 2, Both = Import | Export }

    public class FileType
    {
        public string Description;
        public string[] Extensions;
        public FileBehavior Behavior;
        public FileType(string description, string[] extensions, FileBehavior behavior) { Description = description; Extensions = extensions; Behavior = behavior; }
    }

    public interface IPluginHandleFileTypes : IPlugin
    {
        FileType[] FileTypesHandled { get; }
    }

    /// <summary>Opens a file into lists of regions; false leaves the file to other plug-ins.</summary>
    public interface IPluginOpenFileTypes : IPluginHandleFileTypes
    {
        bool OpenFileType(Stream stream, List<RegionsList> regionsLists, FileContext context);
    }

    /// <summary>Saves the worksheet's regions into a file; false leaves the file to other plug-ins.</summary>
    public interface IPluginSaveFileTypes : IPluginOpenFileTypes
    {
        bool SaveFileType(Stream stream, RegionsManager manager, FileContext context);
    }

    public enum RegionsListKind { Evaluated, canvas }

    public class RegionsList
    {
        public List<RegionBase> Regions;
        public RegionsListKind Kind;
        public RegionsList(List<RegionBase> regions, RegionsListKind kind) { Regions = regions; Kind = kind; }
    }

    /// <summary>The regions in worksheet order, to enumerate (MoveNext, Current) or to list.</summary>
    public class RegionsEnumerator : IEnumerable<RegionBase>
    {
        readonly List<RegionBase> regions;
        int index = -1;
        public RegionsEnumerator(IEnumerable<RegionBase> regions) { this.regions = regions.ToList(); }
        /// <summary>The stand-in's regions are all visible.</summary>
        public bool FilterInvisible;
        public RegionBase Current => regions[index];
        public bool MoveNext() => ++index < regions.Count;
        public IEnumerator<RegionBase> GetEnumerator() => regions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RegionsManager
    {
        public RegionsEnumerator Content;
        public RegionsManager(IEnumerable<RegionBase> regions) { Content = new RegionsEnumerator(regions); }
    }

    public enum PageOrientation { Portrait, Landscape }
    public enum PageModelViewMode { Normal, WidthPage }
    public enum BackgroundImageSize { Normal, Stretch }

    /// <summary>The worksheet's pages, in pixels.</summary>
    public class PageModel
    {
        public Size Size = new Size(794, 1123);
        public Margins Margins = new Margins(76, 76, 76, 76);
        public PageOrientation Orientation;
        public PageModelViewMode Mode;
        public int ContentHeight => Size.Height - Margins.Top - Margins.Bottom;
    }

    /// <summary>The page backgrounds, by page index.</summary>
    public class PagesOptions
    {
        public readonly SortedDictionary<int, Bitmap> Backgrounds = new SortedDictionary<int, Bitmap>();
        public void SetBackground(Bitmap image, int page, BackgroundImageSize size, bool visible) => Backgrounds[page] = image;
    }

    /// <summary>The worksheet's information (title), by language.</summary>
    public class MetaData : Dictionary<string, SMath.Manager.UI.WorksheetInfo> { }
    public class MetaContext { }

    /// <summary>What a file-type plug-in gets with the file.</summary>
    public class FileContext
    {
        public string FileName;
        public string Extension => Path.GetExtension(FileName).ToLowerInvariant();
        public PageModel PageModel = new PageModel();
        public PagesOptions PagesOptions = new PagesOptions();
        public MetaData MetaData = new MetaData();
        public SessionProfile SessionProfile = SessionsManager.Current;
        public MetaContext GenerateMetaContext() => new MetaContext();
    }

    public class ExportContext
    {
        public SessionProfile SessionProfile;
        public MetaContext MetaContext;
        public RegionsManager Manager;
        public PageModel PageModel;
        public PagesOptions PagesOptions;
        public MetaData MetaData;

        public ExportContext(SessionProfile sessionProfile, MetaContext metaContext, RegionsManager manager, PageModel pageModel, PagesOptions pagesOptions, MetaData metaData)
        {
            SessionProfile = sessionProfile; MetaContext = metaContext; Manager = manager; PageModel = pageModel; PagesOptions = pagesOptions; MetaData = metaData;
        }
    }

    /// <summary>An exporter that asks for each page through ExportPage.</summary>
    public interface IExportWorksheet
    {
        event PrintPageEventHandler ExportPage;
        event PrintEventHandler BeginExport;
        event PrintEventHandler EndExport;
        void Export();
    }

    /// <summary>Hands the worksheet's regions to an exporter, page by page.</summary>
    public class Exporting<T> where T : IExportWorksheet
    {
        public readonly Font Font;
        public readonly T Exporter;

        public Exporting(Font font, T exporter) { Font = font; Exporter = exporter; }

        /// <summary>Draws the regions of each page into the page's Graphics, in page units, while pages remain.</summary>
        public void QuickExport(ExportContext context)
        {
            var page = context.PageModel;
            var regions = context.Manager.Content.ToList();
            int pages = 1 + regions.Select(r => r.Location.Y / page.ContentHeight).DefaultIfEmpty(0).Max(), current = 0;
            Exporter.ExportPage += (sender, e) =>
            {
                foreach (var region in regions.Where(r => r.Location.Y / page.ContentHeight == current))
                {
                    var state = e.Graphics.Save();
                    e.Graphics.TranslateTransform(page.Margins.Left + region.Location.X, page.Margins.Top + region.Location.Y - current * page.ContentHeight);
                    region.OnPaint(new PaintEventArgs(e.Graphics, new Rectangle(Point.Empty, region.Size)));
                    e.Graphics.Restore(state);
                }
                e.HasMorePages = ++current < pages;
            };
            Exporter.Export();
        }
    }

    public static class GlobalProfile
    {
        public static string SettingsDirectory = Path.Combine(Path.GetTempPath(), "worksheet-settings");
        public static int CanvasGridSize = 9;
        public static char DecimalSymbolStandard = '.';
        public static char DecimalSymbolSystem = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        public static int SnapToGrid(int value) => (value + CanvasGridSize - 1) / CanvasGridSize * CanvasGridSize;
        public static int ScreenFactorAccept(int value) => value;
        public static Color GetColorByName(string name) => Color.FromName(name.Trim('"'));
        public static bool IsShiftKeyPressed => (Control.ModifierKeys & Keys.Shift) != 0;
        public static readonly AssemblyInfo Info = new AssemblyInfo("Host stand-in", typeof(GlobalProfile).Assembly.GetName().Version, Guid.Empty);
    }

    public class Specifics
    {
        public Bitmap StreamToBitmap(Stream stream) => new Bitmap(stream);
        public string GenericMonospace => FontFamily.GenericMonospace.Name;
        public SMath.Drawing.IBitmap CreateBitmap(int width, int height) => new SMath.Drawing.BitmapWrapper(new Bitmap(System.Math.Max(1, width), System.Math.Max(1, height)));
        public SMath.Drawing.IGraphics GraphicsFromBitmap(SMath.Drawing.IBitmap bitmap) => new SMath.Drawing.GraphicsAdapter(Graphics.FromImage(bitmap.Unwrap<Bitmap>()));
    }
}

namespace SMath.Manager.UI
{
    public class WorksheetInfo
    {
        public string Language;
        public string Title;
        public WorksheetInfo(string language) { Language = language; }
    }
}

namespace SMath.Drawing
{
    /// <summary>A bitmap of the platform, unwrapped to System.Drawing's.</summary>
    public interface IBitmap
    {
        T Unwrap<T>() where T : class;
        void Rotate(int degrees);
    }

    class BitmapWrapper : IBitmap
    {
        readonly System.Drawing.Bitmap bitmap;
        public BitmapWrapper(System.Drawing.Bitmap bitmap) { this.bitmap = bitmap; }
        public T Unwrap<T>() where T : class => bitmap as T;
        public void Rotate(int degrees) => bitmap.RotateFlip(degrees == 90 ? System.Drawing.RotateFlipType.Rotate90FlipNone : degrees == 180 ? System.Drawing.RotateFlipType.Rotate180FlipNone : System.Drawing.RotateFlipType.Rotate270FlipNone);
    }
}
