/*
 * Registers the resistors-in-parallel function and turns a call into the postfix term list for one
 * over the sum of reciprocals. The inputs come either from separate arguments or from the elements
 * of one matrix argument.
 */
using SMath.Manager;
using SMath.Math;
using System;
using System.Collections.Generic;

namespace ElectricalEngineeringLibrary.Primitives {
  public class Rpar {
    public static string SMathPrimitiveName = "EEL_Rpar";
    public static TermInfo GetTermInfos_1() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent resistance of a matrix of resistors in parallel.", FunctionSections.None, true,
                          new ArgumentInfo[] {new ArgumentInfo(ArgumentSections.Matrix)});
    }
    public static TermInfo GetTermInfos_n() {
      return new TermInfo(SMathPrimitiveName, TermType.Function, "Calculate the equivalent resistance of resistors in parallel.", FunctionSections.None,
                          true, new ArgumentInfo[] {});
    }

    public static bool IsSupport(Term root) {
      if (root.Text == SMathPrimitiveName && root.ArgsCount > 0) {
        return true;
      }
      return false;
    }

    public static bool LowLevelEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result) {
      if (root.ArgsCount == 1) {
        // A lone argument is evaluated first so that a matrix held in a variable can be expanded.
        Term[] arg0 = Decision.SymbolicCalculation(args[0], ref context);
        if (arg0[arg0.Length - 1].Text == Functions.Mat || arg0[arg0.Length - 1].Text == Functions.Sys) {
          Term[][] z = Expression.Split(arg0, arg0.Length - 1);
          List<Term> node = new List<Term>();
          node.Add(new Term("1", TermType.Number, 0));
          // The loop leaves out the last two pieces of the split, and adds each remaining element
          // the same way as the separate-argument branch below.
          for (int i = 0; i < z.Length - 2; i++) {
            node.Add(new Term("1", TermType.Number, 0));
            node.AddRange(z[i]);
            node.Add(new Term("/", TermType.Operator, 2));
            if (i > 0) {
              node.Add(new Term("+", TermType.Operator, 2));
            }
          }
          node.Add(new Term("/", TermType.Operator, 2));
          result = node.ToArray();
        }
        else {
          // A non-matrix single argument is returned unchanged, because one resistor in parallel
          // equals itself.
          result = args[0];
        }
      }
      else {
        List<Term> node = new List<Term>();
        node.Add(new Term("1", TermType.Number, 0));
        // The terms are postfix. The leading 1 waits for the final '/', each argument adds "1 x
        // /", and a '+' from the second argument on folds it into the running sum. So a, b gives 1
        // 1 a / 1 b / + /, which is 1/(1/a + 1/b).
        for (int i = 0; i < root.ArgsCount; i++) {
          node.Add(new Term("1", TermType.Number, 0));
          node.AddRange(args[i]);
          node.Add(new Term("/", TermType.Operator, 2));
          if (i > 0) {
            node.Add(new Term("+", TermType.Operator, 2));
          }
        }
        node.Add(new Term("/", TermType.Operator, 2));
        result = node.ToArray();
      }
      return true;
    }
  }
}
