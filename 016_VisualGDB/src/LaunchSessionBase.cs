using System;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

/// <summary>
/// A process that the IDE side launches a GDB session for itself (attaching to a process of a
/// remote host): the derived class names the program and builds the launch options; the session
/// starts from them when the engine attaches (ITestHost.BeginSession), and the options'
/// BeforeLaunch gets GDB's session before the program is started.
/// </summary>
internal abstract class LaunchSessionBase : DebugHostBase, ITestHost
{
	protected LaunchSessionBase(HostContext port) : base(port)
	{
	}

	/// <summary>
	/// The name of what is debugged (the project or the program).
	/// </summary>
	protected abstract string ProjectName { get; }

	public abstract string ExecutablePath { get; }

	/// <summary>
	/// The name shown for the process; null shows ProjectName.
	/// </summary>
	public abstract string DisplayName { get; }

	public abstract SessionLaunchContext CreateLaunchOptions();

	protected override string HostName => DisplayName ?? ProjectName;

	public override int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
	{
		if (gnType == enum_GETNAME_TYPE.GN_FILENAME && ExecutablePath != null)
		{
			pbstrName = ExecutablePath;
			return VSConstants.S_OK;
		}

		return base.GetName(gnType, out pbstrName);
	}

	/// <summary>
	/// GDB starts on a thread of its own; the session or the error comes to the callback there.
	/// </summary>
	public void BeginSession(ISessionCallback callback)
	{
		new Thread(() =>
		{
			DebugSessionWrapper session = null;
			try
			{
				var options = CreateLaunchOptions();
				session = DebugSessionWrapper.Launch(options);
				options.BeforeLaunch?.Invoke(session.Session);
			}
			catch (Exception ex)
			{
				session?.Dispose();
				callback(null, ex);
				return;
			}
			callback(session, null);
		}) { IsBackground = true, Name = "GDB session start" }.Start();
	}
}
