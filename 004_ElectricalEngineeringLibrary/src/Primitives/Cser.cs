/*
 * Registers the capacitors-in-series function and evaluates it through the resistor parallel
 * builder, because series capacitances combine as one over the sum of reciprocals.
 */
using SMath.Math;
using SMath.Manager;

namespace ElectricalEngineeringLibrary.Primitives {
  public class Cser {
    public static string SMathPrimitiveName = "EEL_Cser";

    public static TermInfo GetTermInfos_1() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent capacitance of a matrix of capacitors in series.", FunctionSections.None, true,
                          new ArgumentInfo[] { new ArgumentInfo(ArgumentSections.Matrix) });
    }

    public static TermInfo GetTermInfos_n() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent capacitance of capacitors in series.", FunctionSections.None, true,
                          new ArgumentInfo[] { });
    }

    /// <summary>
    /// Matches on the name and needs at least one argument; calls with none fall through to false.
    /// </summary>
    public static bool IsSupport(Term root) {
      if (root.Text == SMathPrimitiveName && root.ArgsCount > 0) {
        return true;
      }
      return false;
    }

    public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
      // For example, Cser(2, 2) becomes the postfix form of 1/(1/2 + 1/2), which is 1.
      return Rpar.LowLevelEvaluation(root, args, ref context, ref result);
    }
  }
}
