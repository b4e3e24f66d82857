/*
 * Keeps a stack of EventHandler delegates and runs every one of them when the current AppDomain
 * unloads or the process exits. The static constructor creates the single instance, whose
 * constructor subscribes SingletonDomainUnload to both events. AddHandler pushes handlers and the
 * unload callback walks them, both holding the same static lock. Stack enumeration starts at the
 * top, so the handler added last runs first.
 */
namespace CrtImplementationDetails
{
internal class ModuleUninitializer : System.Collections.Stack
{
	[System.Security.SecuritySafeCritical]
	private ModuleUninitializer() {
		System.EventHandler handler = new System.EventHandler(SingletonDomainUnload);
		System.AppDomain.CurrentDomain.DomainUnload += handler;
		System.AppDomain.CurrentDomain.ProcessExit += handler;
	}

	[System.Security.SecurityCritical]
	[System.Runtime.ConstrainedExecution.PrePrepareMethod]
	private void SingletonDomainUnload(object source, System.EventArgs arguments) {
		bool lockTaken = false;
		try
		{
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			System.Threading.Monitor.Enter(@lock, ref lockTaken);
			foreach (System.EventHandler handler in this)
				handler(source, arguments);
		}
		finally
		{
			if (lockTaken)
				System.Threading.Monitor.Exit(@lock);
		}
	}

	private static object @lock;

	[System.Security.SecurityCritical]
	static ModuleUninitializer() {
		@lock = new object();
		_ModuleUninitializer = new ModuleUninitializer();
	}

	internal  static ModuleUninitializer _ModuleUninitializer;

	[System.Security.SecuritySafeCritical]
	internal void AddHandler(System.EventHandler handler) {
		bool lockTaken = false;
		try
		{
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
			System.Threading.Monitor.Enter(@lock, ref lockTaken);
			// Prepares the handler ahead of time so it can run inside the constrained region
			// during unload.
			System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
			Push(handler);
		}
		finally
		{
			if (lockTaken)
				System.Threading.Monitor.Exit(@lock);
		}
	}
}
}
