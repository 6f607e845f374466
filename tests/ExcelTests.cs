/*
 * Tests the Excel file-type plug-in in both directions on .xlsx and .xls, using NPOI workbooks
 * built in temporary files. For opening, Open hooks Application.Idle so that the plug-in's Options
 * form, once visible, is answered by the given action. It then loads the regions the plug-in
 * produced into a Worksheet and evaluates them. For saving, a worksheet of text, math and checkbox
 * regions is written and read back cell by cell. The checkbox plug-in is loaded second, so it is
 * PluginsManager.Plugins[1].
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelFileType;
using NPOI.SS.UserModel;
using SMath.Controls;
using SMath.Manager;
using Xunit;

namespace Tests
{
    public class ExcelTests
    {
        readonly IPluginSaveFileTypes plugin = new ExcelFiles();

        public ExcelTests() => Sheet.Load(plugin, new CheckBoxPlugin.Implementer());

        /// <summary>Sheet "Data": A1 "Length", B1 5, C1 "m", A2 "Twice", B2 =B1*2, B3 =SUM(B1:B2), A4 bold red text.</summary>
        static string Workbook(IWorkbook book, string extension)
        {
            // B2 and B3 are given only as formulas, so their values have to come from SMath's
            // evaluation and not from cached cell results.
            var sheet = book.CreateSheet("Data");
            var row = sheet.CreateRow(0);
            row.CreateCell(0).SetCellValue("Length");
            row.CreateCell(1).SetCellValue(5);
            row.CreateCell(2).SetCellValue("m");
            row = sheet.CreateRow(1);
            row.CreateCell(0).SetCellValue("Twice");
            row.CreateCell(1).SetCellFormula("B1*2");
            sheet.CreateRow(2).CreateCell(1).SetCellFormula("SUM(B1:B2)");
            var font = book.CreateFont();
            font.IsBold = true;
            font.Color = NPOI.HSSF.Util.HSSFColor.Red.Index;
            var style = book.CreateCellStyle();
            style.SetFont(font);
            var red = sheet.CreateRow(3).CreateCell(0);
            red.SetCellValue("Warning");
            red.CellStyle = style;
            return Write(book, extension);
        }

        static string Write(IWorkbook book, string extension)
        {
            // A random file name keeps theory cases and parallel runs from sharing a file. The
            // files are not deleted.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            using (var stream = File.Create(path)) book.Write(stream);
            return path;
        }

        /// <summary>Opens through the plug-in; answer confirms or cancels the options dialog as a person would.</summary>
        (bool opened, List<RegionBase> regions, FileContext context) Open(string path, Action<Options> answer)
        {
            EventHandler idle = null;
            // The handler unsubscribes before answering, so the form is answered only once even if
            // Idle fires again.
            idle = (sender, e) =>
            {
                var form = Application.OpenForms.OfType<Options>().FirstOrDefault();
                if (form == null || !form.Visible) return;
                Application.Idle -= idle;
                answer(form);
            };
            Application.Idle += idle;
            var lists = new List<RegionsList>();
            var context = new FileContext { FileName = path };
            bool opened;
            // The Idle handler must already be attached here, because the options form appears
            // while OpenFileType runs.
            using (var stream = File.OpenRead(path)) opened = plugin.OpenFileType(stream, lists, context);
            var worksheet = new Worksheet();
            worksheet.Regions.AddRange(lists.SelectMany(l => l.Regions));
            worksheet.Evaluate();
            return (opened, worksheet.Regions, context);
        }

        /// <summary>
        /// Only evaluation regions are shown, so definitions such as B1:5 are left out.
        /// </summary>
        static string[] Shown(List<RegionBase> regions) => regions.OfType<MathRegion>().Where(m => m.IsEvaluation).Select(m => m.ResultText).ToArray();

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void ImportsDefinitionsEvaluationsAndTexts(string extension)
        {
            IWorkbook book = extension == ".xls" ? (IWorkbook)new NPOI.HSSF.UserModel.HSSFWorkbook() : new NPOI.XSSF.UserModel.XSSFWorkbook();
            var (opened, regions, context) = Open(Workbook(book, extension), o => o.AcceptButton.PerformClick());
            Assert.True(opened);
            // B2 = 5·2 = 10 and B3 = SUM(5, 10) = 15.
            Assert.Equal(new[] { "B2 = 10", "B3 = 15" }, Shown(regions));
            var definitions = regions.OfType<MathRegion>().Where(m => !m.IsEvaluation).Select(m => m.ResultText).ToArray();
            Assert.Contains("B1:5", definitions);
            Assert.Contains("B2:B1*2", definitions);
            // The imported definitions sit in a collapsed area labelled Equations.
            Assert.Contains(regions, r => r is AreaRegion a && a.Label == "Equations" && a.Collapsed);
            var texts = regions.OfType<TextRegion>().ToList();
            // Text cells keep their sheet order, and A4 keeps its bold red font.
            Assert.Equal(new[] { "Length", "m", "Twice", "Warning" }, texts.Select(t => t.ToString()));
            Assert.True(texts[3].Bold);
            Assert.Equal(Color.FromArgb(255, 0, 0), Color.FromArgb(texts[3].TextColor.ToArgb()));
            // The first text cell becomes the English title in the file metadata.
            Assert.Equal("Length", context.MetaData["ENG"].Title);
        }

        [Fact]
        public void CancelOpensNothing()
        {
            // A cancelled dialog must report failure and produce no regions at all.
            var (opened, regions, _) = Open(Workbook(new NPOI.XSSF.UserModel.XSSFWorkbook(), ".xlsx"), o => o.CancelButton.PerformClick());
            Assert.False(opened);
            Assert.Empty(regions);
        }

        [Fact]
        public void UnitsOptionGivesTheUnitOfTheCellOnTheRight()
        {
            // C1 holds m, to the right of B1, so the unit carries through to B2 and B3.
            var (_, regions, _) = Open(Workbook(new NPOI.XSSF.UserModel.XSSFWorkbook(), ".xlsx"), o => { o.cbUnits.Checked = true; o.AcceptButton.PerformClick(); });
            Assert.Equal(new[] { "B2 = 10 m", "B3 = 15 m" }, Shown(regions));
        }

        [Fact]
        public void TextsBeforeAValueAndLabelsBesideOneStayTexts()
        {
            var book = new NPOI.XSSF.UserModel.XSSFWorkbook();
            var sheet = book.CreateSheet("Data");
            var row = sheet.CreateRow(0);
            row.CreateCell(0).SetCellValue("Label");
            row.CreateCell(1).SetCellValue("Note");
            row.CreateCell(2).SetCellValue(5);
            row = sheet.CreateRow(1);
            row.CreateCell(0).SetCellValue(7);
            row.CreateCell(1).SetCellValue("see below");
            // Row 1 has two texts before the value 5, and the 7 in A2 has text to its right. With
            // units and descriptions on, all three texts are still expected as text regions, and 7
            // as a plain definition.
            var (opened, regions, _) = Open(Write(book, ".xlsx"), o => { o.cbUnits.Checked = o.cbDescriptions.Checked = true; o.AcceptButton.PerformClick(); });
            Assert.True(opened);
            Assert.Equal(new[] { "Label", "Note", "see below" }, regions.OfType<TextRegion>().Select(t => t.ToString()));
            Assert.Contains(regions, r => r is MathRegion m && m.ResultText == "A2:7");
        }

        [Theory]
        [InlineData(".xlsx")]
        [InlineData(".xls")]
        public void ExportsTextsMathAndPictures(string extension)
        {
            var session = SessionsManager.Current;
            var text = new TextRegion(session);
            text.SetTranslationValue("Results", "ENG");
            text.SetCurrentValue();
            var regions = new List<RegionBase> { text };
            // q is never defined, so q= has no value to export.
            foreach (var line in new[] { "a:3", "b:a*2", "b=", "q=" })
                regions.Add(new MathRegion(session) { Terms = TermsConverter.ToTerms(line) });
            // The checkbox is created through its plug-in's menu action, as a user would insert
            // it.
            var box = new MenuButtonArgs { SessionProfile = session };
            ((IPluginCustomRegion)PluginsManager.Plugins[1]).GetMenuItems(session)[0].Action(box);
            ((RegionEvaluable)box.CurrentRegion).Terms = TermsConverter.ToTerms("c");
            regions.Add(box.CurrentRegion);
            var worksheet = new Worksheet();
            worksheet.Regions.AddRange(regions);
            worksheet.Evaluate();

            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            using (var stream = File.Create(path))
                Assert.True(plugin.SaveFileType(stream, new RegionsManager(regions), new FileContext { FileName = path }));
            using (var stream = File.OpenRead(path))
            {
                var sheet = WorkbookFactory.Create(stream).GetSheet("Worksheet #1");
                Assert.Equal("Results", sheet.GetRow(0).GetCell(0).StringCellValue);
                for (int r = 1; r <= 3; r++)
                {
                    // Rows 1 to 3 hold a:3, b:a*2 and b=, each with its variable name in column A
                    // and the number in column B: 3, then 6 for both b rows.
                    Assert.Equal(r == 1 ? "a" : "b", sheet.GetRow(r).GetCell(0).StringCellValue);
                    Assert.Equal(CellType.Numeric, sheet.GetRow(r).GetCell(1).CellType);
                    Assert.Equal(r == 1 ? 3 : 6, sheet.GetRow(r).GetCell(1).NumericCellValue);
                }
                // The undefined q= row gets no value cell.
                Assert.Null(sheet.GetRow(4).GetCell(1));
                // Exactly one picture is expected; of the regions, only the checkbox is neither
                // text nor math.
                Assert.Single(sheet.Workbook.GetAllPictures());
            }
        }
    }
}
