// The example that does the host program's part: it loads the plug-ins and runs a worksheet script (shared/HOST.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace Host
{
    public static class Program
    {
        /// <summary>A math region: a definition, or an evaluation whose value is printed.</summary>
        class MathLine
        {
            public Term[] Terms;
            public string Result;
            public bool IsEvaluation => Terms.Last().Text == "=" && Terms.Last().ArgsCount == 1;
        }

        static readonly List<MathLine> worksheet = new List<MathLine>();

        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: Host.exe SCRIPT (- for standard input)"); return 2; }
            foreach (IPlugin plugin in new IPlugin[] { new DotNumericsPlugin.Plugin(), new ElectricalEngineeringLibrary.EEL() })
            {
                plugin.Initialize();
                PluginsManager.Plugins.Add(plugin);
            }
            var lines = args[0] == "-" ? Console.In.ReadToEnd().Split('\n') : File.ReadAllLines(args[0]);
            foreach (var raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Run(line); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            foreach (var plugin in PluginsManager.Plugins) plugin.Dispose();
            return 0;
        }

        static void Run(string line)
        {
            if (line == "functions")
            {
                foreach (var plugin in PluginsManager.Plugins.OfType<IPluginHandleEvaluation>())
                    foreach (var info in plugin.GetTermsHandled(SessionsManager.Current))
                        Console.WriteLine($"{info.Text}({(info.ArgsCount == 0 ? "n" : info.ArgsCount.ToString())}): {info.Description}");
                return;
            }
            var region = new MathLine { Terms = TermsConverter.ToTerms(line) };
            worksheet.Add(region);
            Evaluate();
            if (region.IsEvaluation) Console.WriteLine(region.Result);
        }

        /// <summary>Evaluates the worksheet in order into a fresh store.</summary>
        static void Evaluate()
        {
            var store = new Store();
            foreach (var region in worksheet)
            {
                var entry = Entry.Create(region.Terms);
                try
                {
                    if (region.IsEvaluation)
                        region.Result = TermsConverter.ToString(entry.Items[0].ToTerms()) + " = " + Computation.NumericCalculation(entry.Items[0], store);
                    else
                        Computation.Preprocessing(entry, store);
                }
                catch (Exception ex) { region.Result = "error: " + ex.Message; }
            }
        }
    }
}
