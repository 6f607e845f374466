/*
 * Adds four circuit functions to SMath Studio. Initialize fills the dependency and term arrays
 * that the host reads back, and ExpressionEvaluation passes each recognised call to the summing
 * builder (Rser) or the reciprocal-sum builder (Rpar). Parallel capacitances add, so the
 * capacitor-in-parallel function uses the series builder, and the capacitor-in-series function
 * uses the parallel one. Drawing runs in two passes: PrepareDrawing sizes a parallel call and
 * places its arguments, then ProceedDrawing draws bars between them.
 */
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using SMath.Controls;
using ElectricalEngineeringLibrary.Primitives;
using System;
using System.Drawing;

namespace ElectricalEngineeringLibrary {
  public class EEL : IPluginLowLevelEvaluation, IPluginHandleEvaluation, IPluginRegionDrawing, IPlugin, IDisposable {
    /// <summary>
    /// Stays null until Initialize runs, and GetTermsHandled returns this same array.
    /// </summary>
    TermInfo[] termInfos;
    AssemblyInfo[] assemblyInfos;

    public TermInfo[] GetTermsHandled(SessionProfile sessionProfile) {
      return termInfos;
    }
    public AssemblyInfo[] Dependences {
      get { return assemblyInfos; }
    }

    public void Initialize() {
      assemblyInfos = new AssemblyInfo[] {new AssemblyInfo("SMath Studio", new Version(0, 98), new Guid("A37CBA83-B69C-4C71-9992-55FF666763BD"))};

      // Each function gets two entries, one with a single matrix argument and one with an empty
      // argument list, so there are eight in all.
      termInfos = new TermInfo[] {
       Cpar.GetTermInfos_1(),
       Cpar.GetTermInfos_n(),

       Cser.GetTermInfos_1(),
       Cser.GetTermInfos_n(),

       Rpar.GetTermInfos_1(),
       Rpar.GetTermInfos_n(),

       Rser.GetTermInfos_1(),
       Rser.GetTermInfos_n()
      };
    }

    /// <summary>
    /// Returns false for anything that is not a call to one of the four functions, which leaves it
    /// to other evaluators.
    /// </summary>
    public bool ExpressionEvaluation(Term root, Term[][] args, ref SMath.Math.Store context, ref Term[] result) {
      if (root.Type != TermType.Function) {
        return false;
      } else if (Cpar.IsSupport(root)) {
        return Rser.LowLevelEvaluation(root, args, ref context, ref result);
      } else if (Cser.IsSupport(root)) {
        return Rpar.LowLevelEvaluation(root, args, ref context, ref result);
      } else if (Rpar.IsSupport(root)) {
        return Rpar.LowLevelEvaluation(root, args, ref context, ref result);
      } else if (Rser.IsSupport(root)) {
        return Rser.LowLevelEvaluation(root, args, ref context, ref result);
      } else {
        return false;
      }
    }

    public bool PrepareDrawing(Term[] terms, DrawInfo[] finish, MathPainter math, PaintContext e) {
      if (math == null || terms[math.Inc].Type != TermType.Function) {
        return false;
      }
      // The font height is divided as integers before the cast, so a height of 25 gives 2, and
      // small fonts are held at 1.
      float scaling = Math.Max(e.NormalFont.Height / 10, 1);

      // Only parallel calls with two or more arguments get this layout; everything else keeps the
      // default drawing.
      if (terms[math.Inc].ArgsCount > 1) {
        if (terms[math.Inc].Text == Rpar.SMathPrimitiveName || terms[math.Inc].Text == Cpar.SMathPrimitiveName) {
          int argsCount = terms[math.Inc].ArgsCount;
          int finishWidth = 0;
          int finishUp = 0;
          int finishDown = (int)(9 * scaling);

          // The arguments' draw entries are the last argsCount entries before finishNum.
          for (int i = 1; i <= argsCount; i++) {
            finishWidth += finish[math.finishNum - i].Size.Width;
            finishUp = Math.Max(finishUp, finish[math.finishNum - i].Center);
            finishDown = Math.Max(finishDown, finish[math.finishNum - i].Size.Height - finish[math.finishNum - i].Center);
          }

          finishUp += 1;

          int interval = (int)(12 * scaling);
          // Gaps go only between arguments: widths 20 and 30 at scaling 1 give 50 + 12 = 62.
          finishWidth += (argsCount - 1) * interval;

          Point[] sfl = new Point[argsCount];
          int loc = 0;

          for (int i = 0; i < argsCount; i++) {
            // Shifts each argument so all centres lie on one line; in that example the second
            // argument starts at x = 20 + 12 = 32.
            sfl[i] = new Point(loc, finishUp - finish[math.finishNum - (argsCount - i)].Center + 1);
            loc += finish[math.finishNum - (argsCount - i)].Size.Width + interval;
          }

          math.DrawWizard(terms, finishWidth, finishUp + finishDown + 2, sfl, math.Inc, finishUp + 1);
          return true;
        }
      }
      return false;
    }

    public bool ProceedDrawing(DrawMemory[] mem, MathPainter math, PaintContext e) {
      if (math == null || mem[math.Inc].Type != TermType.Function) {
        return false;
      }
      float scaling = Math.Max(e.NormalFont.Height / 10, 1);

      if (mem[math.Inc].ArgsCount > 1) {
        if (mem[math.Inc].Text == Rpar.SMathPrimitiveName || mem[math.Inc].Text == Cpar.SMathPrimitiveName) {
          int interval = (int)(12 * scaling);
          int arrowHalfLength = (int)(7 * scaling);
          int arrowX = 0;
          int line = mem[math.Inc].Center;

          // From the second argument on, draws two vertical bars in the gap before it. With
          // scaling 1 and an argument at relative x 32, the bars land at 23 and 28, inside the gap
          // from 20 to 32.
          for (int i = 1; i < mem[math.Inc].pm.Length; i++) {
            arrowX = mem[mem[math.Inc].pm[i]].Location.X - interval - mem[math.Inc].Location.X + (int)(3 * scaling);
            math.CustomLineDrawing(e, e.CurLineClr, arrowX, line - arrowHalfLength - 1, arrowX, line + arrowHalfLength, math.Inc);
            arrowX += (int)(5 * scaling);
            math.CustomLineDrawing(e, e.CurLineClr, arrowX, line - arrowHalfLength - 1, arrowX, line + arrowHalfLength, math.Inc);
          }
          return true;
        }
      }
      return false;
    }
    void IDisposable.Dispose() {
      
    }
  }
}
