/*
 * Checks the EEL plug-in's resistor and capacitor combinators by evaluating calls on scalars and
 * on the matrix R. It also checks how the plug-in lists them and how MathPainter lays them out.
 * Paint lays out a call on a white bitmap so the tests can inspect both the element positions and
 * the pixels drawn.
 */
using System.Drawing;
using System.Linq;
using SMath.Controls;
using ElectricalEngineeringLibrary;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace Tests
{
    public class EelTests
    {
        public EelTests() => Sheet.Load(new EEL());

        /// <summary>
        /// R is the 3×1 column [10,20,30].
        /// </summary>
        const string R = "R:mat(10;20;30;3;1)";

        /// <summary>
        /// Worked values: series 10+20+30 = 60; parallel 1/(1/10+1/20+1/30) = 60/11; capacitors add
        /// in parallel (1+2 = 3) and combine like parallel resistors in series (2,2 → 1). A single
        /// value comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData("EEL_Rser(10;20;30)", 60)]
        [InlineData("EEL_Rser(R)", 60)]
        [InlineData("EEL_Rpar(10;10)", 5)]
        [InlineData("EEL_Rpar(R)", 60.0 / 11)]
        [InlineData("EEL_Cpar(1;2)", 3)]
        [InlineData("EEL_Cser(2;2)", 1)]
        [InlineData("EEL_Rpar(7)", 7)]
        public void CombinesValuesAndMatrices(string call, double expected)
            => Assert.Equal(expected, Sheet.Eval(call, R).obj.ToDouble(), 9);

        [Fact]
        public void UndefinedArgumentIsNamed()
            => Assert.Equal("q not defined.", Assert.Throws<MathException>(() => Sheet.Eval("EEL_Rser(R;q)", R)).Message);

        [Fact]
        public void CallWithoutArgumentsIsNotHandled()
            => Assert.Throws<MathException>(() => Sheet.Eval("EEL_Rpar()"));

        [Fact]
        public void ListsMatrixAndAnyCountForms()
        {
            var infos = ((IPluginHandleEvaluation)PluginsManager.Plugins[0]).GetTermsHandled(SessionsManager.Current);
            foreach (var name in new[] { "EEL_Rpar", "EEL_Rser", "EEL_Cpar", "EEL_Cser" })
                Assert.Equal(new[] { 1, 0 }, infos.Where(i => i.Text == name).Select(i => i.ArgsCount).OrderByDescending(c => c));
            Assert.All(infos, i => Assert.StartsWith("Calculate the equivalent", i.Description));
        }
    
        static MathPainter Paint(string call, Bitmap bitmap)
        {
            var context = new PaintContext { Graphics = Graphics.FromImage(bitmap) };
            context.Graphics.Clear(Color.White);
            var painter = new MathPainter();
            painter.Layout(TermsConverter.ToTerms(call), context);
            painter.Paint(context, Point.Empty);
            return painter;
        }

        [Fact]
        public void ParallelCallIsDrawnWithTwoStrokesInEachGap()
        {
            using (var bitmap = new Bitmap(300, 40))
            {
                var painter = Paint("EEL_Rpar(10;20;30)", bitmap);
                var call = painter.mem.Last();
                // The test expects the element at the call's first pm entry to start at x 0, so no
                // function name is drawn before it.
                Assert.Equal(0, painter.mem[call.pm[0]].Location.X);
                foreach (int arg in call.pm.Skip(1))
                {
                    // For each later argument the test looks 9 px left of its start. It expects
                    // dark strokes there and 5 px further right, with a light pixel between them
                    // at x+2.
                    int x = painter.mem[arg].Location.X - 12 + 3;
                    foreach (int stroke in new[] { x, x + 5 })
                        Assert.True(bitmap.GetPixel(stroke, call.Center).GetBrightness() < 0.5, $"no stroke at {stroke}");
                    Assert.True(bitmap.GetPixel(x + 2, call.Center).GetBrightness() > 0.5);
                }
            }
        }

        [Fact]
        public void OneArgumentCallIsAnOrdinaryCall()
        {
            using (var bitmap = new Bitmap(300, 40))
            {
                var painter = Paint("EEL_Rpar(R)", bitmap);
                // With one argument the first pm entry is expected beyond x 40, leaving room for
                // the function name as in an ordinary call.
                Assert.True(painter.mem[painter.mem.Last().pm[0]].Location.X > 40);
            }
        }
    }
}
