using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using VisualGDB;
using VisualGDB.VSPackage;

/// <summary>
/// Hosts services shared by the package: settings, SSH sessions, timers, deferred startup actions
/// and exception logs.
/// </summary>
internal class ServiceHost : ProjectWizardComponent, IDisposable
{
	private readonly VisualGDBPackageCommon _package;
	private System.Windows.Forms.Timer _cleanupTimer;
	private readonly ServiceRegistry _storage;
	private readonly VisualGDBSettings _settings;
	private bool _isGuiTesting;
	private readonly UiDispatcher _uiInvoker;
	private int _sessionId;
	private readonly ConnectionPool _sshManager;
	private AddIn _addIn;
	private ReentrancyGuard _initGuard;
	private VisualGDB.Backend.TeamSettings.TeamSettingsEngine _timers;
	private List<Action> _deferredActions;
	private readonly DebugEventHub _eventHub;
	private readonly string _exceptionDumpDir;

	public ServiceRegistry Storage
	{
		get { return _storage; }
	}

	public ServiceHost(VisualGDBPackageCommon package, Size2 size, ServiceRegistry storage)
	{
		_settings = new VisualGDBSettings(true);
		UiDispatcher invoker = new PortableCrossThreadInvoker();
		invoker.SetLogger(Diagnostics2.Log);
		_uiInvoker = invoker;
		_initGuard = new ReentrancyGuard();
		_deferredActions = new List<Action>();
		_eventHub = new DebugEventHub();
		_storage = storage;
		// Any cross-thread GUI access reported here is logged to a file under the user data
		// directory.
		DpiAwareForm.ApartmentStateWarning = OnInvalidThreadAccess;
		_package = package;
		Timers = new VisualGDB.Backend.TeamSettings.TeamSettingsEngine(false, null);
		_sshManager = new ConnectionPool(SshSettingsStore.Default)
		{
			PtySettings = new FileSystemProvider.PtyTiming
			{
				MinimalDelay = Settings.Common.SSH.MinimalDelayBetweenPtyRequests,
				ExtraDelay = Settings.Common.SSH.ExtraPtyRequestDelay
			}
		};
		// SessionId is taken from the width of the size passed in; the height is not used.
		SessionId = size.Width;

		try
		{
			_cleanupTimer = new System.Windows.Forms.Timer();
			// Every 10 seconds (10000 ms) idle SSH sessions are cleaned up using the configured
			// timeout in minutes.
			_cleanupTimer.Interval = 10000;
			_cleanupTimer.Enabled = true;
			_cleanupTimer.Tick += OnCleanupTimerTick;
		}
		catch
		{
		}

		RegistryKey key = AppHost.OpenRegistryKey(true);
		if (key != null)
		{
			object guiTesting = key.GetValue("EnableGUITesting");
			// Only a DWORD value of exactly 1 turns GUI testing on; a string "1" or any other
			// number leaves it off.
			if (guiTesting is int && (int)guiTesting == 1)
				IsGuiTesting = true;

			_exceptionDumpDir = key.GetValue("AutoExceptionDumpDir") as string;
			// Exception logging is wired up only when a dump directory is set in the registry.
			if (ExceptionDumpDir != null)
			{
				AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
				AppHost.GUIService.MessageBoxes.ExceptionReportHook += OnExceptionReported;
			}
			key.Close();
		}
	}

