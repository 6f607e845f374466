/*
 * Lets worksheets call native functions from user libraries, whose registrations fill InfoFuncN
 * and TermInfoFuncN in step so that one index addresses a function in both lists.
 * NumericEvaluation copies the arguments into unmanaged memory with ToEfi, calls the native
 * pointer with a zeroed result buffer first and converts that buffer back with FromEfi. It frees
 * every block in a finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;

namespace MathcadEFI;

/// <summary>
/// Loading user EFI libraries, registering their functions and calling them. The argument and
/// result forms are those of the EFI interface's C header.
/// </summary>
public partial class CEFIManager
{
	/// <summary>
	/// Type codes compared with argType and returnType; ToEfi and FromEfi reject any other code
	/// with a MathException.
	/// </summary>
	public const uint COMPLEX_SCALAR = 1;

	public const uint COMPLEX_ARRAY = 2;

	public const uint STRING = 8;

	[StructLayout(LayoutKind.Sequential)]
	private struct COMPLEXSCALAR
	{
		public double real;

		public double imag;
	}

	[StructLayout(LayoutKind.Sequential)]
	private unsafe struct COMPLEXARRAY
	{
		public uint rows;

		public uint cols;

		/// <summary>
		/// hReal[column][row]; null when the part is zero.
		/// </summary>
		public double** hReal;

		public double** hImag;
	}

	/// <summary>
	/// Loads every *.dll of the folder; each library registers its functions from its start-up
	/// code by calling back CreateUserFunction and CreateUserErrorMessageTable.
	/// </summary>
	public unsafe static void LoadLibraries(string folder)
	{
		// Without a search option, GetFiles looks only in the folder itself. A library that fails
		// to load is logged and skipped.
		foreach (string file in Directory.GetFiles(folder, "*.dll"))
		{
			// Pinning the string gives LoadLibraryW a pointer to its UTF-16 characters, which .NET
			// keeps null-terminated.
			fixed (char* path = file)
			{
				HINSTANCE__* library = Module1.LoadLibraryW(path);
				if (library == null)
				{
					LogError(file + " was not loaded.");
					continue;
				}
				Libraries.Add((int)library);
				LogInfo(file + " loaded.");
			}
		}
	}

	/// <summary>
	/// Registers a library's function: its FunctionInfo in InfoFuncN and a TermInfo of the same
	/// name and argument count in TermInfoFuncN, at the same index.
	/// </summary>
	public unsafe static void* CreateUserFunction(HINSTANCE__* hInstance, tagFUNCTIONINFO* pFuncInfo)
	{
		FunctionInfo info = new FunctionInfo(hInstance, pFuncInfo);
		InfoFuncN.Add(info);
		string description = "(" + new string(info.lpstrParameters) + ") " + new string(info.lpstrDescription);
		// Each of the nArgs arguments is declared to accept any kind of value, so checking the
		// type is left to ToEfi.
		ArgumentInfo[] arguments = Enumerable.Range(0, (int)info.nArgs).Select(i => new ArgumentInfo(ArgumentSections.Any)).ToArray();
		TermInfoFuncN.Add(new TermInfo(new string(info.lpstrName), TermType.Function, description, FunctionSections.Unknown, true, arguments));
		return pFuncInfo;
	}

	/// <summary>
	/// Calls the function at index with the arguments in the forms its argTypes name; a non-zero
	/// return is an error whose text comes from the library's error message table.
	/// </summary>
	public unsafe static bool NumericEvaluation(int index, Term value, TNumber[] args, ref TNumber result)
	{
		FunctionInfo info = InfoFuncN[index];
		List<IntPtr> memory = new List<IntPtr>();
		// AllocHGlobal does not clear memory, so each block is zeroed here. A result field that
		// the native function never writes then reads as zero or null, and every block is recorded
		// for the finally.
		IntPtr Allocate(int size)
		{
			IntPtr block = Marshal.AllocHGlobal(size);
			for (int i = 0; i < size; i++)
			{
				((byte*)block)[i] = 0;
			}
			memory.Add(block);
			return block;
		}
		try
		{
			// Slot 0 holds the result and slots 1 to 10 the arguments, matching the ten argTypes;
			// slots past nArgs stay IntPtr.Zero.
			IntPtr[] pointers = new IntPtr[11];
			pointers[0] = Allocate(Math.Max(sizeof(COMPLEXSCALAR), sizeof(COMPLEXARRAY)));
			for (int i = 0; i < info.nArgs; i++)
			{
				pointers[i + 1] = ToEfi(info.argType[i], args[i], Allocate);
			}
			// All eleven pointers are always passed; under cdecl the caller clears the stack, so
			// extras do no harm.
			var function = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr>)info.lpfnMyCFunction;
			long code = (long)function(pointers[0], pointers[1], pointers[2], pointers[3], pointers[4], pointers[5], pointers[6], pointers[7], pointers[8], pointers[9], pointers[10]);
			if (code != 0)
			{
				// Only the low 16 bits choose the message: a return of 3 looks up the table's
				// third message.
				throw new MathException(ErrorText(info, (int)(code & 0xFFFF)));
			}
			result = FromEfi(info.returnType, pointers[0]);
			return true;
		}
		finally
		{
			memory.ForEach(Marshal.FreeHGlobal);
		}
	}

	private unsafe static IntPtr ToEfi(uint type, TNumber value, Func<int, IntPtr> allocate)
	{
		switch (type)
		{
			case COMPLEX_SCALAR:
			{
				COMPLEXSCALAR* scalar = (COMPLEXSCALAR*)allocate(sizeof(COMPLEXSCALAR));
				scalar->real = value.obj.ToDouble();
				scalar->imag = value.obj is TComplex complex ? complex.Im : 0;
				return (IntPtr)scalar;
			}
			case COMPLEX_ARRAY:
			{
				TMatrix matrix = value.obj as TMatrix ?? new TMatrix(new[,] { { value } });
				COMPLEXARRAY* array = (COMPLEXARRAY*)allocate(sizeof(COMPLEXARRAY));
				array->rows = (uint)matrix.Rows;
				array->cols = (uint)matrix.Cols;
				array->hReal = (double**)allocate(matrix.Cols * sizeof(double*));
				// Imaginary columns are allocated only when some element is complex; otherwise
				// hImag stays null.
				bool complex = matrix.unit.Cast<TNumber>().Any(n => n.obj is TComplex);
				array->hImag = complex ? (double**)allocate(matrix.Cols * sizeof(double*)) : null;
				// Storage is column by column: a 2×3 matrix gets three column pointers, each to
				// two doubles.
				for (int c = 0; c < matrix.Cols; c++)
				{
					array->hReal[c] = (double*)allocate(matrix.Rows * sizeof(double));
					if (complex)
					{
						array->hImag[c] = (double*)allocate(matrix.Rows * sizeof(double));
					}
					for (int r = 0; r < matrix.Rows; r++)
					{
						array->hReal[c][r] = matrix.unit[r, c].obj.ToDouble();
						if (complex)
						{
							array->hImag[c][r] = matrix.unit[r, c].obj is TComplex z ? z.Im : 0;
						}
					}
				}
				return (IntPtr)array;
			}
			case STRING:
			{
				// Only a TDouble value is accepted here; its Text is encoded with Encoding.Default
				// and ended by a zero byte.
				string text = ((TDouble)value.obj).Text;
				byte[] bytes = System.Text.Encoding.Default.GetBytes(text + "\0");
				IntPtr chars = allocate(bytes.Length);
				Marshal.Copy(bytes, 0, chars, bytes.Length);
				// The argument passed is the address of a pointer to the characters, not the
				// characters themselves.
				IntPtr* holder = (IntPtr*)allocate(sizeof(IntPtr));
				*holder = chars;
				return (IntPtr)holder;
			}
		}
		throw new MathException("Argument type " + type + " is not supported.");
	}

	private unsafe static TNumber FromEfi(uint type, IntPtr result)
	{
		switch (type)
		{
			case COMPLEX_SCALAR:
			{
				COMPLEXSCALAR* scalar = (COMPLEXSCALAR*)result;
				return scalar->imag == 0 ? new TNumber(scalar->real) : new TNumber(new TComplex(scalar->real, scalar->imag));
			}
			case COMPLEX_ARRAY:
			{
				COMPLEXARRAY* array = (COMPLEXARRAY*)result;
				TNumber[,] unit = new TNumber[array->rows, array->cols];
				for (int c = 0; c < array->cols; c++)
				{
					for (int r = 0; r < array->rows; r++)
					{
						double re = array->hReal == null ? 0 : array->hReal[c][r];
						double im = array->hImag == null ? 0 : array->hImag[c][r];
						unit[r, c] = im == 0 ? new TNumber(re) : new TNumber(new TComplex(re, im));
					}
				}
				return new TMatrix(unit);
			}
			case STRING:
				return new TDouble(new string(*(sbyte**)result));
		}
		throw new MathException("Result type " + type + " is not supported.");
	}

	private unsafe static string ErrorText(FunctionInfo info, int number)
	{
		// If a library registered several tables, the last one wins. Numbers are 1-based: 2 reads
		// ErrorMessage[1], and 0 or a number past Count falls back to "Error n.".
		ErrorMessageTableInfo table = InfoErrorMessageTableN.LastOrDefault(t => t.hInstance == info.hInstance);
		return table != null && number >= 1 && number <= table.Count ? table.ErrorMessage[number - 1] : "Error " + number + ".";
	}
}
