using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace DotNumericsPlugin
{
	/// <summary>
	/// One worksheet function of the plug-in, created once for each argument count in its static
	/// Arguments.
	/// </summary>
	public interface IFunction
	{
		Term Info { get; }

		TermInfo GetTermInfo(string lang);

		bool TryEvaluateExpression(Entry value, Store context, ref Entry result);

		bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
	}
}