	private void OnInvalidThreadAccess(object sender, StackTrace trace)
	{
		try
		{
			string directory = Path.Combine(AppHost.DataDirectory, "InvalidGUIThreadTraces");
			Directory.CreateDirectory(directory);
			string fileName = Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt");
			StringWriter writer = new StringWriter();
			writer.WriteLine(string.Format("Time: {0}\r\nVersion: {1}\r\nClass: {2}\r\nTrace:", DateTime.Now, PortableGUIService.ProductVersionString, sender.GetType().FullName));
			foreach (var frame in trace.GetFrames())
				writer.WriteLine("at " + frame.GetMethod().DeclaringType?.FullName + "." + frame.GetMethod().Name);
			File.WriteAllText(fileName, writer.ToString());
		}
		catch
		{
		}
	}

	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		Exception ex = e.ExceptionObject as Exception;
		if (ex != null)
			LogException(ex, ExceptionSource.Crash, "crash");
	}

	public void LogException(Exception ex, ExceptionSource source, string context)
	{
		try
		{
			string directory = ExceptionDumpDir;
			if (directory != null)
			{
				string details = Dravidor.GUI.WPF.Basics.BasicStatusMessage.GenerateExceptionReport(ex, PortableGUIService.ProductVersionString);
				// A named mutex serializes appends to Exceptions.txt across processes sharing the
				// directory.
				using (Mutex mutex = new Mutex(false, "{6DD93677-32FE-4E8C-BE54-DFDF4EB0B298}"))
				try
				{
					// The header carries the numeric ExceptionSource, the context and the product
					// version, followed by the formatted details.
					string text = string.Format("*** [{0}] EXCEPTION/{1} @{2} ||| {3}\r\n", DateTime.Now, (int)source, context, PortableGUIService.ProductVersionString) + details;
					mutex.WaitOne();
					Directory.CreateDirectory(directory);
					File.AppendAllText(Path.Combine(directory, "Exceptions.txt"), text);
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
		get { return _settings; }
	}

	public bool IsGuiTesting
	{
		get { return _isGuiTesting; }
		private set { _isGuiTesting = value; }
	}

	public UiDispatcher UiDispatcher
	{
		get { return _uiInvoker; }
	}

	public int SessionId
	{
		get { return _sessionId; }
		private set { _sessionId = value; }
	}

	public bool IsOnMainThread
	{
		get { return _package.IsThisMainThread; }
	}

	public ConnectionPool SshManager
	{
		get { return _sshManager; }
	}

	public DebugIntegration CurrentBackend
	{
		// Unlike GetBackend, this may run the lazy initialization.
		get { return GetServices(false)?.ConsoleFocusService; }
	}

	public DebugIntegration GetBackend()
	{
		return _addIn?.ConsoleFocusService;
	}

	/// <summary>
	/// The solution open in the IDE is reached through the add-in's DebugIntegration (created on
	/// first use from the main thread).
	/// </summary>
	public SettingsFileFilter ActiveSession => CurrentBackend;

	/// <summary>
	/// Creates the AddIn lazily on the first call from the main thread. Calls from other threads,
	/// or re-entrant calls during creation, get null.
	/// </summary>
	internal AddIn GetServices(bool throwOnError = false)
	{
		if (_addIn == null)
		{
			try
			{
				if (!IsOnMainThread)
					return null;

				EnvDTE.DTE dte = _package.GetService<EnvDTE.DTE, EnvDTE.DTE>();
				if (dte == null)
					throw new Exception("DTE is not available");

				using (ReentrancyGuard.Scope scope = _initGuard.Enter())
				{
					// A nested call during AddIn construction must not build a second instance.
					if (!scope.Acquired)
						return null;

					RegistryKey key = AppHost.OpenRegistryKey(true);
					Diagnostics2.Log.Info("Initializing " + PortableGUIService.ProductVersionString);

					object trackStack = key?.GetValue("TrackInitializationStack");
					key?.Close();
					// A positive DWORD logs the call stack that triggered initialization, to help
					// trace which caller started it.
					if (trackStack is int && (int)trackStack > 0)
					{
						foreach (var frame in new StackTrace().GetFrames())
							Diagnostics2.Log.Info("at " + frame.GetMethod().DeclaringType?.FullName + "." + frame.GetMethod().Name);
					}

					using (Diagnostics2.Log.Measure("Level 2 initialization", -1))
					{
						_addIn = new AddIn(dte, _package, this);
					}

					// Runs after the AddIn exists and before commands are refreshed, in the order
					// the actions were queued; one that throws is logged and the rest still run; the
					// list is then emptied.
					foreach (Action action in _deferredActions)
					{
						try
						{
							action?.Invoke();
						}
						catch (Exception ex)
						{
							Diagnostics2.Log.Error(ex, "failed to run a deferred action");
						}
					}
					_deferredActions.Clear();

					_addIn.OnCommandsReady();
					_package.CommandManager.DoNothing();
					AppHost.OnAddInCreated();
					// Timers start only after initialization succeeds.
					Timers.Start();
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to initialize add-in");
				// If creation threw, _addIn stays null, so a later call tries again.
				if (throwOnError)
					throw;
			}
		}
		return _addIn;
	}

	/// <summary>
	/// The team settings that the IDE's Manage Team Settings window edits; one engine for the
	/// package's lifetime, started (brought in step with the team folder) once the add-in is up.
	/// </summary>
	public VisualGDB.Backend.TeamSettings.TeamSettingsEngine TeamSettings => Timers;

	/// <summary>
	/// Reports written while the IDE debugs (profiling runs) are shown by the add-in's debug
	/// session handler; null before the add-in exists.
	/// </summary>
	public IProjectReportViewer ReportViewer => GetServices(false)?.ConsoleFocusService?.debugSession;

	public IDebugSessionHandler Platform
	{
		get { return GetServices(false)?.ConsoleFocusService?.debugSession; }
	}

	public VisualGDB.Backend.TeamSettings.TeamSettingsEngine Timers
	{
		get { return _timers; }
		private set { _timers = value; }
	}

	public bool IsRemoteHost
	{
		get { return false; }
	}

	public void RaiseNotification(PaneWriteTarget target, string text, bool activate)
	{
		_addIn?.ConsoleFocusService.WritePane(target, text, activate);
	}

	public TResult RunItemized<TResult>(ItemizedAction<TResult> operation, string description, ErrorHandler preparator, params string[] arguments)
	{
		TResult result = default(TResult);
		// Runs inside the backend's progress host when one accepts the operation; otherwise it
		// falls back to a progress window on the GUI thread, where preparator sees its errors.
		if (CurrentBackend?.ProgressReporter?.RunItemizedOperation(reporter => result = operation(reporter), description, arguments) ?? false)
			return result;

		return AppHost.Invoke(() => VisualGDB.Common_GUI.WPF.ItemizedProgressWindow.RunAction(operation, description, description, preparator, 0, arguments));
	}

	public void RunOnGuiThread(string message)
	{
		AppHost.BeginInvoke(() => ErrorReporter.ShowError(message));
	}

	/// <summary>
	/// Actions that TryDeferAction queued and that wait for the add-in to be created.
	/// </summary>
	public bool HasPendingActions => _addIn == null && _deferredActions.Count > 0;

	public bool TryDeferAction(Action action)
	{
		// Once the AddIn exists, the action is not queued and the caller is expected to run it
		// directly; null actions are rejected.
		if (_addIn != null || action == null)
			return false;
		_deferredActions.Add(action);
		return true;
	}

	public event EventHandler Changed;

	public void Dispose()
	{
		// Subscribers are notified before the AddIn and timers are disposed.
		Changed?.Invoke(this, EventArgs.Empty);
		_cleanupTimer?.Stop();
		_cleanupTimer?.Dispose();
		AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
		_addIn?.Dispose();
		Timers?.Dispose();
		_sshManager.Dispose();
		if (ExceptionDumpDir != null)
			AppHost.GUIService.MessageBoxes.ExceptionReportHook -= OnExceptionReported;
	}

	/// <summary>
	/// The IDE can ask its user, so actions run through this host are interactive.
	/// </summary>
	public bool IsInteractive => true;

	public bool CanDownloadToolchains => true;

	public ConnectionPool Connections => _sshManager;

	RemoteHostServices _remote;

	/// <summary>
	/// Over the same pool as Connections, made on first use.
	/// </summary>
	public RemoteHostServices Remote => _remote ?? (_remote = new RemoteHostServices(_sshManager));

	/// <summary>
	/// The add-in's live-watch engine is not joined to the program's live-watch host yet: a
	/// session that asks for it is told that this host has none.
	/// </summary>
	public ILiveWatchHost LiveWatch => null;

	public EmbeddedDebugExtensions Current { get; } = new IdeEmbeddedDebugExtensions();

	/// <summary>
	/// No GDB commands of the IDE are declared in any part for a test run to register.
	/// </summary>
	public IGdbCommandExtensions Instance => null;

	/// <summary>
	/// The vendor SDK managers (PicoSDK, NRFConnect), as in the program's other GUI host.
	/// </summary>
	public IVendorToolsProvider VendorTools { get; } = new VendorToolsProvider();

	public ExternalConfiguratorRegistry ExternalConfigurators { get; } = new ExternalConfiguratorRegistry();

	public DebuggingDriverLoader DriverLoader { get; } = new DebuggingDriverLoader();

	SettingsStores _stores;

	public SettingsStores Stores => _stores ?? (_stores = new SettingsStores(_sshManager.SshSettingsStore));

	/// <summary>
	/// The solution is reached through the add-in's IDE integration; null until the add-in is created.
	/// </summary>
	public ISolutionManager SolutionManager => _addIn?.ConsoleFocusService;

	public void Log(string msg)
	{
		Diagnostics2.Log.Info(msg);
	}

	public void LogError(Exception ex, string diagnosticMessage)
	{
		Diagnostics2.Log.Error(ex, diagnosticMessage);
	}

	public VisualGDB.Backend.AdvancedBuildLogs.IBuildLogRequest GetChannel(BuildLogContext key)
	{
		return _addIn?.projectLoadHandler.StartBuild(key);
	}

	public string GetConfigPath()
	{
		return AppHost.DataDirectory;
	}

	public DebugEventHub EventHub
	{
		get { return _eventHub; }
	}

	public string ExceptionDumpDir
	{
		get { return _exceptionDumpDir; }
	}

	private void OnCleanupTimerTick(object sender, EventArgs e)
	{
		SshManager.CleanupIdleSessions(Settings.Common.SSH.SSHSessionCleanupTimeoutMinutes);
	}

	private void OnExceptionReported(Exception ex)
	{
		LogException(ex, ExceptionSource.GuiReport, "reported from GUI");
	}

	/// <summary>
	/// The major version of the IDE, from its automation object's version ("17.0" gives 17); 0 until
	/// the add-in has started.
	/// </summary>
	public int IdeVersion
	{
		get
		{
			string version = _addIn?.Dte2?.Version;
			int major;
			return version != null && int.TryParse(KeyValueSplitter.GetPrefix(version, '.', null), out major) ? major : 0;
		}
	}

	public struct Size2
	{
		public int Width;
		public int Height;

		public Size2(int width, int height)
		{
			Width = width;
			Height = height;
		}
	}
}
