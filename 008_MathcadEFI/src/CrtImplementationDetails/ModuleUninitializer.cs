/*
 * Keeps a stack of unload handlers and runs them when the application domain unloads or the
 * process exits. The single instance is built by the static constructor and subscribes
 * SingletonDomainUnload to both events, so a handler can be called twice and has to tolerate that.
 * AddHandler and the event callback share one lock. The stack enumerator yields newest first, so
 * handlers run in reverse order of registration, and the callback does not remove them.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails;

internal class ModuleUninitializer : Stack
{
	private static object @lock;

	internal static ModuleUninitializer _ModuleUninitializer;

	[SecuritySafeCritical]
	internal void AddHandler(EventHandler handler)
	{
		bool lockTaken = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			Monitor.Enter(@lock, ref lockTaken);
			// Prepares the delegate in advance so it can run inside the constrained region of
			// SingletonDomainUnload.
			RuntimeHelpers.PrepareDelegate(handler);
			Push(handler);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(@lock);
			}
		}
	}

	[SecurityCritical]
	static ModuleUninitializer()
	{
		// The lock is created before the instance, so it exists before any handler can be added.
		@lock = new object();
		_ModuleUninitializer = new ModuleUninitializer();
	}

	[SecuritySafeCritical]
	private ModuleUninitializer()
	{
		EventHandler eventHandler = SingletonDomainUnload;
		AppDomain.CurrentDomain.DomainUnload += eventHandler;
		AppDomain.CurrentDomain.ProcessExit += eventHandler;
	}

	[PrePrepareMethod]
	[SecurityCritical]
	private void SingletonDomainUnload(object source, EventArgs arguments)
	{
		bool lockTaken = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			Monitor.Enter(@lock, ref lockTaken);
			IEnumerator enumerator = GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					((EventHandler)enumerator.Current)(source, arguments);
				}
			}
			finally
			{
				if (enumerator is IDisposable disposable)
				{
					disposable.Dispose();
				}
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(@lock);
			}
		}
	}
}
