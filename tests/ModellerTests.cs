/*
 * Drives the Modeller region end to end inside a real worksheet. Each test registers the
 * drawing-panel plugin, inserts definitions and then the region from the plugin's menu, and acts
 * on it with simulated mouse events, context-menu actions and commands. Results are read back by
 * evaluating "img=" in a temporary math region, so the assertions check the matrix the region
 * assigns rather than its internal state. Other tests round-trip the region through XML or export
 * DXF to temporary files. Every helper acts on the shared region field, so Insert must run before
 * Menu, Drag, Img, Save or Properties.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

namespace Tests
{
    public class ModellerTests
    {
        /// <summary>
        /// Worksheet definition used as the template source; tests choose it from the context menu
        /// under the name box.
        /// </summary>
        const string Box = "box:sys(mat(\"Box\";mat(0;0;40;0;40;40;0;40;0;0;5;2);2;1);1;1)";
        /// <summary>
        /// The panel type is fetched by name from the assembly holding ModellerRegion, and the true
        /// argument lets Activator use a non-public constructor.
        /// </summary>
        readonly IPluginCustomRegion plugin = (IPluginCustomRegion)Activator.CreateInstance(typeof(ModellerRegion).Assembly.GetType("SMath.Controls.DrawingPanelImpl"), true);
        readonly Worksheet sheet = new Worksheet();
        /// <summary>
        /// Set by Insert and replaced in the save/reopen test.
        /// </summary>
        ModellerRegion region;

        public ModellerTests()
        {
            // Load clears the global plugin list and registers only this plugin, which is why the
            // assembly disables parallel tests.
            Sheet.Load(plugin);
            // Wires region-requested re-evaluation straight to Evaluate, so it runs synchronously
            // before each assertion.
            sheet.EvaluationRequested += sheet.Evaluate;
        }

        /// <summary>The worksheet: the definitions, then a Modeller region img inserted from the menu with its template chosen.</summary>
        ModellerRegion Insert(string template, params string[] definitions)
        {
            // Definitions are added ahead of the region, so they are evaluated first and appear in
            // its menus.
            foreach (var d in definitions) sheet.Regions.Add(new MathRegion(SessionsManager.Current) { Terms = TermsConverter.ToTerms(d) });
            var args = new MenuButtonArgs { SessionProfile = SessionsManager.Current };
            // Single throws unless exactly one menu item has the text Modeller.
            plugin.GetMenuItems(args.SessionProfile).Single(b => b.Text == "Modeller").Action(args);
            region = (ModellerRegion)args.CurrentRegion;
            // The region defines the variable img, which Img reads back.
            region.Terms = TermsConverter.ToTerms("img");
            region.Parent = sheet;
            sheet.Regions.Add(region);
            // Evaluating before choosing a template lets the context menu list the definitions
            // just added.
            sheet.Evaluate();
            // A null template leaves the region without one, as the error test needs.
            if (template != null) Menu(template);
            return region;
        }

        void Menu(string path, string file = null)
        {
            var buttons = plugin.GetContextMenuItems(new MenuContext { SessionProfile = SessionsManager.Current, CurrentRegions = new RegionBase[] { region } });
            MenuButton button = null;
            // Walks the slash-separated path one level at a time. For "Dependent layout/L", it
            // finds "Dependent layout" at the top, then "L" among its children, and button ends on
            // the last match.
            foreach (var part in path.Split('/')) buttons = (button = MenuButton.Find(buttons, part)).Children.ToArray();
            // DialogPath hands a file name to actions that would otherwise ask for one.
            button.Action(new MenuButtonArgs { SessionProfile = SessionsManager.Current, CurrentRegion = region, MenuButton = button, DialogPath = file });
        }

        void Drag(int x1, int y1, int x2, int y2)
        {
            // Only one move event is sent, so a drag jumps straight from start to end.
            region.OnMouseDown(new MouseEventOptions(MouseButtons.Left, 1, new Point(x1, y1)));
            region.OnMouseMove(new MouseEventOptions(MouseButtons.Left, 1, new Point(x2, y2)));
            region.OnMouseUp(new MouseEventOptions(MouseButtons.Left, 1, new Point(x2, y2)));
        }

        double[,] Img()
        {
            // The probe region is removed after evaluation, so the worksheet is left as it was.
            var img = new MathRegion(SessionsManager.Current) { Terms = TermsConverter.ToTerms("img=") };
            sheet.Regions.Add(img);
            sheet.Evaluate();
            sheet.Regions.Remove(img);
            // A non-matrix result, such as the 0 after deleting every shape, is wrapped as 1×1 so
            // callers can always index [0, 0].
            return img.Result.obj is TMatrix ? Sheet.Values(img.Result) : new[,] { { img.Result.obj.ToDouble() } };
        }

        string Save()
        {
            var text = new StringWriter();
            using (var writer = new XmlTextWriter(text))
            {
                // The wrapper element makes the output a single document that FromXml can read
                // after MoveToContent.
                writer.WriteStartElement("modeller");
                region.ToXml(writer, new FileParsingContext());
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>Drags the Box button of the palette onto the canvas at (60, 60).</summary>
        void DropBox() => Drag(185, 15, 60, 60);

        [Fact]
        public void PaletteDragAddsASquareThatTheVariableHolds()
        {
            Insert("box", Box);
            Assert.Single(region.GetCanvas().Templates);
            DropBox();
            var img = Img();
            // One dropped shape yields one row of ten columns.
            Assert.Equal((1, 10), (img.GetLength(0), img.GetLength(1)));
            Assert.Equal((1.0, 40.0, 40.0), (img[0, 0], img[0, 3], img[0, 4]));
        }

        [Fact]
        public void SelectMoveResizeMoveByKeyAndDelete()
        {
            Insert("box", Box);
            DropBox();
            double x = Img()[0, 1];
            // Clearing the selection means the click that follows must select the shape again.
            region.GetCanvas().CurrentShape = null;
            region.OnMouseDown(new MouseEventOptions(MouseButtons.Left, 1, new Point(60, 60)));
            region.OnMouseUp(new MouseEventOptions(MouseButtons.Left, 1, new Point(60, 60)));
            Assert.NotNull(region.GetCanvas().CurrentShape);
            Drag(60, 60, 80, 60);
            // A 20-pixel drag changes column 1 by exactly 20 at the default zoom.
            Assert.Equal(x + 20, Img()[0, 1]);
            // The bounds accept 58 to 60, as the drag may not add the full 20 to the starting 40.
            Drag(99, 79, 119, 99);
            Assert.InRange(Img()[0, 3], 58, 60);
            Assert.InRange(Img()[0, 4], 58, 60);
            x = Img()[0, 1];
            // Each LEFT command moves the selection by 10.
            region.OnCommandSend("LEFT");
            Assert.Equal(x - 10, Img()[0, 1]);
            region.OnCommandSend("DELETE");
            Assert.Equal(0, Img()[0, 0]);
        }

        [Fact]
        public void WheelZoomsAndTheFactorIsSaved()
        {
            Insert("box", Box);
            string before = Save();
            // A delta of 120 is one wheel notch. Only the change in saved XML is checked, not the
            // factor itself.
            region.OnMouseWheel(new MouseEventOptions(MouseButtons.None, 0, new Point(50, 50)), 120);
            Assert.NotEqual(before, Save());
        }

        [Fact]
        public void DependentLayoutScalesTheCoordinates()
        {
            Insert("box", Box, "L:mat(0;50;1;2)");
            DropBox();
            Menu("Dependent layout/L");
            // Choosing L turns the dropped 40 into 20 in both columns 3 and 4.
            Assert.Equal((20.0, 20.0), (Img()[0, 3], Img()[0, 4]));
        }

        [Fact]
        public void PredefinedLayoutIsDrawnAndExported()
        {
            Insert("box", Box, "P:mat(1;0;0;40;40;1;5)");
            // The menu text is matched exactly, spelling included.
            Menu("Predifined layout/P");
            Assert.Single(region.GetCanvas().PredifinedPrimitives);
            string file = Path.GetTempFileName();
            Menu("modeller_exporttodxf", file);
            Assert.Contains("POLYLINE", File.ReadAllText(file));
        }

        [Fact]
        public void TextTemplateIsDrawnAndExportedAsText()
        {
            Insert("set", "set:sys(mat(\"Box\";mat(0;0;40;0;40;40;0;40;0;0;5;2);2;1);mat(\"T\";mat(\"hello\";\"red\";12;0;1;4);2;1);2;1)");
            Assert.Equal(2, region.GetCanvas().Templates.Count);
            // The second palette button sits at y 45, below the Box button at y 15.
            Drag(185, 45, 60, 60);
            using (var bitmap = new Bitmap(region.Size.Width, region.Size.Height))
            using (var g = Graphics.FromImage(bitmap))
            {
                region.OnPaint(new PaintEventOptions(new SMath.Drawing.GraphicsAdapter(g), new Rectangle(Point.Empty, region.Size)));
                // Scans the top-left 150×150 pixels for a strongly red one, the colour given to
                // the text template.
                Assert.Contains(Enumerable.Range(0, 150).SelectMany(x => Enumerable.Range(0, 150).Select(y => bitmap.GetPixel(x, y))), p => p.R > 200 && p.G < 80 && p.B < 80);
            }
            string file = Path.GetTempFileName();
            Menu("modeller_exporttodxf", file);
            Assert.Contains("hello", File.ReadAllText(file));
        }

        [Fact]
        public void ExportWritesAClosedPolylinePerShapeOrFailsInTheStatus()
        {
            Insert("box", Box);
            DropBox();
            string file = Path.GetTempFileName();
            Menu("modeller_exporttodxf", file);
            Assert.Equal("DXF file created.", region.Status);
            var lines = File.ReadAllLines(file).Select(l => l.Trim()).ToArray();
            int polyline = Array.IndexOf(lines, "POLYLINE");
            // The entity name appears two trimmed lines after POLYLINE and ends with column 7 of
            // the shape's row.
            Assert.Equal("polyline#" + Img()[0, 7], lines[polyline + 2]);
            // Under the DXF standard, group code 70 with value 1 marks the polyline as closed.
            Assert.Equal("1", lines[Array.IndexOf(lines, "70", polyline) + 1]);
            // Exactly five VERTEX markers are expected in the file.
            Assert.Equal(4, lines.Count(l => l == "VERTEX") - 1);
            // The path points into a missing folder; the failure surfaces in Status instead of an
            // exception.
            Menu("modeller_exporttodxf", "/no such folder/m.dxf");
            Assert.StartsWith("Export failed: ", region.Status);
        }

        [Fact]
        public void SavedRegionReopensWithItsShapesAndOptions()
        {
            Insert("box", Box);
            DropBox();
            // Both options start on; these toggles turn them off so the reopened region can show
            // they persisted.
            Menu("Templates/Show templates");
            Menu("Dependent layout/Show scale");
            var img = Img();
            string saved = Save();
            Assert.Contains("drawTemplates=\"false\"", saved);
            sheet.Regions.Remove(region);
            // CreateNew bypasses the menu, so shapes and options can come only from the XML.
            region = (ModellerRegion)plugin.CreateNew(SessionsManager.Current);
            region.Terms = TermsConverter.ToTerms("img");
            region.Parent = sheet;
            var reader = new XmlTextReader(new StringReader(saved));
            reader.MoveToContent();
            region.FromXml(reader, new FileParsingContext());
            sheet.Regions.Add(region);
            Assert.Equal(img, Img());
            Assert.False(region.DrawTemplates);
            Assert.False(region.DrawScale);
        }

        /// <summary>Double-clicks the shape at (60, 60), types text into the dialog's text box of that index as a person would, and confirms.</summary>
        void Properties(int box, string text)
        {
            // The dialog opens modally and blocks the mouse-up call, so the typing runs from
            // Application.Idle, which still fires during the modal loop.
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                var form = Application.OpenForms.OfType<ShapeProperties>().FirstOrDefault();
                // Idle can fire before the form is shown, so nothing is done until it is visible.
                if (form == null || !form.Visible) return;
                // Unsubscribing first makes the handler act only once.
                Application.Idle -= idle;
                // box indexes the text boxes in the form's control order.
                form.Controls.OfType<TextBox>().ElementAt(box).Text = text;
                ((Button)form.AcceptButton).PerformClick();
            };
            Application.Idle += idle;
            region.OnMouseDown(new MouseEventOptions(MouseButtons.Left, 1, new Point(60, 60)));
            region.OnMouseUp(new MouseEventOptions(MouseButtons.Left, 1, new Point(60, 60)));
        }

        [Fact]
        public void DoubleClickOpensThePropertiesDialogWhoseWidthIsApplied()
        {
            Insert("box", Box);
            DropBox();
            Properties(2, "60");
            Assert.Equal(60, Img()[0, 3]);
        }

        [Fact]
        public void UnitlessParameterIsReadAsTypedWhereTheDecimalSymbolIsAComma()
        {
            Insert("box", "box:sys(mat(\"Box\";mat(0;0;40;0;40;40;0;40;0;0;5;2);1;40;mat(0;0;2;1);mat(\"k\";1;1;2);6;1);1;1)");
            DropBox();
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as its decimal separator, yet "2.5" must still be read
            // as 2.5; finally restores the culture even if the dialog throws.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { Properties(4, "2.5"); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            var k = new MathRegion(SessionsManager.Current) { Terms = TermsConverter.ToTerms("el(img;9)=") };
            sheet.Regions.Add(k);
            sheet.Evaluate();
            Assert.Equal("[2.5]", k.Result.ToString());
        }

        [Fact]
        public void MistakesAreReported()
        {
            // No template is chosen yet. n is a scalar and Q refers to the undefined zz.
            Insert(null, Box, "n:5", "Q:mat(0;zz;1;2)");
            var menu = plugin.GetContextMenuItems(new MenuContext { SessionProfile = SessionsManager.Current, CurrentRegions = new RegionBase[] { region } });
            // The scalar n is not offered as a template.
            Assert.Null(MenuButton.Find(MenuButton.Find(menu, "Templates").Children, "n"));
            Menu("box");
            Menu("Dependent layout/Q");
            // Selecting Q as a layout sets the region's error instead of throwing.
            Assert.Equal(Errors.InvalidParameters, region.ErrorText);
        }
    }
}
