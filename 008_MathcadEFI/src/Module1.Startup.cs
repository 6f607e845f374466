using System.Runtime.InteropServices;
using CrtImplementationDetails;

/// <summary>
/// The module's start-up state and entry points that the C++ runtime supplies; nothing in this
/// project calls them, so they are declared only, in the manner of the extern declarations
/// beside them.
/// </summary>
internal partial class Module1
{
	internal static bool af;

	internal static bool UninitializationNeeded;

	internal static bool ah;

	internal static int AppDomainCount;

	internal static bool al;

	internal static uint __exit_list_size;

	internal unsafe static delegate*<void>* __onexitbegin_m;

	internal unsafe static delegate*<void>* __onexitend_m;

	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	internal static extern bool be();

	internal static extern bool bf();

	internal static extern void RunDefaultDomainInitialization();

	internal unsafe static extern void RunInitialization(LanguageSupport* languageSupport);

	internal static extern void LastDomainUnload();

	internal static extern void StoreSharedObject(object value);

	internal static extern object GetSharedObject();

	internal static extern void FreeSharedObject();

	internal static extern void _exit_callback();

	internal static extern void _app_exit_callback();
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initializing,
	__initialized
}

internal struct MessageHandle
{
	private int message;
}

internal struct _GUID
{
	private uint Data1;

	private ushort Data2;

	private ushort Data3;

	private unsafe fixed byte Data4[8];
}

internal struct _EXCEPTION_POINTERS
{
	private unsafe void* ExceptionRecord;

	private unsafe void* ContextRecord;
}

/// <summary>
/// The handle of a loaded library (the EFI header's HINSTANCE).
/// </summary>
public struct HINSTANCE__
{
	public int unused;
}

/// <summary>
/// The EFI header's FUNCTIONINFO: a function that a user library registers.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct tagFUNCTIONINFO
{
	public unsafe sbyte* lpstrName;

	public unsafe sbyte* lpstrParameters;

	public unsafe sbyte* lpstrDescription;

	public unsafe void* lpfnMyCFunction;

	public int returnType;

	public uint nArgs;

	public unsafe fixed int argTypes[10];
}
