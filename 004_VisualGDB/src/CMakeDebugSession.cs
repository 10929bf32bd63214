/*
 * Connects the debugger to a CMake debugging backend over TCP, translates source paths between
 * their local and backend forms, and stores CMake breakpoints in the project's debug preferences.
 * CreateSession supplies a TcpConnection that retries connecting for about five seconds. Start
 * runs the base startup, raises Initialized and, when an initial command was given, sends it as an
 * Evaluate request. Dispose asks BreakpointsProvider for the current breakpoints, saves them only
 * if they differ from the stored set, and then disposes the launch context.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using VisualGDBExpressions;
using VisualGDBExtensibility.PersistentBreakpoints;
using System.Runtime.CompilerServices;
using VisualGDB.Backend.CMakeDebugger;
using VisualGDB.VisualGDBUserPreferences;
using System.IO;

internal partial class CMakeDebugSession : HldpDebugSession
{
	readonly string m_Host;
	readonly int m_Port;
	readonly DebugLaunchContext m_Session;
	readonly string m_InitialCommand;
	/// <summary>
	/// Holds the item returned for the initial Evaluate command; it is assigned only in Start and
	/// stays null when no initial command was given.
	/// </summary>
	IBreakpointItem m_InitialCommandResult;

	protected override HldpTransport CreateSession()
	{
		return new TcpConnection(m_Host, m_Port);
	}

	protected override bool ShouldBreakOnInitialStop()
	{
		// Both conditions must hold, so a session launched with an initial command runs that
		// command instead of breaking at the first stop, even when the setting is on.
		return AppHost.ActionRunner.Settings.CMake.InitialBreakForCMakeSessions && string.IsNullOrEmpty(m_InitialCommand);
	}

	public CMakeDebugSession(DebugLaunchContext session, string host, int port, string initialCommand)
	{
		m_Host = host;
		m_Port = port;
		m_Session = session;
		m_InitialCommand = initialCommand;
	}

	public override string GetPathString(RawSourceFilePath path)
	{
		return m_Session.CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(path.Path, m_Session.BuildEnv, m_Session.IsRemote, false);
	}

	public override DebugLanguageInfo Language3 => new DebugLanguageInfo("CMake", new Guid("0B2BFC6E-BEAA-47D9-9AF0-8207B55E6950"));

	public override RawSourceFilePath ToRawSourcePath(string path)
	{
		// Without valid remote build-host settings and without Cygwin cygdrive paths, backslashes
		// simply become slashes, e.g. "C:\src\a.cmake" becomes "C:/src/a.cmake", and a null path
		// stays null. In every other case the source-directory mapping translates the path.
		if (!RemoteHostSettings.IsValid(m_Session.BuildHost) && m_Session.CurrentSourceDirMapping.PathStyle != VisualGDBProjectHelpers.GDBPathStyle.CygwinCygdrive)
			return new RawSourceFilePath(path?.Replace('\\', '/'));

		return new RawSourceFilePath(m_Session.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, m_Session.BuildEnv, false));
	}

	public event Action Initialized;
	public event Func<CMakeBreakpoint[]> BreakpointsProvider;
	public event EventHandler<OutputEventArgs> OutputReceived;

	public override void Start()
	{
		base.Start();
		// Subscribers are notified after the base session has started, and before the initial
		// command is sent.
		Initialized?.Invoke();
		if (!string.IsNullOrEmpty(m_InitialCommand))
			m_InitialCommandResult = SendCommand(CommandKind.Evaluate, m_InitialCommand);
	}

	public override void Dispose()
	{
		base.Dispose();
		// Any failure while reading or saving preferences is swallowed, so m_Session.Dispose below
		// still runs.
		try
		{
			DebugPreferencesBase preferences = m_Session.Preferences.GetValue(true) as DebugPreferencesBase;
			if (preferences != null)
			{
				// A missing provider or a null result counts as no breakpoints. SequenceEqual
				// compares element by element in order, so a reordered list also counts as a
				// change and is saved.
				CMakeBreakpoint[] breakpoints = BreakpointsProvider?.Invoke() ?? new CMakeBreakpoint[0];
				if (!breakpoints.SequenceEqual(preferences.CMakeBreakpoints ?? new CMakeBreakpoint[0]))
				{
					preferences.CMakeBreakpoints = breakpoints;
					m_Session.Preferences.Save();
					m_Session.OnPreferencesSaved();
				}
			}
		}
		catch
		{
		}
		m_Session.Dispose();
	}

	public CMakeBreakpoint[] LoadBreakpoints()
	{
		// Passes false to GetValue, while Dispose passes true. The result is null when the
		// preferences are absent or are not a DebugPreferencesBase.
		return (m_Session.Preferences.GetValue(false) as DebugPreferencesBase)?.CMakeBreakpoints;
	}

	protected override void OnDebugMessage(int kind, string text)
	{
		OutputReceived?.Invoke(this, new OutputEventArgs { Text = text });
	}

	public IBreakpointItem SendCommand(CommandKind kind, string argument)
	{
		// Each command is wrapped in a CommandRequest and handed to CreateDomainBreakpoint, and
		// the item created there is returned to the caller.
		return CreateDomainBreakpoint(new CommandRequest { Kind = kind, Argument = argument });
	}

	class TcpConnection : HldpTransport, IDisposable
	{
		readonly TcpClient m_Client;

		public TcpConnection(string host, int port)
		{
			DateTime start = DateTime.Now;
			// Retries immediately, with no pause between attempts, until five seconds have passed
			// since the first try; after that the last connection exception is rethrown.
			for (;;)
			{
				try
				{
					m_Client = new TcpClient(host, port);
					break;
				}
				catch
				{
					if ((DateTime.Now - start).TotalSeconds < 5)
						continue;
					throw;
				}
			}
		}

		public void Dispose()
		{
			m_Client.Close();
		}

		public void Read(byte[] buffer, int count, int timeout)
		{
			// -1 (no limit) is passed as 0, the same infinite wait, which Mono's sockets accept.
			m_Client.ReceiveTimeout = Math.Max(timeout, 0);
			int total = 0;
			// Keeps reading until buffer.Length bytes have arrived or the stream returns no more
			// data; the total is then checked against count.
			while (total < buffer.Length)
			{
				int done = m_Client.GetStream().Read(buffer, total, buffer.Length - total);
				if (done <= 0)
					break;
				total += done;
			}

			if (total != count)
				throw new Exception(string.Format("Failed to read {0} bytes from socket", count));
		}

		public void Write(byte[] data)
		{
			m_Client.GetStream().Write(data, 0, data.Length);
		}
	}

	public class OutputEventArgs : EventArgs
	{
		public string Text;
	}
}
