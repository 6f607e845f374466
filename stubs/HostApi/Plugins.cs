// Stand-in for the host program's API (not the host itself): the plug-in interfaces and what they exchange.
using SMath.Manager;
using System;
using System.Collections.Generic;
using System.Linq;
using SMath.Controls;
using SMath.Math;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public interface IPlugin : IDisposable
    {
        void Initialize();
        AssemblyInfo[] Dependences { get; }
    }

    /// <summary>A plug-in that adds worksheet functions.</summary>
    public interface IPluginHandleEvaluation : IPlugin
    {
        TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
    }

    /// <summary>Gets a call with its arguments unevaluated; the terms it returns are evaluated.</summary>
    public interface IPluginLowLevelEvaluation : IPlugin
    {
        bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result);
    }

    /// <summary>Gets a call with its arguments evaluated and gives the value.</summary>
    public interface IPluginMathNumericEvaluation : IPlugin
    {
        bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result);
    }

    /// <summary>Lays out (PrepareDrawing) and draws (ProceedDrawing) function calls of math regions.</summary>
    public interface IPluginRegionDrawing : IPlugin
    {
        bool PrepareDrawing(Term[] terms, DrawInfo[] finish, MathPainter math, PaintContext e);
        bool ProceedDrawing(DrawMemory[] mem, MathPainter math, PaintContext e);
    }

    /// <summary>The plug-ins the host has loaded, in load order.</summary>
    public static class PluginsManager
    {
        public static readonly List<IPlugin> Plugins = new List<IPlugin>();
    }

    public enum FunctionSections { None, Unknown, MatrixAndVector, Functions }
    public enum ArgumentSections { Any, Matrix, ColumnVector, Numeric, VariableBindings, Creator, Text }

    public class ArgumentInfo
    {
        public ArgumentSections Section;
        public bool IsOptional;
        public ArgumentInfo(ArgumentSections section, bool isOptional = false) { Section = section; IsOptional = isOptional; }
    }

    /// <summary>A function a plug-in handles; no arguments listed means any number of them.</summary>
    public class TermInfo
    {
        public string Text;
        public TermType Type;
        public string Description;
        public FunctionSections Section;
        public bool Visible;
        public ArgumentInfo[] Arguments;
        public int ArgsCount => Arguments.Length;

        public TermInfo(string text, TermType type, string description, FunctionSections section, bool visible, params ArgumentInfo[] arguments)
        {
            Text = text; Type = type; Description = description; Section = section; Visible = visible; Arguments = arguments ?? new ArgumentInfo[0];
        }
    }

    public class AssemblyInfo
    {
        public string Title;
        public Version Version;
        public Guid Guid;
        public AssemblyInfo(string title, Version version, Guid guid) { Title = title; Version = version; Guid = guid; }
    }

    public class Language
    {
        public string Abbr;
        public Language(string abbr) { Abbr = abbr; }
        /// <summary>The host's interface texts by number (76: the DXF export button).</summary>
        public string[] StringsGUI = Enumerable.Range(0, 100).Select(i => i == 76 ? "Export to DXF" : "").ToArray();
    }

    public class SessionProfile
    {
        public Language CurrentLanguage = new Language("ENG");
        public Specifics Specifics = new Specifics();
    }

    public static class SessionsManager
    {
        public static SessionProfile Current = new SessionProfile();
    }
}
