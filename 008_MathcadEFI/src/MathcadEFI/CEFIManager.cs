/*
 * Static registry for the EFI bridge: loaded library handles, function descriptions and error
 * message tables live in shared lists, and native allocations go through calloc and free. Log
 * lines are appended with date, time and level to userefi\efi.txt in the assembly's folder.
 * Dispose follows the usual pattern, though both of its cleanup steps are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using SMath.Math.Numeric;
using SMath.Math.Symbolic;

namespace MathcadEFI;

public partial class CEFIManager : IDisposable
{
	public static List<SMath.Manager.TermInfo> TermInfoFuncN = new List<SMath.Manager.TermInfo>();

	public static List<FunctionInfo> InfoFuncN = new List<FunctionInfo>();

	public static List<ErrorMessageTableInfo> InfoErrorMessageTableN = new List<ErrorMessageTableInfo>();

	public static List<int> Libraries = new List<int>();

	public static string AssemblyPath
	{
		get
		{
			// CodeBase is a URI, so it is turned into a local file path before its folder is
			// taken.
			return new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
		}
	}

	public static string LogFile => Path.Combine(Path.GetDirectoryName(AssemblyPath), "userefi\\efi.txt");

	public CEFIManager()
	{
	}

	private void DisposeManaged()
	{
	}

	private void DisposeUnmanaged()
	{
	}

	public static void LogInfo(string message)
	{
		File.AppendAllText(LogFile, $"{DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()} [INFO ] {message}{Environment.NewLine}", Encoding.UTF8);
	}

	public static void LogError(string message)
	{
		File.AppendAllText(LogFile, $"{DateTime.Now.ToShortDateString()} {DateTime.Now.ToLongTimeString()} [ERROR] {message}{Environment.NewLine}", Encoding.UTF8);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool FreeLibraries()
	{
		// Zero handles are skipped, the list itself is not cleared, and the method returns true in
		// every case.
		foreach (int library in Libraries)
		{
			if (library != 0)
			{
				Module1.FreeLibrary((HINSTANCE__*)library);
			}
		}
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool CreateUserErrorMessageTable(HINSTANCE__* hInstance, uint nErrorMessages, sbyte** errorMessageTable)
	{
		InfoErrorMessageTableN.Add(new ErrorMessageTableInfo(hInstance, nErrorMessages, errorMessageTable));
		return true;
	}

	public unsafe static sbyte* MathcadAllocate(uint size)
	{
		// calloc with a count of 1 returns size zero-filled bytes.
		return (sbyte*)Module1.calloc(1u, size);
	}

	public unsafe static void MathcadFree(sbyte* address)
	{
		if (address != null)
		{
			Module1.free(address);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool isUserInterrupted()
	{
		// Always reports that no interruption was requested.
		return false;
	}

	[HandleProcessCorruptedStateExceptions]
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// true runs only the managed step and false only the unmanaged one.
		if (disposing)
		{
			DisposeManaged();
			return;
		}
		DisposeUnmanaged();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}
}
