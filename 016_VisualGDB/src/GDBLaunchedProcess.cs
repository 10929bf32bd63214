using System.IO;
using System.Threading;
using VisualGDB;

/// <summary>
/// The process of a project launch (GDBDebugEngine.LaunchSuspended with the serialized launch
/// options): its session starts GDB the way the project's debug settings say.
/// </summary>
internal class GDBLaunchedProcess : DebugHostBase, ITestHost
{
	readonly GDBSessionLaunchOptions m_Options;

	public GDBLaunchedProcess(HostContext port, GDBSessionLaunchOptions options) : base(port)
	{
		m_Options = options;
		m_HostDescriptor = new ProcessIdentity(Path.GetFileNameWithoutExtension(options.MainSettingsFile?.SettingsFile ?? "GDB session"), 0);
	}

	/// <summary>
	/// GDB starts on a thread of its own; the session or the error comes to the callback there.
	/// </summary>
	public void BeginSession(ISessionCallback callback)
	{
		new Thread(() =>
		{
			DebugSessionWrapper session;
			try
			{
				session = DebugSessionWrapper.Launch(m_Options);
			}
			catch (System.Exception ex)
			{
				callback(null, ex);
				return;
			}
			callback(session, null);
		}) { IsBackground = true, Name = "GDB session start" }.Start();
	}
}
