// The example that does the host program's part: it loads the plug-ins and runs a worksheet script (shared/HOST.md).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;

namespace Host
{
    /// <summary>
    /// Reads a script of one command per line and drives one static worksheet and the registered
    /// plug-ins through it; the fields below are shared state for every command handler.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The one worksheet that every command reads or changes; Add, OpenWorksheet, OpenFile and
        /// the save and picture commands all go through it.
        /// </summary>
        static readonly Worksheet sheet = new Worksheet();
        /// <summary>
        /// Per region, the history steps kept by Record; the first is stored in Add, and undo never
        /// removes it because it needs at least two steps.
        /// </summary>
        static readonly Dictionary<RegionBase, List<HistoryStepBase>> history = new Dictionary<RegionBase, List<HistoryStepBase>>();
        /// <summary>
        /// The error text last seen for each region, so Evaluate prints an error only when it
        /// differs from the one before.
        /// </summary>
        static readonly Dictionary<RegionBase, string> shown = new Dictionary<RegionBase, string>();
        /// <summary>
        /// Same as shown, for each region's Status.
        /// </summary>
        static readonly Dictionary<RegionBase, string> statuses = new Dictionary<RegionBase, string>();
        /// <summary>
        /// The region that key, click, drag, wheel, menu and undo act on; insert and open set it,
        /// and a plain math line does not; it stays null until then, and those commands throw,
        /// which Main prints as an error.
        /// </summary>
        static RegionBase current;
        /// <summary>
        /// True only while undo applies a step, so Record adds nothing for Changed events raised
        /// during Apply and the restored state is not pushed back as a new step.
        /// </summary>
        static bool applying;

        /// <summary>
        /// Returns 2 for a wrong argument count, otherwise 0 even when lines failed, because each
        /// line's exception is caught and printed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: Host.exe SCRIPT (- for standard input)"); return 2; }
            // Plug-ins are initialized, then registered in this order, and the lookups below take
            // the first match in that order; the last one is built by reflection from a type in
            // ModellerRegion's assembly, with true letting a non-public constructor be used.
            foreach (IPlugin plugin in new IPlugin[] { new DotNumericsPlugin.Plugin(), new CheckBoxPlugin.Implementer(), new ElectricalEngineeringLibrary.EEL(), new PdfFileType.SavePageToPdf(), new MathcadEFIPlugin.Plugin(), new ExcelFileType.ExcelFiles(),
                (IPlugin)Activator.CreateInstance(typeof(SMath.Controls.ModellerRegion).Assembly.GetType("SMath.Controls.DrawingPanelImpl"), true) })
            {
                plugin.Initialize();
                PluginsManager.Plugins.Add(plugin);
            }
            // Evaluation requests raised by the worksheet run the same Evaluate, so their changed
            // errors and statuses are printed too.
            sheet.EvaluationRequested += Evaluate;
            // "-" reads standard input; splitting on '\n' leaves a '\r' on CRLF lines, which the
            // Trim below removes.
            var lines = args[0] == "-" ? Console.In.ReadToEnd().Split('\n') : File.ReadAllLines(args[0]);
            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A failing line prints "error: " and its message, and the script goes on with the
                // next line.
                try { Run(line); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            foreach (var plugin in PluginsManager.Plugins) plugin.Dispose();
            return 0;
        }

