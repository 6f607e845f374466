using System.Linq;
using ElectricalEngineeringLibrary;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace Tests
{
    public class EelTests
    {
        public EelTests() => Sheet.Load(new EEL());

        const string R = "R:mat(10;20;30;3;1)";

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
    }
}
