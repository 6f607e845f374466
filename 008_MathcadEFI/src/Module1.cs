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
	/// FixedAddressValueType keeps each of these statics at one fixed address for the life of the
	/// app domain, so native code may hold pointers to them.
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
	/// This is the exit list for this app domain. Begin and end are stored encoded with
	/// EncodePointer, end equal to begin means the list is empty, and the size counts entries, not
	/// bytes.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static delegate*<void>* __onexitend_app_domain;

	[FixedAddressValueType]
	internal unsafe static void* SharedObjectHandle;

	[FixedAddressValueType]
	internal static int SharedObjectRefCount;

	/// <summary>
	/// A value passed through EncodePointer must come back through DecodePointer before use,
	/// because a raw read of an encoded pointer is not a usable address.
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

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern uint GetModuleFileNameW(HINSTANCE__* p0, char* p1, uint p2);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern HINSTANCE__* LoadLibraryW(char* p0);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern uint strlen(sbyte* p0);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* calloc(uint p0, uint p1);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void free(void* p0);

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int FreeLibrary(HINSTANCE__* p0);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* memcpy(void* p0, void* p1, uint p2);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal unsafe static extern void* _getFiberPtrId();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _amsg_exit(int p0);

	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	internal static extern void __security_init_cookie();

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void Sleep(uint p0);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal static extern void _cexit();

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	/// <summary>
	/// Returns false for null as well as for any entry that is not a TDouble.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsDouble(BaseEntry entry)
	{
		bool result = entry as TDouble != null;
		return result;
	}

	/// <summary>
	/// The wrappers below forward native callbacks to CEFIManager and turn its bool results into 1
	/// or 0 for native callers.
	/// </summary>
	internal unsafe static void* CreateUserFunction(HINSTANCE__* hInst, tagFUNCTIONINFO* pFuncInfo)
	{
		void* result = MathcadEFI.CEFIManager.CreateUserFunction(hInst, pFuncInfo);
		return result;
	}

	internal unsafe static int CreateUserErrorMessageTable(HINSTANCE__* hinstDLL, uint nErrorMessages, sbyte** ErrorMessageTable)
	{
		int result = (MathcadEFI.CEFIManager.CreateUserErrorMessageTable(hinstDLL, nErrorMessages, ErrorMessageTable) ? 1 : 0);
		return result;
	}

	internal unsafe static sbyte* MathcadAllocate(uint size)
	{
		sbyte* result = MathcadEFI.CEFIManager.MathcadAllocate(size);
		return result;
	}

	internal unsafe static void MathcadFree(sbyte* address)
	{
		MathcadEFI.CEFIManager.MathcadFree(address);
	}

	internal static int isUserInterrupted()
	{
		int result = (MathcadEFI.CEFIManager.isUserInterrupted() ? 1 : 0);
		return result;
	}

	/// <summary>
	/// uint.MaxValue means no DllMain call is in progress. Reasons 0 and 1 (process detach and
	/// attach) refuse managed code, and every other reason allows it.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanRunManagedCode()
	{
		bool inDllMain = __native_dllmain_reason != uint.MaxValue;
		if (!inDllMain)
		{
			return true;
		}
		bool attachingOrDetaching = __native_dllmain_reason == 1 || __native_dllmain_reason == 0;
		return !attachingOrDetaching;
	}

	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
	}

	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	[SecuritySafeCritical]
	internal unsafe static Guid FromGuid(_GUID* guid)
	{
		// Copies the native GUID field by field: a 4-byte value at offset 0, 2-byte values at
		// offsets 4 and 6, then the eight bytes at offsets 8 through 15 in order.
		Guid result = new Guid(*(uint*)guid, *(ushort*)((byte*)guid + 4), *(ushort*)((byte*)guid + 6), *((byte*)guid + 8), *((byte*)guid + 9), *((byte*)guid + 10), *((byte*)guid + 11), *((byte*)guid + 12), *((byte*)guid + 13), *((byte*)guid + 14), *((byte*)guid + 15));
		return result;
	}

	[SecuritySafeCritical]
	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	[SecuritySafeCritical]
	internal static bool NeedsInitialization()
	{
		return (be() && !af) || (bf() && !ah && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsUninitialization()
	{
		return ag;
	}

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
		// The message is set before the step it describes, so a failure in that step leaves this
		// text as the current message read by GetMessage.
		SetMessage((e*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		bi();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void InitializeUninitializer(LanguageSupport* languageSupport)
	{
		SetMessage((e*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		// DomainUnload is pushed onto the ModuleUninitializer stack, which invokes it on both
		// DomainUnload and ProcessExit.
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
		_exit_callback();
		af = false;
		// _cexit runs only when al is set. The startup state goes back to __uninitialized along
		// with it, and NeedsInitialization checks that state.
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
		// This handler can be reached twice, from DomainUnload and from ProcessExit. The exchange
		// lets only the first call made while Initialized is set run the body.
		if (Initialized != 0 && Interlocked.Exchange(ref Uninitialized, 1) == 0)
		{
			// ca runs only for the call that brings ai to zero, and only after the app exit
			// callbacks.
			bool isLast = Interlocked.Decrement(ref ai) == 0;
			RunAppExitCallbacks();
			if (isLast)
			{
				ca();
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
			// This is the same teardown as DomainUnload, used when loading fails after ai was
			// incremented.
			bool isLast = Interlocked.Decrement(ref ai) == 0;
			RunAppExitCallbacks();
			if (isLast)
			{
				ca();
			}
		}
		catch (Exception nestedException)
		{
			// A failure during cleanup is wrapped together with the original load failure so
			// neither is lost. The untyped catch covers non-Exception throws, which have no nested
			// exception to attach.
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
		AllocateMessageHandle((e*)languageSupport);
		return languageSupport;
	}

	[SecurityCritical]
	internal unsafe static void DestructLanguageSupport(LanguageSupport* languageSupport)
	{
		FreeMessageHandle((e*)languageSupport);
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal unsafe static void Initialize(LanguageSupport* languageSupport)
	{
		// flag records whether ai was incremented, so Cleanup only undoes an increment that
		// actually happened.
		bool flag = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetMessage((e*)languageSupport, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			// The increment sits in a finally block because a thread abort cannot interrupt it
			// there, so ai and flag always change together.
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref ai);
				flag = true;
			}
			bw(languageSupport);
		}
		catch (Exception ex)
		{
			if (flag)
			{
				Cleanup(languageSupport, ex);
			}
			// Every failure is rethrown as ModuleLoadException with the message last passed to
			// SetMessage. For example, it is "The C++ module failed to load.\n" if no later step
			// set its own text.
			ThrowModuleLoadException(GetMessage((e*)languageSupport), ex);
		}
		catch
		{
			if (flag)
			{
				Cleanup(languageSupport, null);
			}
			ThrowModuleLoadException(GetMessage((e*)languageSupport), null);
		}
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static e* AllocateMessageHandle(e* languageSupport)
	{
		// The handle starts with a null target, and its value is kept in the first int of the
		// struct. SetMessage, GetMessage and FreeMessageHandle all read it from there, so this
		// must run first.
		IntPtr value = (IntPtr)GCHandle.Alloc(null);
		*(int*)languageSupport = (int)value;
		return languageSupport;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void FreeMessageHandle(e* languageSupport)
	{
		// The slot is zeroed after freeing. A later Set or Get then converts IntPtr.Zero and
		// throws InvalidOperationException.
		IntPtr value = new IntPtr(*(int*)languageSupport);
		GCHandle handle = (GCHandle)value;
		handle.Free();
		*(int*)languageSupport = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static e* SetMessage(e* languageSupport, string message)
	{
		IntPtr value = new IntPtr(*(int*)languageSupport);
		GCHandle handle = (GCHandle)value;
		handle.Target = message;
		return languageSupport;
	}

	[SecuritySafeCritical]
	internal unsafe static string GetMessage(e* languageSupport)
	{
		IntPtr value = new IntPtr(*(int*)languageSupport);
		GCHandle handle = (GCHandle)value;
		// Returns null when no message has been set since the handle was allocated.
		return (string)handle.Target;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static ValueType GetSharedObjectHandle()
	{
		// Returns the boxed GCHandle, or null when no handle pointer is stored.
		if (SharedObjectHandle != null)
		{
			IntPtr value = new IntPtr(SharedObjectHandle);
			return (ValueType)GCHandle.FromIntPtr(value);
		}
		return null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SetSharedObject(object value)
	{
		SharedObjectHandle = null;
		cm(value);
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasSharedObject()
	{
		return cn() != null;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void AddSharedObjectReference()
	{
		// The first reference creates the object and restarts the count, so the first call leaves
		// the count at 1 and each later call adds 1.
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
		// co runs when the count drops to exactly 0, so each release must match one earlier add.
		SharedObjectRefCount--;
		if (SharedObjectRefCount == 0)
		{
			co();
		}
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AcquireSharedObject()
	{
		AddSharedObjectReference();
		// Reports whether a shared object exists after taking the reference.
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
		bool flag = true;
		int num = 0;
		// Returns 1 only when the shared object was acquired. Otherwise it returns 0 and leaves
		// aq, ar and ap untouched.
		if (AcquireSharedObject() == flag)
		{
			// The 128 bytes hold the 32 entries recorded in ap at 4 bytes each. Begin and end
			// start equal, so the list starts empty.
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			aq = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			ar = aq;
			ap = 32u;
			num = 1;
		}
		return num;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static int _initatexit_app_domain()
	{
		bool flag = true;
		// Unlike _initatexit_m, this returns 1 even when acquisition fails, leaving the exit list
		// pointers as they were.
		if (AcquireSharedObject() == flag)
		{
			IntPtr intPtr = Marshal.AllocHGlobal(128);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32u;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// Any type defined in this module yields the same module handle.
		Type typeFromHandle = typeof(ThisModule);
		return typeFromHandle.Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		// methodToken carries a metadata token, not an address. Only its low 32 bits are used, and
		// it is resolved within this module.
		IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