        /// <summary>
        /// The first word picks the command and rest is everything after it, trimmed. Cases ending
        /// in return skip the Evaluate at the end: they either evaluate through Add or add no
        /// regions. Cases ending in break change the current region and fall through to Evaluate.
        /// Words are split on single spaces, so a doubled space gives an empty word.
        /// </summary>
        static void Run(string line)
        {
            var words = line.Split(' ');
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "functions":
                    // Prints each term handled by evaluation plug-ins, with an ArgsCount of 0
                    // shown as "n", e.g. "sum(n): ...".
                    foreach (var plugin in PluginsManager.Plugins.OfType<IPluginHandleEvaluation>())
                        foreach (var info in plugin.GetTermsHandled(SessionsManager.Current))
                            Console.WriteLine($"{info.Text}({(info.ArgsCount == 0 ? "n" : info.ArgsCount.ToString())}): {info.Description}");
                    return;
                case "insert":
                    // Searches the custom-region menu items of all plug-ins for the first whose
                    // Text equals the second word; its Action is expected to set
                    // menuArgs.CurrentRegion. An optional third word becomes the terms, which
                    // needs a RegionEvaluable.
                    var button = PluginsManager.Plugins.OfType<IPluginCustomRegion>().SelectMany(p => p.GetMenuItems(SessionsManager.Current))
                        .FirstOrDefault(b => b.Text == words[1]) ?? throw new Exception("no insert menu button " + words[1]);
                    var menuArgs = new MenuButtonArgs { SessionProfile = SessionsManager.Current, MenuButton = button };
                    button.Action(menuArgs);
                    if (words.Length > 2) ((RegionEvaluable)menuArgs.CurrentRegion).Terms = TermsConverter.ToTerms(words[2]);
                    Add(menuArgs.CurrentRegion);
                    current = menuArgs.CurrentRegion;
                    return;
                case "key":
                    // "space" stands for a space key, because the line is trimmed and split on
                    // spaces, so a literal space cannot be written.
                    current.OnCommandSend(rest == "space" ? " " : rest);
                    break;
                case "click":
                case "drag":
                    // "click 5 7" presses and releases at (5,7). "drag 5 7 40 9" presses at (5,7)
                    // and moves and releases at (40,9). Pairs between the first and the last are
                    // not used.
                    var points = words.Skip(1).Select(int.Parse).ToArray();
                    var down = new MouseEventOptions(MouseButtons.Left, 1, new Point(points[0], points[1]));
                    var up = new MouseEventOptions(MouseButtons.Left, 1, new Point(points[points.Length - 2], points[points.Length - 1]));
                    current.OnMouseDown(down);
                    current.OnMouseMove(up);
                    current.OnMouseUp(up);
                    break;
                case "wheel":
                    // The wheel event is placed at the region's centre in its own coordinates,
                    // with the delta taken from rest.
                    current.OnMouseWheel(new MouseEventOptions(MouseButtons.None, 0, new Point(current.Size.Width / 2, current.Size.Height / 2)), int.Parse(rest));
                    break;
                case "menu":
                    // PluginOf throws when no plug-in's RegionType is exactly current's type, as
                    // for a MathRegion.
                    var owner = PluginOf(current);
                    var menu = owner.GetContextMenuItems(new MenuContext { SessionProfile = SessionsManager.Current, CurrentRegions = new[] { current } });
                    string text = rest, dialogPath = null;
                    var item = FindButton(menu, text);
                    // When the whole rest is not a button, its last word is taken as a dialog
                    // path. For example, "menu Export/Csv out.csv" becomes text "Export/Csv" with
                    // DialogPath "out.csv".
                    if (item == null && words.Length > 2)
                    {
                        dialogPath = words.Last();
                        text = rest.Substring(0, rest.Length - dialogPath.Length).Trim();
                        item = FindButton(menu, text);
                    }
                    if (item == null) throw new Exception("no menu button " + text);
                    item.Action(new MenuButtonArgs { SessionProfile = SessionsManager.Current, CurrentRegion = current, MenuButton = item, DialogPath = dialogPath });
                    break;
                case "undo":
                    // The last step is the current state: for steps [A,B,C], C is dropped and B
                    // applied, leaving [A,B].
                    var steps = history[current];
                    if (steps.Count < 2) throw new Exception("nothing to undo");
                    steps.RemoveAt(steps.Count - 1);
                    // finally clears applying even if Apply throws, so Record works again
                    // afterwards.
                    applying = true;
                    try { steps.Last().Apply(current); }
                    finally { applying = false; }
                    break;
                case "save":
                    // The ".sm" test is case-sensitive, while FileTypePlugin lowercases. For other
                    // extensions, File.Create runs before the plug-in lookup, so the file is
                    // created even when no plug-in saves that extension.
                    if (Path.GetExtension(rest) == ".sm") SaveWorksheet(rest);
                    else
                        using (var stream = File.Create(rest))
                            FileTypePlugin<IPluginSaveFileTypes>(rest, FileBehavior.Export, "saves").SaveFileType(stream, new RegionsManager(sheet.Regions), FileContext(rest));
                    return;
                case "open":
                    if (Path.GetExtension(rest) == ".sm") OpenWorksheet(rest);
                    else OpenFile(rest);
                    // Becomes null when the opened file gave no regions.
                    current = sheet.Regions.FirstOrDefault();
                    return;
                case "png":
                    Png(rest);
                    return;
                case "viewer":
                    Viewer(rest);
                    return;
                default:
                    // Any other line is a math expression appended as a new MathRegion. Its result
                    // is printed only for an evaluation without error, since Add's Evaluate
                    // already printed the error.
                    var region = new MathRegion(SessionsManager.Current) { Terms = TermsConverter.ToTerms(line) };
                    Add(region);
                    if (region.IsEvaluation && region.ErrorText == null) Console.WriteLine(region.ResultText);
                    return;
            }
            // Only the break cases reach this, after input events, menu actions and undo.
            Evaluate();
        }

        /// <summary>Adds a region below the others with its first history step.</summary>
        static void Add(RegionBase region)
        {
            region.Parent = sheet;
            // Regions stack at x 10, each 10 below the lowest bottom edge. For example, regions at
            // y 10 (height 20) and y 40 (height 30) put the next one at y 80.
            region.Location = new Point(10, sheet.Regions.Count == 0 ? 10 : sheet.Regions.Max(r => r.Location.Y + r.Size.Height) + 10);
            sheet.Regions.Add(region);
            // A new or reopened region starts with an empty history; the Record call below stores
            // its initial step, which undo keeps.
            history[region] = new List<HistoryStepBase>();
            region.Changed += Record;
            Record(region);
            Evaluate();
        }

        static void Record(RegionBase region)
        {
            // Only regions added through Add have an entry here, so a Changed event from any other
            // region throws.
            var steps = history[region];
            var step = region.GetHistoryStep();
            // A step is appended only when it is not equal to the last one, so repeated Changed
            // events with the same state add nothing.
            if (!applying && (steps.Count == 0 || !steps.Last().Equals(step))) steps.Add(step);
        }

        /// <summary>Evaluates the worksheet into a fresh store and prints each error that changed.</summary>
        static void Evaluate()
        {
            sheet.Evaluate();
            foreach (var region in sheet.Regions)
            {
                shown.TryGetValue(region, out var before);
                // An error is printed when it is non-empty and differs from the one last stored.
                // Because an empty or null error is stored too, an error that clears and comes
                // back is printed again.
                if (region.ErrorText != before && !string.IsNullOrEmpty(region.ErrorText)) Console.WriteLine("error: " + region.ErrorText);
                shown[region] = region.ErrorText;
                statuses.TryGetValue(region, out before);
                if (region.Status != before && region.Status != null) Console.WriteLine("status: " + region.Status);
                statuses[region] = region.Status;
            }
        }

        /// <summary>The button with that text or Name; "Submenu/Button" picks it in that submenu.</summary>
        static MenuButton FindButton(IEnumerable<MenuButton> menu, string text)
        {
            // Splits at the first slash and recurses. "A/B/C" finds A, then looks for "B/C" in A's
            // children; a missing submenu gives null.
            int slash = text.IndexOf('/');
            if (slash < 0) return MenuButton.Find(menu, text);
            var submenu = MenuButton.Find(menu, text.Substring(0, slash));
            return submenu == null ? null : FindButton(submenu.Children, text.Substring(slash + 1));
        }

        static IPluginCustomRegion PluginOf(RegionBase region)
            => PluginsManager.Plugins.OfType<IPluginCustomRegion>().First(p => p.RegionType == region.GetType());

        /// <summary>The host's own XML worksheet: math regions by their text, custom regions by their plug-in's tag and their ToXml.</summary>
        static void SaveWorksheet(string path)
        {
            using (var writer = new XmlTextWriter(path, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                writer.WriteStartElement("worksheet");
                // Only RegionEvaluable regions are written. Each becomes an element named math or
                // its plug-in's tag, with the terms as text, and ToXml writes inside it.
                foreach (var region in sheet.Regions.OfType<RegionEvaluable>())
                {
                    writer.WriteStartElement(region is MathRegion ? "math" : PluginOf(region).TagName);
                    writer.WriteAttributeString("terms", TermsConverter.ToString(region.Terms));
                    region.ToXml(writer, new FileParsingContext());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        static void OpenWorksheet(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            sheet.Regions.Clear();
            // Mirrors SaveWorksheet. The tag picks MathRegion or the first plug-in with that
            // TagName, and First throws for an unknown tag.
            foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                var region = element.Name == "math" ? new MathRegion(SessionsManager.Current)
                    : (RegionEvaluable)PluginsManager.Plugins.OfType<IPluginCustomRegion>().First(p => p.TagName == element.Name).CreateNew(SessionsManager.Current);
                string terms = element.GetAttribute("terms");
                // GetAttribute gives "" for a missing attribute, which becomes an empty term
                // array.
                region.Terms = terms.Length > 0 ? TermsConverter.ToTerms(terms) : new Term[0];
                // Each element gets its own reader over its XML, positioned on the element, so
                // FromXml sees only that region.
                var reader = new XmlTextReader(new StringReader(element.OuterXml));
                reader.MoveToContent();
                region.FromXml(reader, new FileParsingContext());
                // Add then sets the location by stacking, replacing any location FromXml read.
                Add(region);
            }
        }

        static T FileTypePlugin<T>(string path, FileBehavior behavior, string verb) where T : IPluginHandleFileTypes
        {
            // The extension is lowercased with its dot, so ".PDF" becomes ".pdf". It must be
            // listed by a file type whose Behavior shares a flag with the requested one, and the
            // first plug-in in registration order wins. verb only words the message, e.g. "no
            // plug-in saves .xyz".
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return PluginsManager.Plugins.OfType<T>().FirstOrDefault(p => p.FileTypesHandled.Any(t => t.Extensions.Contains(extension) && (t.Behavior & behavior) != 0))
                ?? throw new Exception($"no plug-in {verb} {extension}");
        }

        static FileContext FileContext(string path)
            => new FileContext { FileName = path, PageModel = sheet.PageModel, PagesOptions = sheet.PagesOptions };

        /// <summary>Opens a file through the plug-in that handles its extension: its regions replace the worksheet's.</summary>
        static void OpenFile(string path)
        {
            var plugin = FileTypePlugin<IPluginOpenFileTypes>(path, FileBehavior.Import, "opens");
            var lists = new List<RegionsList>();
            var context = FileContext(path);
            // The plug-in fills fresh PagesOptions, which reach the worksheet only after
            // OpenFileType returns true; on false the worksheet keeps its regions.
            context.PagesOptions = new PagesOptions();
            using (var stream = File.OpenRead(path))
                if (!plugin.OpenFileType(stream, lists, context)) throw new Exception("the file was not opened");
            sheet.Regions.Clear();
            sheet.PagesOptions = context.PagesOptions;
            // Regions of all lists are flattened in list order, and each is placed and recorded by
            // Add.
            foreach (var region in lists.SelectMany(l => l.Regions)) Add(region);
        }

        /// <summary>Draws the page backgrounds, then every region at its place, into a PNG file.</summary>
        static void Png(string path)
        {
            var page = sheet.PageModel.Size;
            var backgrounds = sheet.PagesOptions.Backgrounds;
            // Height is the larger of the lowest region bottom plus 300 (100 with no regions) and
            // the bottom of the highest page with a background (0 with none). For a page height of
            // 1000, a background keyed 1 and one region at y 80 with height 30: max(410, 2000) =
            // 2000.
            int height = Math.Max(sheet.Regions.Select(r => r.Location.Y + r.Size.Height + 300).DefaultIfEmpty(100).Max(), backgrounds.Keys.Select(k => (k + 1) * page.Height).DefaultIfEmpty(0).Max());
            using (var bitmap = new Bitmap(page.Width, height))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                // A background's key is its page index; the image is stretched to the page size at
                // key × page height.
                foreach (var background in backgrounds) g.DrawImage(background.Value, new Rectangle(new Point(0, background.Key * page.Height), page));
                foreach (var region in sheet.Regions)
                {
                    region.PrePainter();
                    // Clip and translation let each region paint from (0,0) in its own box; both
                    // are reset so the next region starts clean.
                    g.SetClip(new Rectangle(region.Location, region.Size));
                    g.TranslateTransform(region.Location.X, region.Location.Y);
                    region.OnPaint(new PaintEventOptions(new SMath.Drawing.GraphicsAdapter(g), new Rectangle(Point.Empty, region.Size)));
                    g.ResetTransform();
                    g.ResetClip();
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>Shows each viewer-capable region's control in a window, saves a picture of it and closes it.</summary>
        static void Viewer(string path)
        {
            using (var form = new Form { Width = 400, Height = 300, Text = "Viewer" })
            {
                var panels = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
                form.Controls.Add(panels);
                foreach (var region in sheet.Regions.OfType<IRegionForViewer>())
                {
                    var panel = new Panel { Width = 360, Height = 30 };
                    bool showOrdinal = true;
                    // Each viewer region gets a 360×30 panel, kept only when CreateControlContent
                    // returns true; the showOrdinal it returns is not used.
                    if (region.CreateControlContent(panel, ref showOrdinal)) panels.Controls.Add(panel);
                }
                form.Show();
                // Pumps messages 20 times with 20 ms pauses, about 400 ms, so the window is laid
                // out and painted before capture.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                using (var bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                {
                    // CopyFromScreen takes whatever is on screen over the client area, so a window
                    // covering the form ends up in the picture.
                    using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, form.ClientSize);
                    bitmap.Save(path, ImageFormat.Png);
                }
                form.Close();
            }
        }
    }
}
