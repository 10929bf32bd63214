/*
 * Hosts the add-in's long-lived services: the constructor builds a cross-thread invoker, a logger
 * and an SSH request throttle, and starts a 10-second timer that asks the throttle to clean up
 * sessions. It also reads a key from ExtensibilityHelper.z3(true) that can turn on GUI testing and
 * crash logging. The heavier AddInServices object is built lazily by EnsureInitialized, only on
 * the main thread and behind an InitializationGate. Actions queued before that run once, right
 * after construction, and most accessors return null until then. Dispose raises Disposed, then
 * tears down the timer, the exception hooks, the services and the logger.
 */
using Dravidor.GUI.Portable.moq;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDBExtensibility;
using VisualGDB.Backend;
using System.Threading;
using VisualGDB.Backend.ConfigurableMacros;
using VisualGDB.Backend.VariableValues;
using VisualGDB.Backend.Lexers.Types;
using VisualGDB.GUI.Portable.DebugSessionManagement;
using VisualGDB.VSPackage;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using Dravidor.GUI.Portable.Commands;
using Dravidor.GUI.Portable;
using VisualGDB.Backend.EmbeddedModelManagement;
using VisualGDB.Backend.AndroidDevices;
using VisualGDB.Backend.Lexers;
using VisualGDB.Backend.ObjectFiles;
using VisualGDB.Addin.WPFShortcuts;
using Microsoft.VisualStudio.TextManager.Interop;
using VisualGDBExtensibility.MakeExtensions;
using VisualGDB.AndroidDevices;
using System.Diagnostics;
using VisualGDB.Backend.Preferences;
using Dravidor.GUI.Portable.Legacy;
using System.Windows.Forms;

internal class AddInHost : fl3, IDisposable
{
	private readonly VisualGDB.VSPackage.VisualGDBPackageCommon package;
	/// <summary>
	/// Fires CleanupGDBSessionCache every 10 seconds; stays null if its construction threw, which
	/// Dispose tolerates through the null-conditional calls.
	/// </summary>
	private System.Windows.Forms.Timer cleanupTimer;//SessionCacheCleanup
	private readonly ServiceRegistry serviceRegistry;

	public ServiceRegistry ServiceProvider { get { return serviceRegistry; } }

