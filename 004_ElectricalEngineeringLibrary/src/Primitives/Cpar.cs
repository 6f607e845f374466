/*
 * Registers the capacitors-in-parallel function and evaluates it as a plain sum, reusing the
 * resistor series builder because parallel capacitances add.
 */
using SMath.Math;
using SMath.Manager;

namespace ElectricalEngineeringLibrary.Primitives {
  public class Cpar {
    public static string SMathPrimitiveName = "EEL_Cpar";

    public static TermInfo GetTermInfos_1() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent capacitance of a matrix of capacitors in parallel.", FunctionSections.None, true,
                          new ArgumentInfo[]{new ArgumentInfo(ArgumentSections.Matrix)});
    }
    public static TermInfo GetTermInfos_n() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent capacitance of capacitors in parallel.", FunctionSections.None,
                          true, new ArgumentInfo[] { });
    }

    /// <summary>
    /// Matches on the name and needs at least one argument, so a call with none is not handled.
    /// </summary>
    public static bool IsSupport(Term root) {
      if (root.Text == SMathPrimitiveName && root.ArgsCount > 0) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// For example, Cpar(2, 3) becomes the postfix list 2 3 +, which stands for 2 + 3.
    /// </summary>
    public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
      return Rser.LowLevelEvaluation(root, args, ref context, ref result);
    }
  }
}
