/*
 * Tests the PDF plugin: worksheets with math regions at chosen heights are saved through it, then
 * checked with PdfSharp or reopened through the same plugin. Pages follow the worksheet's page
 * breaks, and files with other extensions are refused.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using PdfSharp.Pdf.IO;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace Tests
{
    public class PdfTests
    {
        readonly IPluginSaveFileTypes plugin = new PdfFileType.SavePageToPdf();

        /// <summary>
        /// Registers only this plugin before each test.
        /// </summary>
        public PdfTests() => Sheet.Load(plugin);

        static string Save(IPluginSaveFileTypes plugin, params int[] tops)
        {
            var regions = new List<RegionBase>();
            foreach (int top in tops)
                regions.Add(new MathRegion(SessionsManager.Current) { Terms = TermsConverter.ToTerms("x:2"), Location = new Point(10, top) });
            // A random name keeps test files apart.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            using (var stream = File.Create(path))
                Assert.True(plugin.SaveFileType(stream, new RegionsManager(regions), new FileContext { FileName = path }));
            return path;
        }

        [Fact]
        public void SavesOnePagePerWorksheetPage()
        {
            Assert.Equal(1, PdfReader.Open(Save(plugin, 10, 40), PdfDocumentOpenMode.Import).PageCount);
            // A region at top 1500 falls on a second page, while tops 10 and 40 share one.
            Assert.Equal(2, PdfReader.Open(Save(plugin, 10, 1500), PdfDocumentOpenMode.Import).PageCount);
        }

        [Fact]
        public void OpensEachPageAsABackground()
        {
            string path = Save(plugin, 10, 1500);
            var lists = new List<RegionsList>();
            var context = new FileContext { FileName = path };
            using (var stream = File.OpenRead(path))
                Assert.True(plugin.OpenFileType(stream, lists, context));
            // Opening yields one empty regions list; the content comes back only as page images.
            Assert.Empty(Assert.Single(lists).Regions);
            // Backgrounds are keyed by zero-based page index, one per saved page.
            Assert.Equal(new[] { 0, 1 }, context.PagesOptions.Backgrounds.Keys);
            Assert.True(context.PagesOptions.Backgrounds[0].Width > 1000);
        }

        [Fact]
        public void OtherExtensionsAreLeftToOtherPlugins()
        {
            // The check depends only on the file name's extension, so empty streams are enough.
            var context = new FileContext { FileName = "w.txt" };
            Assert.False(plugin.SaveFileType(new MemoryStream(), new RegionsManager(new RegionBase[0]), context));
            Assert.False(plugin.OpenFileType(new MemoryStream(), new List<RegionsList>(), context));
        }
    }
}