	/// <summary>
	/// Settings is initialized before this body runs, so the throttle setup below can read it.
	/// RetryCount takes createVsTool.First, and the third argument becomes the service registry.
	/// </summary>
	public AddInHost(VisualGDBPackageCommon p, IntPair createVsTool, ServiceRegistry MessageBoxes)
	{
		var invoker = new Dravidor.GUI.Portable.PortableCrossThreadInvoker();
		((CommandInvoker)invoker).d1((IDebugLogger)Log.s1);
		Invoker = invoker;
		serviceRegistry = MessageBoxes;
		// Routes the StackTrace callback from DialogBase to UpdateExceptionReportExceptionObject,
		// which writes a trace file.
		DialogBase.h = UpdateExceptionReportExceptionObject;
		this.package = p;
		Logger = new AddInLogger(false, (rl2)null);
		SshRequestThrottle = new aa(false, Settings.Common.Debug.EnableControllingTerminalWorkaround, false) { c1 = new d7.q2() { c = Settings.Common.SSH.MinimalDelayBetweenPtyRequests, a = Settings.Common.SSH.ExtraPtyRequestDelay } };

		RetryCount = createVsTool.First;
		// Any failure creating the timer is swallowed, so session cleanup simply does not run.
		try
		{
			cleanupTimer = new System.Windows.Forms.Timer();
			cleanupTimer.Interval = 10 * 1000;
			cleanupTimer.Enabled = true;
			cleanupTimer.Tick += new EventHandler(CleanupGDBSessionCache);
		}
		catch { }

		var rk = ExtensibilityHelper.z3(true);
		if (rk != null)
		{
			// Only an int value of exactly 1 enables GUI testing; a missing value, a string or any
			// other number leaves it false.
			if (rk.GetValue("EnableGUITesting") is int val && val == 1)
				IsGuiTestingEnabled = true;
			// The same value later serves as CrashDumpDirectory, so when it is absent neither hook
			// is attached and LogException writes nothing.
			_exceptionDumpDir = rk.GetValue("AutoExceptionDumpDir") as string;
			if (_exceptionDumpDir != null)
			{
				AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.OnUnhandledException);
				ExtensibilityHelper.u2().MessageBoxes.ExceptionReportHook += ReportGUIException;
			}
			rk.Close();
		}
	}

	/// <summary>
	/// Writes one file per call, named by the current time to the second, so two reports in the
	/// same second overwrite each other. Any I/O error is ignored.
	/// </summary>
	void UpdateExceptionReportExceptionObject(object sender, System.Diagnostics.StackTrace stack)
	{
		try
		{
			var dir = Path.Combine(ExtensibilityHelper.h4(), "InvalidGUIThreadTraces");
			Directory.CreateDirectory(dir);
			var fileName = Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt");
			var w = new System.IO.StringWriter();
			w.WriteLine($"Time: {DateTime.Now}\r\nVersion: {Dravidor.GUI.Portable.Services.PortableGUIService.ProductVersionString}\r\nClass: {sender.GetType().FullName}" + "\r\nTrace:");
			// DeclaringType can be null, in which case the line reads "at ." followed by the
			// method name.
			foreach (var method in stack.GetFrames())
				w.WriteLine("at " + method.GetMethod().DeclaringType?.FullName + "." + method.GetMethod().Name);
			File.WriteAllText(fileName, w.ToString());
		}
		catch { }
	}

	/// <summary>
	/// Thrown objects that are not Exception instances are not logged.
	/// </summary>
	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		if (e.ExceptionObject is Exception)
			this.LogException((Exception)e.ExceptionObject, ViewMode.Expanded, "crash");
	}

	/// <summary>
	/// Appends a header line holding time, numeric mode, context and product version, followed by
	/// the report from wg3.k, to Exceptions.txt in CrashDumpDirectory. Errors are swallowed.
	/// </summary>
	public void LogException(Exception exception, ViewMode mode, string context)
	{
		try
		{
			string dir = CrashDumpDirectory;
			if (dir != null)
			{
				string report = wg3.k(exception, Dravidor.GUI.Portable.Services.PortableGUIService.ProductVersionString);
				// A named mutex is visible system-wide, so every writer using this name takes
				// turns appending to the shared file.
				using (var mutex = new Mutex(false, "{6DD93677-32FE-4E8C-BE54-DFDF4EB0B298}"))
				try
				{
					string text = string.Format("*** [{0}] EXCEPTION/{1} @{2} ||| {3}\r\n", DateTime.Now, (int)mode, context, Dravidor.GUI.Portable.Services.PortableGUIService.ProductVersionString) + report;
					mutex.WaitOne();
					Directory.CreateDirectory(dir);
					File.AppendAllText(Path.Combine(dir, "Exceptions.txt"), text);
				}
				finally
				{
					mutex.ReleaseMutex();
				}
			}
		}
		catch { }
	}

	public bool IsOnMainThread { get { return package.IsThisMainThread; } }

	public bool IsGuiTestingEnabled { get; private set; }

	public VisualGDB.VisualGDBSettings Settings { get; } = new VisualGDB.VisualGDBSettings(true);

	public CommandInvoker Invoker { get; }

	public int RetryCount { get; private set; }

	#region Current level 2 instance
	InitializationGate initializationGate = new InitializationGate();
