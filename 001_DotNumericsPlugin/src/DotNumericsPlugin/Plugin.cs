/*
 * Finds by reflection every class in this assembly that implements IFunction and creates one
 * instance per entry of its static Arguments field. Each evaluation request then goes to the
 * instance whose Info matches the requested term.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Manager;
using SMath.Math;

namespace DotNumericsPlugin
{
	/// <summary>
	/// The class the host loads: it hands each call of a dn_ function to that function's
	/// TryEvaluateExpression.
	/// </summary>
	public class Plugin : IPluginHandleEvaluation, IPluginLowLevelEvaluation, IDisposable
	{
		private List<IFunction> functions = new List<IFunction>();

		public AssemblyInfo[] Dependences => new AssemblyInfo[0];

		public void Initialize()
		{
			functions = new List<IFunction>();
			// Each such class needs a static int[] field named Arguments and a constructor taking
			// an int; if the field is missing, GetField returns null and Initialize throws.
			foreach (Type type in typeof(Plugin).Assembly.GetTypes().Where(t => t.IsClass && typeof(IFunction).IsAssignableFrom(t)))
			{
				foreach (int childCount in (int[])type.GetField("Arguments").GetValue(null))
				{
					functions.Add((IFunction)Activator.CreateInstance(type, childCount));
				}
			}
		}

		public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
		{
			return functions.Select(f => f.GetTermInfo(sessionProfile.CurrentLanguage.Abbr)).ToArray();
		}

		public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
		{
			// The first function whose Info equals the root wins. When none matches or the
			// function declines, false is returned and result is left untouched.
			IFunction function = functions.FirstOrDefault(f => f.Info.Equals(root));
			Entry entry = null;
			if (function == null || !function.TryEvaluateExpression(new Entry(root.Text, root.Type, args.Select(a => Entry.Create(a)).ToArray()), context, ref entry))
			{
				return false;
			}
			result = entry.ToTerms();
			return true;
		}

		public void Dispose()
		{
		}
	}
}
