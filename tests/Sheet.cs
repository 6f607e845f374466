using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Joins plug-ins to the engine as the host does, and evaluates worksheet lines through it.</summary>
    static class Sheet
    {
        public static void Load(params IPlugin[] plugins)
        {
            PluginsManager.Plugins.Clear();
            foreach (var plugin in plugins)
            {
                plugin.Initialize();
                PluginsManager.Plugins.Add(plugin);
            }
        }

        /// <summary>Evaluates expr after the definitions, as a worksheet evaluates them in order.</summary>
        public static TNumber Eval(string expr, params string[] definitions)
        {
            var store = new Store();
            foreach (var d in definitions) Computation.Preprocessing(Entry.Create(TermsConverter.ToTerms(d)), store);
            return Computation.NumericCalculation(Entry.Create(TermsConverter.ToTerms(expr)), store);
        }

        public static double[,] Values(TNumber n)
        {
            var m = (TMatrix)n;
            var r = new double[m.Rows, m.Cols];
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Cols; j++) r[i, j] = m.unit[i, j].obj.ToDouble();
            return r;
        }
    }
}