/// <summary>
/// Reading this property triggers initialization, whereas GetActiveService only reads the cached
/// services.
/// </summary>
public mu3 ActiveAddInService { get { return EnsureInitialized(false)?.o; } }

	public mu3 GetActiveService()
	{
		return this.services?.o;
	}
	List<Action> pendingActions = new List<Action>();

	/// <summary>
	/// Returns the cached services, or null when called off the main thread or when the gate's
	/// token reports a false a. A missing DTE or a failure is logged and rethrown only when
	/// throwOnError is set. Services are assigned before the follow-up steps run, so if a step
	/// fails, the object is still returned and later calls skip those steps.
	/// </summary>
	internal AddInServices EnsureInitialized(bool throwOnError = false)
	{
		if (this.services != null)
			return services;
		try
		{
			if (!IsOnMainThread)
				return null;
			var LI = package.GetService<EnvDTE.DTE, EnvDTE.DTE>();
			if (LI == null)
				throw new System.Exception("DTE is not available");

			using (var m = initializationGate.c())
			{
				if (!m.a)
					return null;
				Log.p1.l("Initializing " + Dravidor.GUI.Portable.Services.PortableGUIService.ProductVersionString);
				// Logs the calling stack only when TrackInitializationStack is a positive int.
				if (ExtensibilityHelper.z3(true)?.GetValue("TrackInitializationStack") is int stackTrack && stackTrack > 0)
					foreach (var method in new System.Diagnostics.StackTrace().GetFrames())
						Log.p1.l("at " + method.GetMethod().DeclaringType?.FullName + "." + method.GetMethod().Name);


				using (Log.p1.f("Level 2 initialization", -1))
				{
					services = new AddInServices(LI, package, this);
				}
				// These are the actions accepted by QueueUntilInitialized, each run once and then
				// discarded.
				foreach (var i in pendingActions)
					i?.Invoke();
				pendingActions.Clear();
				services.q1();
				package.CommandManager.r1();
				ExtensibilityHelper.e3();
				Logger.z1();
			}
		}
		catch (Exception ex)
		{
			Log.p1.j(ex, "failed to initialize add-in");
			if (throwOnError)
				throw;
		}
		return services;
	}
	AddInServices services;

	#endregion

	#region Current level 3 instance
	public vq1 p1 { get { return EnsureInitialized(false)?.o?.z1; } }
	#endregion

	public AddInLogger Logger { get; private set; }
	public bool IsTracingEnabled { get { return false; } }

	/// <summary>
	/// Before initialization the entry is dropped.
	/// </summary>
	public void ForwardLogEntry(wq3 entry, string text, bool flag)
	{
		this.services?.o.l(entry, text, flag);
	}

	/// <summary>
	/// Tries the active service's itemized runner first; a null anywhere in that chain, or a false
	/// result, falls back to lw3.a on the UI thread. res is filled by the lambda.
	/// </summary>
	public T RunItemizedOperation2<T>(Dravidor.GUI.Portable.Legacy.ItemizedAction<T> action, string caption, jf progressInfo, params string[] arguments)
	{
		T res = default(T);
		if (ActiveAddInService?.f3()?.RunItemizedOperation(r => res = action(r), caption, progressInfo.c, arguments) ?? false)
			return res;
		return ExtensibilityHelper.RunOnUiReturning<T>(() => lw3.a<T>(ExtensibilityHelper.u2(), action, caption, progressInfo, arguments));
	}

	public void OpenHelpTopic(string topic)
	{
		ExtensibilityHelper.RunInBackground(() => ErrorLog.l1(topic));
	}

	/// <summary>
	/// Returns false when services already exist or action is null, telling the caller to act
	/// directly rather than wait.
	/// </summary>
	public bool QueueUntilInitialized(Action action)
	{
		if (services != null || action == null)
			return false;
		pendingActions.Add(action);
		return true;
	}

	public event EventHandler Disposed;

	public pv3 ResolveCommand(hx command)
	{
		return services?.j1.q(command);
	}

	public string GetPackageLocation()
	{
		return ExtensibilityHelper.g4();
	}


	/// <summary>
	/// Subscribers are notified before anything is released. Removing the unhandled-exception
	/// handler is harmless even if it was never added.
	/// </summary>
	public void Dispose()
	{
		Disposed?.Invoke(this, EventArgs.Empty);

		cleanupTimer?.Stop();
		cleanupTimer?.Dispose();
		AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(this.OnUnhandledException);
		if (_exceptionDumpDir != null)
			ExtensibilityHelper.u2().MessageBoxes.ExceptionReportHook -= ReportGUIException;

		this.services?.Dispose();
		this.Logger?.Dispose();
	}

	public TaskScheduler Scheduler { get; } = new TaskScheduler();
	public aa SshRequestThrottle { get; }

	public struct IntPair
	{
		public IntPair(int first, int second) { this.First = first; this.Second = second; }
		public int First, Second;
	}
	public string CrashDumpDirectory { get { return _exceptionDumpDir; } }
	string _exceptionDumpDir;

	/// <summary>
	/// Passes the configured SSH session cleanup timeout, in minutes, to the throttle on every
	/// timer tick.
	/// </summary>
	void CleanupGDBSessionCache(object _, EventArgs e)
	{
		SshRequestThrottle.a(Settings.Common.SSH.SSHSessionCleanupTimeoutMinutes);
	}

	private void ReportGUIException(Exception e)
	{
		this.LogException(e, ViewMode.Compact, "reported from GUI");
	}
}
