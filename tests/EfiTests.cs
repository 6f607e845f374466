/*
 * Tests the Mathcad EFI plug-in in two ways. The first test covers loading in a 64-bit process: it
 * checks the log text, that no functions are registered, that Dispose removes the log and the user
 * efi.txt, and that a locked log does not stop Initialize. The second test registers a managed
 * delegate as a native EFI function through CEFIManager. It then calls it with scalar, complex and
 * failing input, marshalling arguments through Scalar and Array structs that are laid out
 * sequentially.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MathcadEFI;
using MathcadEFIPlugin;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

namespace Tests
{
    public unsafe class EfiTests
    {
        [Fact]
        public void PluginRefusesA64BitProcessAndCleansUp()
        {
            var plugin = new Plugin();
            Sheet.Load(plugin);
            // Loading is expected to log the 64-bit check, the refusal and a zero function count.
            string log = File.ReadAllText(Plugin.LogFile);
            Assert.Contains("Is64Bit() = True", log);
            Assert.Contains("64bit platform not supported.", log);
            Assert.Contains("Successfully. 0 functions loaded.", log);
            Assert.Empty(plugin.GetTermsHandled(SessionsManager.Current));
            Assert.Equal("myefi not defined.", Assert.Throws<MathException>(() => Sheet.Eval("myefi(1)")).Message);

            // efi.txt is created only so Dispose can be seen deleting it along with the log.
            string efi = Path.Combine(Plugin.UserEfiDirectory, "efi.txt");
            Directory.CreateDirectory(Plugin.UserEfiDirectory);
            File.WriteAllText(efi, "");
            plugin.Dispose();
            Assert.False(File.Exists(Plugin.LogFile));
            Assert.False(File.Exists(efi));

            // A log that another writer holds is skipped, not fatal.
            using (File.Open(Plugin.LogFile, FileMode.Create, FileAccess.Write, FileShare.None))
                plugin.Initialize();
            Assert.Empty(plugin.GetTermsHandled(SessionsManager.Current));
            plugin.Dispose();
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Scalar { public double Real, Imag; }

        /// <summary>
        /// Real and Imag are indexed column first ([c][r]), so Scale's loops add up every element
        /// whatever the order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Array { public uint Rows, Cols; public double** Real, Imag; }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr Efi(IntPtr result, IntPtr a, IntPtr b);

        /// <summary>Stands in for a native EFI function: a·sum(b), an error 1 for a negative a.</summary>
        static readonly Efi Scale = (result, a, b) =>
        {
            var x = (Scalar*)a;
            var m = (Array*)b;
            // The test expects this nonzero return to come back as the single entry of the
            // registered error table.
            if (x->Real < 0) return (IntPtr)0x00010001;
            double sum = 0;
            for (int c = 0; c < m->Cols; c++) for (int r = 0; r < m->Rows; r++) sum += m->Real[c][r];
            *(Scalar*)result = new Scalar { Real = x->Real * sum, Imag = x->Imag * sum };
            return IntPtr.Zero;
        };

        static sbyte* Text(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

        [Fact]
        public void RegisteredFunctionIsCalledWithScalarAndMatrix()
        {
            var library = (HINSTANCE__*)Marshal.AllocHGlobal(16);
            // Scale is a static field, so the delegate behind the function pointer is not
            // collected while the native side may still call it.
            var info = new tagFUNCTIONINFO
            {
                lpstrName = Text("scale"), lpstrParameters = Text("a, B"), lpstrDescription = Text("a times the sum of B"),
                lpfnMyCFunction = (void*)Marshal.GetFunctionPointerForDelegate(Scale), returnType = 1, nArgs = 2
            };
            info.argTypes[0] = 1;
            info.argTypes[1] = 2;
            CEFIManager.CreateUserFunction(library, &info);
            sbyte*[] table = { Text("must be positive") };
            fixed (sbyte** messages = table) CEFIManager.CreateUserErrorMessageTable(library, 1, messages);

            // The newly registered function is expected to be the last entry of TermInfoFuncN, and
            // its position is the index NumericEvaluation takes.
            int index = CEFIManager.TermInfoFuncN.Count - 1;
            var term = CEFIManager.TermInfoFuncN[index];
            Assert.Equal(("scale", 2), (term.Text, term.ArgsCount));
            Assert.Contains("a times the sum of B", term.Description);

            TNumber Call(TNumber a)
            {
                TNumber result = null;
                Assert.True(CEFIManager.NumericEvaluation(index, new Term("scale", TermType.Function, 2), new[] { a, Sheet.Eval("mat(1;2;3;4;2;2)") }, ref result));
                return result;
            }
            // B = [[1,2],[3,4]] adds up to 10, so a = 2 gives 20 and a = 1+2i gives 10+20i.
            Assert.Equal(20, Call(2).obj.ToDouble());
            var complex = (TComplex)Call(new TComplex(1, 2)).obj;
            Assert.Equal((10.0, 20.0), (complex.Re, complex.Im));
            Assert.Equal("must be positive", Assert.Throws<MathException>(() => Call(-1)).Message);
        }
    }
}
