/*
 * Tests the checkbox region plug-in through a real Worksheet. Each box is created by running the
 * plug-in's "Checkbox" menu action, bound to the variable b and added to the sheet. Its value is
 * then read back by evaluating a temporary "b=" region. Changing the box by space command, mouse
 * click, undo step, XML reload or the viewer control must show up as b switching between 0 and 1.
 * Sheet.Load must register the plug-in before any region is created.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace Tests
{
    public class CheckBoxTests
    {
        /// <summary>
        /// xUnit builds a new class object for each test, so every test starts from its own plug-in
        /// instance and an empty worksheet.
        /// </summary>
        readonly IPluginCustomRegion plugin = new CheckBoxPlugin.Implementer();
        readonly Worksheet sheet = new Worksheet();

        public CheckBoxTests()
        {
            Sheet.Load(plugin);
            // Any EvaluationRequested the sheet raises runs Evaluate at once, so an evaluation the
            // region requests happens without the test calling it.
            sheet.EvaluationRequested += sheet.Evaluate;
        }

        /// <summary>
        /// Goes through the same path as the menu: the action leaves the new region in
        /// args.CurrentRegion. A null name leaves the terms as the action created them.
        /// </summary>
        RegionEvaluable Insert(string name)
        {
            var args = new MenuButtonArgs { SessionProfile = SessionsManager.Current };
            plugin.GetMenuItems(args.SessionProfile).Single(b => b.Text == "Checkbox").Action(args);
            var region = (RegionEvaluable)args.CurrentRegion;
            if (name != null) region.Terms = TermsConverter.ToTerms(name);
            region.Parent = sheet;
            sheet.Regions.Add(region);
            return region;
        }

        /// <summary>
        /// The temporary region is evaluated together with the box and removed again before the
        /// value is read, so later calls see only the checkbox on the sheet.
        /// </summary>
        double B()
        {
            var b = new MathRegion(SessionsManager.Current) { Terms = TermsConverter.ToTerms("b=") };
            sheet.Regions.Add(b);
            sheet.Evaluate();
            sheet.Regions.Remove(b);
            return b.Result.obj.ToDouble();
        }

        [Fact]
        public void InsertedBoxDefinesZeroSpaceAndClickToggle()
        {
            var region = Insert("b");
            Assert.Equal(0, B());
            region.OnCommandSend(" ");
            Assert.Equal(1, B());
            region.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Assert.Equal(0, B());
        }

        [Fact]
        public void UndoAppliesThePreviousStep()
        {
            var region = Insert("b");
            // The step from before the toggle comes first. The handler adds one step per Changed
            // event, so one space press must raise exactly one event for the count to be 2.
            var steps = new[] { region.GetHistoryStep() }.ToList();
            region.Changed += r => steps.Add(r.GetHistoryStep());
            region.OnCommandSend(" ");
            Assert.Equal(2, steps.Count);
            steps[0].Apply(region);
            Assert.Equal(0, B());
        }

        [Fact]
        public void SavedStateIsReadBack()
        {
            var region = Insert("b");
            region.OnCommandSend(" ");
            var text = new StringWriter();
            using (var writer = new XmlTextWriter(text))
            {
                writer.WriteStartElement("checkbox");
                region.ToXml(writer, new FileParsingContext());
                writer.WriteEndElement();
            }
            // After one toggle the box's state is written as an attribute of the enclosing
            // checkbox element.
            Assert.Contains("checked=\"true\"", text.ToString());
            sheet.Regions.Clear();
            var reopened = (RegionEvaluable)plugin.CreateNew(SessionsManager.Current);
            // The variable comes from the old region's terms. FromXml then has to bring back the
            // checked state, which B reads as 1.
            reopened.Terms = region.Terms;
            var reader = new XmlTextReader(new StringReader(text.ToString()));
            reader.MoveToContent();
            reopened.FromXml(reader, new FileParsingContext());
            sheet.Regions.Add(reopened);
            Assert.Equal(1, B());
        }

        [Fact]
        public void MenuTextFollowsTheLanguage()
            => Assert.Equal("Флажок", plugin.GetMenuItems(new SessionProfile { CurrentLanguage = new Language("RUS") }).Single().Text);

        [Fact]
        public void TickingTheViewerControlTogglesTheRegion()
        {
            var region = Insert("b");
            var panel = new Panel { Width = 200 };
            bool showOrdinal = true;
            Assert.True(((IRegionForViewer)region).CreateControlContent(panel, ref showOrdinal));
            var box = panel.Controls.OfType<CheckBox>().Single();
            Assert.False(box.Checked);
            box.Checked = true;
            Assert.Equal(1, B());
        }

        [Fact]
        public void BoxWithoutVariableGetsAnError()
        {
            // No variable is set, so evaluation leaves an error text on the region rather than
            // throwing.
            var region = Insert(null);
            sheet.Evaluate();
            Assert.NotNull(region.ErrorText);
        }
    }
}
