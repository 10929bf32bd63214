/*
 * Central service object for the extension. It holds shared settings, the UI dispatcher, the SSH
 * host pool and the process launcher, and creates the IDE command set lazily on first use from the
 * main thread. Callers that arrive earlier can queue actions, which run once the command set
 * exists. ProjectManager and ActiveDebugger go through Initialize and can trigger it, while
 * FindProjectManager, Notify and ResolveService only use a command set that already exists. When a
 * dump directory is set in the registry, unhandled and GUI-reported exceptions are appended to a
 * shared log file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EnvDTE;
using Microsoft.Win32;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using VisualGDB;
using VisualGDB.VSPackage;

class VisualGDBAddInService : AddInServiceBase, IDisposable
{
	readonly VisualGDBPackageCommon package;
	System.Windows.Forms.Timer cleanupTimer;
	readonly ServiceProviderSet services;
	readonly VisualGDBSettings settings = new VisualGDBSettings(true);
	readonly UiDispatcher dispatcher;
	readonly HostSettings sshPool;
	IdeCommandSet commandSet;
	/// <summary>
	/// Guards Initialize against re-entry; a lease that is not acquired makes the nested call
	/// return null.
	/// </summary>
	readonly InitializationGate initializationGate = new InitializationGate();
	/// <summary>
	/// Actions queued before initialization; they run once, in order, right after the command set
	/// is created, and the list is then cleared.
	/// </summary>
	readonly List<Action> pendingActions = new List<Action>();
	readonly ComponentRegistry componentRegistry = new ComponentRegistry();
	readonly string autoExceptionDumpDir;

	public ServiceProviderSet Services
	{
		get { return services; }
	}

	public VisualGDBAddInService(VisualGDBPackageCommon package, DelayPair delays, ServiceProviderSet services)
	{
		PortableCrossThreadInvoker invoker = new PortableCrossThreadInvoker();
		((UiDispatcher)invoker).SetMode((DispatchMode)Diagnostics2.DispatchModeSetting);
		dispatcher = invoker;
		this.services = services;
		SdkSetupAction.InvalidThreadAccessHandler = ReportInvalidThreadAccess;
		this.package = package;
		ProcessLauncher = new ProcessRunner(false, null);
		sshPool = new HostSettings(false, Settings.Common.Debug.EnableControllingTerminalWorkaround, false)
		{
			PtyTiming = new SshSettings.PtyRequestTiming
			{
				MinimalDelay = Settings.Common.SSH.MinimalDelayBetweenPtyRequests,
				ExtraDelay = Settings.Common.SSH.ExtraPtyRequestDelay
			}
		};
		SessionCount = delays.FirstValue;

		try
		{
			cleanupTimer = new System.Windows.Forms.Timer();
			// Every 10 s the SSH pool drops sessions that have been idle longer than the
			// configured timeout in minutes.
			cleanupTimer.Interval = 10000;
			cleanupTimer.Enabled = true;
			cleanupTimer.Tick += OnCleanupTimerTick;
		}
		catch
		{
		}

		RegistryKey key = ExtensionHost.OpenSettingsKey(true);
		if (key != null)
		{
			object value = key.GetValue("EnableGUITesting");
			// GUI testing is enabled only when the value is stored as the integer 1; any other
			// value or type leaves it off.
			if (value is int intValue && intValue == 1)
				GuiTestingEnabled = true;

			autoExceptionDumpDir = key.GetValue("AutoExceptionDumpDir") as string;
			// Exception hooks are installed only when the dump directory is set, and Dispose
			// removes them under the same condition.
			if (AutoExceptionDumpDir != null)
			{
				AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
				ExtensionHost.GetPortableGui().MessageBoxes.ExceptionReportHook += OnExceptionReported;
			}
			key.Close();
		}
	}

	void ReportInvalidThreadAccess(object sender, StackTrace trace)
	{
		try
		{
			string dir = Path.Combine(ExtensionHost.GetDiagnosticsDirectory(), "InvalidGUIThreadTraces");
			Directory.CreateDirectory(dir);
			// File names have one-second resolution, so two reports in the same second write to
			// the same file and the later one remains.
			string fileName = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt");
			StringWriter writer = new StringWriter();
			writer.WriteLine(string.Format("Time: {0}\r\nVersion: {1}\r\nClass: {2}\r\nTrace:", DateTime.Now, PortableGUIService.ProductVersionString, sender.GetType().FullName));
			foreach (StackFrame frame in trace.GetFrames())
				writer.WriteLine("at " + frame.GetMethod().DeclaringType?.FullName + "." + frame.GetMethod().Name);
			File.WriteAllText(fileName, writer.ToString());
		}
		catch
		{
		}
	}

	void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		Exception ex = e.ExceptionObject as Exception;
		if (ex != null)
			LogException(ex, LogSeverity.Fatal, "crash");
	}

	public void LogException(Exception ex, LogSeverity severity, string context)
	{
		// Any failure while logging is swallowed, so reporting an exception never throws.
		try
		{
			string dir = AutoExceptionDumpDir;
			if (dir != null)
			{
				string details = ExceptionFormatter.Format(ex, PortableGUIService.ProductVersionString);
				// The named mutex serializes appends from every process that opens the same name,
				// so entries written at the same time do not interleave.
				using (Mutex mutex = new Mutex(false, "{6DD93677-32FE-4E8C-BE54-DFDF4EB0B298}"))
				try
				{
					// Each entry starts with a marker line holding the time, the numeric severity,
					// the context and the product version, followed by the formatted exception.
					string entry = string.Format("*** [{0}] EXCEPTION/{1} @{2} ||| {3}\r\n", DateTime.Now, (int)severity, context, PortableGUIService.ProductVersionString) + details;
					mutex.WaitOne();
					Directory.CreateDirectory(dir);
					File.AppendAllText(Path.Combine(dir, "Exceptions.txt"), entry);
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}
		catch
		{
		}
	}

	public VisualGDBSettings Settings
	{
		get { return settings; }
	}

	public bool GuiTestingEnabled { get; private set; }

	public UiDispatcher Dispatcher
	{
		get { return dispatcher; }
	}

	public int SessionCount { get; private set; }

	public bool IsMainThread
	{
		get { return package.IsThisMainThread; }
	}

	public HostSettings SshPool
	{
		get { return sshPool; }
	}

	public ComponentBase ProjectManager
	{
		get { return Initialize(false)?.CommandRouter; }
	}

	public ComponentBase FindProjectManager()
	{
		return commandSet?.CommandRouter;
	}

	internal IdeCommandSet Initialize(bool throwOnError = false)
	{
		if (commandSet == null)
		{
			try
			{
				// Off the main thread nothing is attempted and null is returned; a later call from
				// the main thread can still initialize.
				if (!IsMainThread)
					return null;

				DTE dte = package.GetService<DTE, DTE>();
				if (dte == null)
					throw new Exception("DTE is not available");

				using (InitializationGate.GateLease lease = initializationGate.Enter())
				{
					if (!lease.Acquired)
						return null;

					RegistryKey key = ExtensionHost.OpenSettingsKey(true);
					Diagnostics2.Log.Info("Initializing " + PortableGUIService.ProductVersionString);

					object trackValue = key?.GetValue("TrackInitializationStack");
					key?.Close();
					// A positive integer TrackInitializationStack value logs the call stack that
					// triggered initialization.
					if (trackValue is int depth && depth > 0)
					{
						foreach (StackFrame frame in new StackTrace().GetFrames())
							Diagnostics2.Log.Info("at " + frame.GetMethod().DeclaringType?.FullName + "." + frame.GetMethod().Name);
					}

					using (Diagnostics2.Log.Measure("Level 2 initialization", -1))
					{
						commandSet = new IdeCommandSet(dte, package, this);
					}

					// Queued actions run after the command set exists but before its command
					// handlers are initialized.
					foreach (Action action in pendingActions)
						action?.Invoke();
					pendingActions.Clear();

					commandSet.InitializeCommandHandlers();
					package.CommandManager.Refresh();
					ExtensionHost.OnAddInInitialized();
					ProcessLauncher.Start();
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and rethrown only on request. If the failure came before the
				// command set was assigned, it stays null and the next call tries again.
				Diagnostics2.Log.Error(ex, "failed to initialize add-in");
				if (throwOnError)
					throw;
			}
		}
		return commandSet;
	}

	public DebugHandlerBase ActiveDebugger
	{
		get { return Initialize(false)?.CommandRouter?.sessionHolder; }
	}

	public ProcessRunner ProcessLauncher { get; private set; }

	public bool IsLegacyMode
	{
		get { return false; }
	}

	public void Notify(OutputTarget target, string text, bool activate)
	{
		commandSet?.CommandRouter.WriteToPane(target, text, activate);
	}

	public TResult RunItemized<TResult>(ItemizedAction<TResult> action, string operationName, ItemizedOptions options, params string[] arguments)
	{
		TResult result = default(TResult);
		// The project manager's runner is tried first, which may itself trigger initialization. If
		// it is unavailable or returns false, the action runs through ItemizedRunner via
		// ExtensionHost.Invoke instead.
		if (ProjectManager?.GetItemizedRunner()?.RunItemizedOperation(reporter => result = action(reporter), operationName, options.Flags, arguments) ?? false)
			return result;

		return ExtensionHost.Invoke(() => ItemizedRunner.Run(ExtensionHost.GetPortableGui(), action, operationName, options, arguments));
	}

	public void LogMessage(string message)
	{
		ExtensionHost.RunAsync(() => Dialogs2.LogMessage(message));
	}

	public bool QueueUntilInitialized(Action action)
	{
		// Returns false when the command set already exists or the action is null, meaning nothing
		// was queued.
		if (commandSet != null || action == null)
			return false;

		pendingActions.Add(action);
		return true;
	}

	public event EventHandler Disposing;

	public void Dispose()
	{
		// Subscribers are notified before the command set, process launcher and timer are
		// disposed.
		Disposing?.Invoke(this, EventArgs.Empty);
		commandSet?.Dispose();
		ProcessLauncher?.Dispose();
		cleanupTimer?.Dispose();
		if (AutoExceptionDumpDir != null)
		{
			AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
			ExtensionHost.GetPortableGui().MessageBoxes.ExceptionReportHook -= OnExceptionReported;
		}
	}

	public WatchHandle ResolveService(WatchRequest request)
	{
		return commandSet?.ProjectLoadNotifier.Resolve(request);
	}

	public string GetUserDataFolder()
	{
		return ExtensionHost.GetUserDataDirectory();
	}

	public ComponentRegistry CommandRegistry
	{
		get { return componentRegistry; }
	}

	public string AutoExceptionDumpDir
	{
		get { return autoExceptionDumpDir; }
	}

	void OnCleanupTimerTick(object sender, EventArgs e)
	{
		SshPool.CleanupIdleSessions(Settings.Common.SSH.SSHSessionCleanupTimeoutMinutes);
	}

	void OnExceptionReported(Exception ex)
	{
		LogException(ex, LogSeverity.Warning, "reported from GUI");
	}

	public struct DelayPair
	{
		public int FirstValue;
		public int SecondValue;

		public DelayPair(int firstValue, int secondValue)
		{
			FirstValue = firstValue;
			SecondValue = secondValue;
		}
	}
}
