/*
 * Startup and teardown support for a mixed native and managed module, plus thin entry points that
 * let native code reach CEFIManager. Initialize counts the application domain in AppDomainCount
 * and runs initialization. On failure it undoes that count through Cleanup, then throws a
 * ModuleLoadException whose text is the last stage message held in a GCHandle stored inside
 * LanguageSupport. DomainUnload, registered with ModuleUninitializer, does the same teardown once
 * per domain. A reference-counted shared object gates creation of the at-exit function lists,
 * which are allocated from HGlobal memory and kept as encoded pointers.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;
using SMath.Math.Numeric;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType keeps each of these static fields at one address, so native code can
	/// hold a pointer to it; Initialized and Uninitialized are used as 0 or 1 flags, and the Stage
	/// fields hold a Progress.State that the Reset methods return to NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static int Uninitialized;

	[FixedAddressValueType]
	internal static Progress.State Stage1State;

	[FixedAddressValueType]
	internal static bool IsDefaultDomain;

	[FixedAddressValueType]
	internal static Progress.State Stage2State;

	[FixedAddressValueType]
	internal static int Initialized;

	[FixedAddressValueType]
	internal static Progress.State Stage3State;

	[FixedAddressValueType]
	internal static Progress.State Stage4State;

	/// <summary>
	/// Capacity and begin and end pointers of the per-domain exit list, set by
	/// _initatexit_app_domain; the pointers are stored encoded.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	/// <summary>
	/// GetSharedObjectHandle tests SharedObjectHandle against null, and SharedObjectRefCount is
	/// changed by the add and release methods below.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* SharedObjectHandle;

	[FixedAddressValueType]
	internal static int SharedObjectRefCount;

	/// <summary>
	/// EncodePointer and DecodePointer are inverse Win32 calls, so a pointer stored encoded must be
	/// decoded before it is dereferenced.
	/// </summary>
	[DllImport("KERNEL32.dll")]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public unsafe static extern void* DecodePointer(void* Ptr);

	[DllImport("KERNEL32.dll")]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public unsafe static extern void* EncodePointer(void* Ptr);

	/// <summary>
	/// Writes up to size UTF-16 characters of the module path into fileName and returns the count
	/// written, or 0 on failure with the error kept for the last-error value.
	/// </summary>
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern uint GetModuleFileNameW(HINSTANCE__* module, char* fileName, uint size);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern HINSTANCE__* LoadLibraryW(char* fileName);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern uint strlen(sbyte* text);

	/// <summary>
	/// calloc zero-fills the block, so memory from MathcadAllocate starts as zeros.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* calloc(uint count, uint size);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void free(void* block);

	/// <summary>
	/// FreeLibrary returns nonzero on success; FreeLibraries does not look at the result.
	/// </summary>
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int FreeLibrary(HINSTANCE__* module);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* memcpy(void* destination, void* source, uint count);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* _getFiberPtrId();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _amsg_exit(int messageNumber);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern void __security_init_cookie();

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void Sleep(uint milliseconds);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _cexit();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	/// <summary>
	/// A null entry is not a TDouble, so it yields false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDouble(BaseEntry entry)
	{
		return entry is TDouble;
	}

	/// <summary>
	/// Entry points for native callers: each forwards to CEFIManager, and those returning int turn
	/// a bool result into 1 or 0.
	/// </summary>
	internal unsafe static void* CreateUserFunction(HINSTANCE__* hInst, tagFUNCTIONINFO* pFuncInfo)
	{
		return MathcadEFI.CEFIManager.CreateUserFunction(hInst, pFuncInfo);
	}

	internal unsafe static int CreateUserErrorMessageTable(HINSTANCE__* hinstDLL, uint nErrorMessages, sbyte** ErrorMessageTable)
	{
		return MathcadEFI.CEFIManager.CreateUserErrorMessageTable(hinstDLL, nErrorMessages, ErrorMessageTable) ? 1 : 0;
	}

	internal unsafe static sbyte* MathcadAllocate(uint size)
	{
		return MathcadEFI.CEFIManager.MathcadAllocate(size);
	}

	internal unsafe static void MathcadFree(sbyte* address)
	{
		MathcadEFI.CEFIManager.MathcadFree(address);
	}

	internal static int isUserInterrupted()
	{
		return MathcadEFI.CEFIManager.isUserInterrupted() ? 1 : 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanRunManagedCode()
	{
		// uint.MaxValue marks that no DllMain call is in progress. Inside DllMain, 1 and 0 are the
		// Windows process attach and detach reasons, where managed code must not run; any other
		// reason, such as 2 for thread attach, gives true.
		bool inDllMain = __native_dllmain_reason != uint.MaxValue;
		if (!inDllMain)
		{
			return true;
		}
		bool attachingOrDetaching = __native_dllmain_reason == 1 || __native_dllmain_reason == 0;
		return !attachingOrDetaching;
	}

	/// <summary>
	/// Used when cleanup after a load failure throws too; the first failure becomes InnerException
	/// and the second becomes NestedException.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException(ModuleLoadException.Nested, innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Handlers added here run newest first on domain unload or process exit.
	/// </summary>
	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[SecuritySafeCritical]
	internal unsafe static Guid FromGuid(_GUID* guid)
	{
		// Reads the native 16-byte GUID layout: a 4-byte field at offset 0, 2-byte fields at
		// offsets 4 and 6, then single bytes at offsets 8 through 15.
		return new Guid(*(uint*)guid, *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
	}

	[SecuritySafeCritical]
	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		// The cookie is not used and the result is always 0.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[SecuritySafeCritical]
	internal static bool NeedsInitialization()
	{
		// In the second alternative, the native startup state must also still be __uninitialized.
		return (be() && !af) || (bf() && !ah && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsUninitialization()
	{
		return UninitializationNeeded;
	}

	/// <summary>
	/// These resets return each flag or stage to its starting value: 0, false or NotStarted.
	/// </summary>
	internal static void ResetInitialized()
	{
		Initialized = 0;
	}

	internal static void ResetUninitialized()
	{
		Uninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		IsDefaultDomain = false;
	}

	internal static void ResetStage3State()
	{
		Stage3State = Progress.State.NotStarted;
	}

	internal static void ResetStage2State()
	{
		Stage2State = Progress.State.NotStarted;
	}

	internal static void ResetStage4State()
	{
		Stage4State = Progress.State.NotStarted;
	}

	internal static void ResetStage1State()
	{
		Stage1State = Progress.State.NotStarted;
	}

	[SecurityCritical]
	internal unsafe static void InitializeDefaultDomain(LanguageSupport* languageSupport)
	{
		// SetMessage replaces the handle's text first, so if the next call throws, GetMessage on
		// the same handle returns this stage's wording.
		SetMessage((MessageHandle*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		RunDefaultDomainInitialization();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void InitializeUninitializer(LanguageSupport* languageSupport)
	{
		SetMessage((MessageHandle*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		// Registering DomainUnload here means it runs on both domain unload and process exit.
		RegisterModuleUninitializer(DomainUnload);
	}

	[SecurityCritical]
	internal static void RunAppExitCallbacks()
	{
		_app_exit_callback();
	}

	[SecurityCritical]
	internal unsafe static int NativeExitCallback(void* cookie)
	{
		// _cexit and the reset of the native startup state happen only when al is set, and the
		// method returns 0 in every case.
		_exit_callback();
		af = false;
		if (al)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			al = false;
		}
		ah = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[PrePrepareMethod]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// The Exchange lets only the first call after initialization do the teardown; because the
		// handler is registered for both domain unload and process exit, a second call finds
		// Uninitialized already 1 and does nothing.
		if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
		{
			// LastDomainUnload runs only for the call that brings AppDomainCount to zero, and only
			// after the app exit callbacks.
			bool isLast = Interlocked.Decrement(ref AppDomainCount) == 0;
			RunAppExitCallbacks();
			if (isLast)
			{
				LastDomainUnload();
			}
		}
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void Cleanup(LanguageSupport* languageSupport, Exception innerException)
	{
		try
		{
			// This is the same teardown as DomainUnload, used when loading fails after AppDomainCount
			// was incremented.
			bool isLast = Interlocked.Decrement(ref AppDomainCount) == 0;
			RunAppExitCallbacks();
			if (isLast)
			{
				LastDomainUnload();
			}
		}
		catch (Exception nestedException)
		{
			// A failure during cleanup is wrapped together with the original load failure, so
			// neither is lost; a thrown object that is not an Exception gives a null nested
			// exception.
			ThrowNestedModuleLoadException(innerException, nestedException);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[SecurityCritical]
	internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
	{
		// The message handle must exist before SetMessage or GetMessage read the first four bytes
		// of languageSupport.
		AllocateMessageHandle((MessageHandle*)languageSupport);
		return languageSupport;
	}

	[SecurityCritical]
	internal unsafe static void DestructLanguageSupport(LanguageSupport* languageSupport)
	{
		// Frees the GCHandle made by ConstructLanguageSupport and zeroes its slot.
		FreeMessageHandle((MessageHandle*)languageSupport);
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void Initialize(LanguageSupport* languageSupport)
	{
		// incremented records whether AppDomainCount was incremented, so Cleanup only undoes an
		// increment that actually happened.
		bool incremented = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetMessage((MessageHandle*)languageSupport, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment sits in a finally block because a thread abort cannot interrupt it
			// there, so AppDomainCount and incremented always change together.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref AppDomainCount);
				incremented = true;
			}
			RunInitialization(languageSupport);
		}
		catch (Exception ex)
		{
			if (incremented)
			{
				Cleanup(languageSupport, ex);
			}
			// GetMessage returns the text stored by the most recent SetMessage on this handle, so
			// the thrown message names the last stage that recorded one.
			ThrowModuleLoadException(GetMessage((MessageHandle*)languageSupport), ex);
		}
		catch
		{
			if (incremented)
			{
				Cleanup(languageSupport, null);
			}
			ThrowModuleLoadException(GetMessage((MessageHandle*)languageSupport), null);
		}
	}

	/// <summary>
	/// Creates a GCHandle with no target and writes its value as a 32-bit int into the first four
	/// bytes of languageSupport; SetMessage, GetMessage and FreeMessageHandle read it back from
	/// there.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static MessageHandle* AllocateMessageHandle(MessageHandle* languageSupport)
	{
		*(int*)languageSupport = (int)(IntPtr)GCHandle.Alloc(null);
		return languageSupport;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeMessageHandle(MessageHandle* languageSupport)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)languageSupport);
		handle.Free();
		*(int*)languageSupport = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static MessageHandle* SetMessage(MessageHandle* languageSupport, string message)
	{
		// Rebuilds the GCHandle from the stored int; setting Target swaps the string without
		// making a new handle.
		GCHandle handle = (GCHandle)new IntPtr(*(int*)languageSupport);
		handle.Target = message;
		return languageSupport;
	}

	[SecuritySafeCritical]
	internal unsafe static string GetMessage(MessageHandle* languageSupport)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)languageSupport);
		return (string)handle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetSharedObjectHandle()
	{
		// Returns the stored handle boxed as a GCHandle, or null when none is stored.
		if (SharedObjectHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(SharedObjectHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetSharedObject(object value)
	{
		SharedObjectHandle = null;
		StoreSharedObject(value);
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasSharedObject()
	{
		return GetSharedObject() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AddSharedObjectReference()
	{
		// The first add creates the object and resets the count, so it leaves the count at 1; for
		// example, two adds give 2, and two matching releases bring it back to 0.
		if (!HasSharedObject())
		{
			SetSharedObject(new object());
			SharedObjectRefCount = 0;
		}
		SharedObjectRefCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseSharedObjectReference()
	{
		// FreeSharedObject runs when the count drops to exactly 0, so each release must match one
		// earlier add.
		SharedObjectRefCount--;
		if (SharedObjectRefCount == 0)
		{
			FreeSharedObject();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireSharedObject()
	{
		AddSharedObjectReference();
		// Reports whether a shared object exists after the add, which creates one when none is
		// found.
		return HasSharedObject();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseSharedObject()
	{
		ReleaseSharedObjectReference();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_m()
	{
		// Returns 1 only when the shared object was acquired. Otherwise it returns 0 and leaves
		// __onexitbegin_m, __onexitend_m and __exit_list_size untouched.
		if (AcquireSharedObject())
		{
			// The 128 bytes hold the 32 entries recorded in __exit_list_size at 4 bytes each.
			// Begin and end start equal, so the list starts empty.
			__onexitbegin_m = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size = 32u;
			return 1;
		}
		return 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when the shared object was not acquired, and
		// in that case it leaves the app-domain list fields as they were.
		if (AcquireSharedObject())
		{
			// Same layout as the module list: 128 bytes for 32 entries, begin equal to end, with
			// begin stored encoded.
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// ThisModule serves only to reach the module that contains this code.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		// The pointer value is read as a metadata method token in this module, and the result is
		// that method's native entry point.
		return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
	}
}
