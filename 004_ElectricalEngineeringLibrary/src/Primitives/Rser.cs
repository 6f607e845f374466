/*
 * Registers the resistors-in-series function and turns a call into the postfix term list for the
 * sum of its inputs. The inputs come either from separate arguments or from the elements of one
 * matrix argument, and the capacitors-in-parallel function reuses this builder.
 */
using SMath.Manager;
using SMath.Math;
using System.Collections.Generic;

namespace ElectricalEngineeringLibrary.Primitives {
  public class Rser {
    public static string SMathPrimitiveName = "EEL_Rser";

    public static TermInfo GetTermInfos_1() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent resistance of a matrix of resistors in series.", FunctionSections.None, true,
                          new ArgumentInfo[] { new ArgumentInfo(ArgumentSections.Matrix) });
    }

    public static TermInfo GetTermInfos_n() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent resistance of resistors in series.", FunctionSections.None, true,
                          new ArgumentInfo[] { });
    }

    public static bool IsSupport(Term root) {
      if (root.Text == SMathPrimitiveName && root.ArgsCount > 0) {
        return true;
      }
      return false;
    }

    public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
      if (root.ArgsCount == 1) {
        // A lone argument is evaluated so that a matrix stored in a variable can be expanded;
        // anything that does not end in a matrix or system term is returned as the original
        // argument.
        Term[] arg0 = Decision.SymbolicCalculation(args[0], ref context);
        if (arg0[arg0.Length - 1].Text == Functions.Mat || arg0[arg0.Length - 1].Text == Functions.Sys) {
          Term[][] z = Expression.Split(arg0, arg0.Length - 1);
          List<Term> node = new List<Term>();
          // The last two pieces of the split are skipped, and the elements are summed the same way
          // as below.
          for(int i=0;i<z.Length-2;i++) {
            node.AddRange(z[i]);
            if(i>0) {
              node.Add(new Term("+", TermType.Operator, 2));
            }
          }
          result = node.ToArray();
        }
        else {
          result = args[0];
        }
      }
      else {
        List<Term> node = new List<Term>();
        // No '+' follows the first argument, so a, b, c becomes a b + c +, postfix for a + b + c,
        // and a single element gives just itself.
        for(int i=0;i<root.ArgsCount;i++) {
          node.AddRange(args[i]);
          if(i>0) {
            node.Add(new Term("+", TermType.Operator, 2));
          }
        }
        result = node.ToArray();
      }
      return true;
    }
  }
}
