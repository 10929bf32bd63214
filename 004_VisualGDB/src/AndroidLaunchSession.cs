/*
 * Launches native debugging of an Android app or of a stand-alone executable on a device.
 * ApplySettings is the entry point: Launch picks where launcher settings come from, prepares the
 * device through AndroidLauncher, then hands the launch result to StartGdbProcess. StartGdbProcess
 * finds a gdb or lldb-mi executable and starts it against the local gdbserver binary. It then
 * waits until gdbserver reports it is ready, and ConnectToGdbServer sets library search paths and
 * connects to the forwarded local port. The resulting target is kept in session and the gdbserver
 * program in gdbServerSession until Dispose releases them. A nested tracker remembers the last
 * deployed APK so an unchanged install can be skipped, and LoadProfile deploys and starts the
 * program without a debugger.
 */
using BSPEngine;
using Dravidor.GUI.Portable.Controls.Status;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Android;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI;
using VisualGDB.Common_GUI.WPF;
using VisualGDBExtensibility;

internal class AndroidLaunchSession : BuildActionBase, IDebugCustomizationService, IDisposable
{
	/// <summary>
	/// Persists the device ID, APK path and APK write time of the last successful deployment in
	/// DeploymentStatus.xml. Create keeps no reference to the tracker, so it lives only through the
	/// launcher event handlers it subscribes.
	/// </summary>
	private class DeploymentStatusTracker
	{
		private readonly string statusFile;

		/// <summary>
		/// Set when the pre-install check matched the saved status, so the unchanged status is not
		/// written again after the launch.
		/// </summary>
		private bool upToDate;

		private ApkDeploymentStatus status;

		private DeploymentStatusTracker(string directory, AndroidLauncher launcher)
		{
			// Without a state directory no handlers are attached, so deployment tracking is off
			// and every install proceeds.
			if (string.IsNullOrEmpty(directory))
			{
				return;
			}
			Directory.CreateDirectory(directory);
			this.statusFile = Path.Combine(directory, "DeploymentStatus.xml");
			// A missing, unreadable or corrupt status file falls through to an empty status, which
			// never matches and therefore forces an install.
			try
			{
				if (File.Exists(this.statusFile))
				{
					this.status = XmlTools.LoadObject<ApkDeploymentStatus>(this.statusFile);
				}
			}
			catch
			{
			}
			if (this.status == null)
			{
				this.status = new ApkDeploymentStatus();
			}
			launcher.PreInstallCheck += OnPreInstallCheck;
			launcher.MainActivityLaunched += OnMainActivityLaunched;
		}

		public static void Create(string directory, AndroidLauncher launcher)
		{
			new DeploymentStatusTracker(directory, launcher);
		}

		/// <summary>
		/// Runs after the launcher starts the main activity. On success it saves the status filled
		/// in by OnPreInstallCheck, unless the install was skipped. On failure it deletes the file
		/// so the next launch reinstalls. IO errors are ignored.
		/// </summary>
		private void OnMainActivityLaunched(string activity, bool succeeded)
		{
			try
			{
				if (succeeded)
				{
					if (!this.upToDate)
					{
						XmlTools.SaveObject(this.status, this.statusFile);
					}
				}
				else
				{
					File.Delete(this.statusFile);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The install is skipped only when the device ID, the APK path (compared
		/// case-insensitively) and the APK last-write time all equal the saved values. Example:
		/// same device and path, but the APK was rebuilt. The timestamp differs, so the new values
		/// are recorded here, the install goes ahead, and the status is saved only if the activity
		/// launch later succeeds.
		/// </summary>
		private void OnPreInstallCheck(string deviceId, string apkFile, ref bool skipInstall)
		{
			try
			{
				DateTime timestamp = File.GetLastWriteTime(apkFile);
				if (deviceId == this.status.DeviceID && string.Compare(apkFile, this.status.ApkFile, ignoreCase: true) == 0 && this.status.ApkTimestamp == timestamp)
				{
					// Sets both the launcher's ref flag and the tracker's own upToDate flag in one
					// assignment.
					this.upToDate = (skipInstall = true);
				}
				else
				{
					this.status.ApkFile = apkFile;
					this.status.DeviceID = deviceId;
					this.status.LastDeployment = DateTime.Now;
					this.status.ApkTimestamp = timestamp;
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Launch writes into this object (AlreadyRunningDecision, AdditionalGDBSettings), so those
	/// changes stay in effect for later use of the same settings instance.
	/// </summary>
	private AndroidDebugSubsystemSettings settings;

	private ApkLocator apkLocator;

	/// <summary>
	/// Derived from apkLocator.IsApplication; ApplySettings refuses to debug when it is set.
	/// </summary>
	private bool isLibraryOnly;

	private TriState reinstallMode;

	private string projectPath;

	private string settingsFileName;

	/// <summary>
	/// When non-empty, Launch and LoadProfile take the stand-alone executable path instead of the
	/// APK path.
	/// </summary>
	private readonly string standaloneExecutable;

	private readonly int userId;

	/// <summary>
	/// Filled by Launch through a ref parameter and released in Dispose.
	/// </summary>
	private GdbServerSession gdbServerSession;

	/// <summary>
	/// The debug target returned by Launch; Profile, SetLogging and Disconnect all use it, so they
	/// need a successful ApplySettings first.
	/// </summary>
	private GdbSession2 session;

	private AndroidLauncher.GdbServerLauncherClient launcherClient;

	public bool LogCatEnabled => settings.ShowLogCat;

	public bool IsEnabled => false;

	public event StateChangedHandler StateChanged;

	/// <summary>
	/// The project path is expanded with build environment variables once, here, and reused by the
	/// gdb lookup, ndk-build queries and the working directory.
	/// </summary>
	public AndroidLaunchSession(PathSegments paths, AndroidDebugSubsystemSettings settings, GDBSessionLaunchOptions launchOptions, LaunchTarget target, ApkLocator apkLocator, string standaloneExecutable, int userId)
		: base(paths)
	{
		this.settings = settings;
		projectPath = paths.BuildEnv.ExpandVariables(target.ProjectPath);
		isLibraryOnly = !apkLocator.IsApplication;
		reinstallMode = apkLocator.ReinstallMode;
		settingsFileName = paths.ProjectSettings.SavedFileName;
		this.apkLocator = apkLocator;
		this.standaloneExecutable = standaloneExecutable;
		this.userId = userId;
	}

	public DebugSession3 CreateDebugConfig(BuildEnvironment environment)
	{
		return new DebugSession3(null)
		{
			ProjectPath = projectPath,
			DoubleSlashWorkaround = settings.DoubleSlashWorkaround
		};
	}

	public void SetLogging(bool enable)
	{
		if (!session.TryContinue(out string error))
		{
			throw new global::System.Exception(error);
		}
	}

	public GdbSession2 Profile => session;

	public CommandRunner2 Transport => null;

	public string ProfileName => null;

	public StepOverInterruptsContext StepContext => null;

	/// <summary>
	/// Every failure ends as OperationCanceledException after it has been reported. A missing file
	/// gets an exception dialog, a cancellation shows nothing, and any other error goes to
	/// HandleRunAsError on the UI thread.
	/// </summary>
	public void ApplySettings(DebugCustomizationSettings customization, bool reload)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
		{
			Dialogs2.ShowWarning("Your edition of VisualGDB does not support Android projects.");
			throw new global::System.OperationCanceledException();
		}
		if (isLibraryOnly)
		{
			throw new global::System.Exception("Library-only Android projects cannot be debugged directly. Please use the library in an App project and use it to debug.");
		}
		LaunchDiagnostics.Report report = new LaunchDiagnostics.Report();
		try
		{
			// Launch fills gdbServerSession by ref. The gdbserver output is then added as a log
			// source when the context is a DebugLaunchContext.
			session = Launch(report, ref gdbServerSession);
			((Context as DebugLaunchContext)?.LogSink)?.AddSource(GdbLogSink.LogSource.GdbServer, GdbLogSink.LogLevel.Info, gdbServerSession?.Program, null);
			// User startup commands run only after the connection is made, with build variables
			// expanded. Finalization commands are stored for the session to run on exit.
			if (settings.AdditionalStartupCommands.GDBStartupCommands != null)
			{
				string[] gDBStartupCommands = settings.AdditionalStartupCommands.GDBStartupCommands;
				foreach (string command in gDBStartupCommands)
				{
					session.ExecuteUserInput(Context.BuildEnv.ExpandVariables(command));
				}
			}
            session.ExitCommands = settings.AdditionalStartupCommands.GDBFinalizationCommands;
		}
		catch (global::System.Exception ex)
		{
			// The error goes into the report so the startup error dialog can show it together with
			// the collected output.
			report.Error = ex;
			if (ex is FileNotFoundException)
			{
				AppHost.Invoke(delegate
				{
					Dialogs2.ShowException(ex);
				});
			}
			else if (!(ex is global::System.OperationCanceledException))
			{
				AppHost.Invoke(delegate
				{
					HandleRunAsError(report);
				});
			}
			throw new global::System.OperationCanceledException();
		}
	}

	/// <summary>
	/// When the run-as workaround is off and the launch output contains the "run-as: Package '...'
	/// is unknown" message, the user is offered the help topic instead of the generic dialog. If
	/// the user declines, or there is no match, the startup error dialog is shown.
	/// </summary>
	private void HandleRunAsError(LaunchDiagnostics.Report report)
	{
		if (!settings.EnableRunAsWorkaround)
		{
			Regex regex = new Regex("run-as: Package '(.*)' is unknown");
			// Output lines are joined with CRLF before matching; null output becomes an empty
			// string, which never matches.
			if (regex.IsMatch(string.Join("\r\n", report.Output?.ToArray() ?? new string[0])) && Dialogs2.Confirm("The current device might require a 'run-as' workaround that is not enabled in the project settings. Do you want to view instructions on enabling it?"))
			{
				HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.RunAs);
				return;
			}
		}
		new StartupErrorDialog(report).Show();
	}

	private GdbSession2 Launch(LaunchDiagnostics.Report report, ref GdbServerSession serverSession)
	{
		Diagnostics2.Log.Info("Launching Android project...");
		// A launch that starts by stepping into the program forces startup debugging and a
		// relaunch of an already running app. The relaunch decision is written into the settings
		// object itself.
		bool flag = AppHost.ActionRunner.Settings.Android.Debug.DebugAppStartup || Context.StartsWithStepInto;
		if (Context.StartsWithStepInto)
		{
			settings.AlreadyRunningDecision = VisualGDBProjectHelpers.AlreadyRunningDecision.Relaunch;
		}
		// Debug an already deployed app without deploying; a custom preset overrides this with its
		// SkipDeployment value.
		bool flag2 = AppHost.ActionRunner.Settings.Android.Debug.DebugDeployedApp;
		string launchAMStartParameters = settings.LaunchAMStartParameters;
		string startupActivity = settings.StartupActivity;
		AndroidQuickDebugPreset androidQuickDebugPreset = settings.CustomDebugPreset as AndroidQuickDebugPreset;
		AndroidLauncher launcher;
		// Launcher source, in order: a custom quick-debug preset; a project path with no saved
		// settings file; otherwise the current build context.
		if (androidQuickDebugPreset != null)
		{
			Diagnostics2.Log.Info("Reading settings from a custom debug preset....");
			launcher = new AndroidLauncher((AndroidQuickDebugPreset)settings.CustomDebugPreset, settings);
			// The preset replaces the startup flag, the skip-deployment flag and the am start
			// parameters, but the startup activity still comes from the project settings.
			flag = androidQuickDebugPreset.DebugStartup;
			flag2 = androidQuickDebugPreset.SkipDeployment;
			launchAMStartParameters = androidQuickDebugPreset.LaunchAMStartParameters;
		}
		else if (settingsFileName == null && (!string.IsNullOrEmpty(projectPath)))
		{
			Diagnostics2.Log.Info("Building settings from a vs-android project in " + projectPath + "...");
			launcher = new AndroidLauncher(null, Path.GetDirectoryName(projectPath));
		}
		else
		{
			Diagnostics2.Log.Info("Using settings from a VisualGDB project settings file " + settingsFileName + "...");
			launcher = new AndroidLauncher(Context, !string.IsNullOrEmpty(standaloneExecutable));
		}
		// Attached before PrepareForDebugging so that its PreInstallCheck handler sees the install
		// decision.
		DeploymentStatusTracker.Create(Context.StateDirectory, launcher);
		AndroidLauncher.LaunchResult result;
		if (!string.IsNullOrEmpty(standaloneExecutable))
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
			{
				Dialogs2.ShowWarning("You need the Ultimate edition to debug stand-alone executable projects.");
				throw new global::System.OperationCanceledException();
			}
			// GetToolchainPrefix is passed as a callback so the launcher can resolve a tool prefix
			// for whatever ABI it detects on the device.
			result = launcher.PrepareExecutableDebugging(report.Output, new AndroidLauncher.StandaloneExeOptions(standaloneExecutable, Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.DeploymentDirectory), Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.WorkingDirectory), Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.CommandLineArguments), Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.Environment), flag2, settings.GDBServer, settings.StandaloneExeSettings.RunAsPackage, userId, settings.StandaloneExeSettings.LaunchMode, settings.StandaloneExeSettings.StartGDBServerAsRoot, GetToolchainPrefix)
			{
				UseLldbServer = settings.UseLLDB
			});
		}
		else
		{
			result = launcher.PrepareForDebugging(report.Output, new AndroidLauncher.LaunchOptions(flag, flag2, launchAMStartParameters, startupActivity, reinstallMode, settings.GDBServer, settings.AppProcess, GetToolchainPrefix, settings.EnableRunAsWorkaround)
			{
				AllowNonDebuggable = apkLocator.AllowNonDebuggable,
				AllowUninstall = !AppHost.ActionRunner.IsInteractive,
				UseLldb = settings.UseLLDB
			});
		}
		// A null result means preparation was cancelled or failed, so the launch ends as a
		// cancellation.
		if (result == null)
		{
			throw new global::System.OperationCanceledException();
		}
		report.Result = result;
		// For non-preset launches, a global option switches gdb to relative source paths. A
		// settings object is created first if none exists.
		if (androidQuickDebugPreset == null && AppHost.ActionRunner.Settings.Android.Debug.DoNotQueryAllSourceFiles)
		{
			if (settings.AdditionalGDBSettings == null)
			{
				settings.AdditionalGDBSettings = new GDBController.GDBSettings();
			}
			settings.AdditionalGDBSettings.UseRelativePathsOnly = true;
		}
		// No cancel event is passed, so StartGdbProcess waits through UI wait contexts. A gdb
		// lookup failure makes it return null.
		AndroidTarget target = StartGdbProcess(report, androidQuickDebugPreset, result, null);
		// Wraps the gdbserver process with TerminateGDBServerOnExit set to false.
		serverSession = new GdbServerSession(null)
		{
			Program = result.GdbServerProcess,
			ServerSettings = new VisualGDBProjectHelpers.CommonGDBServerSettings
			{
				TerminateGDBServerOnExit = false
			}
		};
		if (AppHost.ActionRunner.Settings.Android.Tweaking.ShowDWARF4Warning)
		{
			CheckDwarfCompatibility(target);
		}
		launcherClient = result.Session;
		return target;
	}

	/// <summary>
	/// Offers to switch modules to DWARF2 when GDB is older than 7.5 and the NDK toolchain is GCC
	/// 4.8 or later. Example: GDB 7.4 gives 7*1000+4 = 7004, which is below 7005, so it is checked;
	/// 7.6 gives 7006 and returns. Invalid versions, LLDB and non-AndroidBuildContext locators
	/// return early.
	/// </summary>
	private void CheckDwarfCompatibility(AndroidTarget target)
	{
		if (target == null)
		{
			return;
		}
		if (!target.VersionInfo.IsValid || target.VersionInfo.IsLldb || target.VersionInfo.Major * 1000 + target.VersionInfo.Minor >= 7005)
		{
			return;
		}
		AndroidBuildContext buildContext = apkLocator as AndroidBuildContext;
		if (buildContext == null)
		{
			return;
		}
		try
		{
			NdkProjectEditor editor = (NdkProjectEditor)buildContext.CreateEditor(Context, null, null);
			string compilerVersion = editor.GetApplicationSettings().NDK_TOOLCHAIN_VERSION;
			if (VersionComparer.Compare(compilerVersion, "4.8", false) >= 0)
			{
				List<AndroidModule> modulesToFix = new List<AndroidModule>();
				List<AndroidModule> modules = editor.GetModules();
				foreach (AndroidModule module in modules)
				{
					if (module.Flags == null)
					{
						continue;
					}
					// A module needs fixing when its CFLAGS lack both -gdwarf-3 and -gdwarf-2, or
					// else when its CXXFLAGS lack both. Modules with null Flags are ignored.
					if (module.Flags.CFLAGS == null || (!module.Flags.CFLAGS.Contains("-gdwarf-3") && !module.Flags.CFLAGS.Contains("-gdwarf-2")))
					{
						modulesToFix.Add(module);
					}
					else if (module.Flags.CXXFLAGS == null || (!module.Flags.CXXFLAGS.Contains("-gdwarf-3") && !module.Flags.CXXFLAGS.Contains("-gdwarf-2")))
					{
						modulesToFix.Add(module);
					}
				}
				if (modulesToFix.Count > 0 && AppHost.Invoke<bool>(() => Dialogs2.Confirm(string.Format("Your GDB version ({0}) is incompatible with the DWARF4 debug information format produced by GCC {1}. You may encounter problems evaluating local variables. Do you want to switch debug information format to DWARF2?", target.VersionInfo, compilerVersion))))
				{
					foreach (AndroidModule item in modulesToFix)
					{
						item.Flags.CFLAGS += " -gdwarf-2";
						item.Flags.CXXFLAGS += " -gdwarf-2";
					}
					// Writes all modules back, not only the changed ones, through the editor's
					// save command.
					SaveModulesCommand saveCommand = (SaveModulesCommand)editor.CreateState();
					saveCommand.Modules = modules;
					editor.ApplyState(new BuildManager(), saveCommand);
					AppHost.Invoke(delegate
					{
						Dialogs2.ShowMessage("Settings updated. Please build your project and start debugging again.");
					});
					// After saving, the launch is cancelled so the user rebuilds with the new
					// flags before debugging.
					throw new global::System.OperationCanceledException();
				}
			}
		}
		catch (global::System.OperationCanceledException)
		{
			throw;
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns the toolchain folder name with its last '-' segment removed. Example:
	/// "arm-linux-androideabi-4.9" gives "arm-linux-androideabi". Returns null when no toolchain is
	/// selected or any step throws. A non-empty preset toolchain takes priority over the project
	/// setting.
	/// </summary>
	private string GetToolchainPrefix(string abi)
	{
		try
		{
			string ndkGdb = QueryNdkGdb(abi);
			ToolchainIndex toolchainIndex = new ToolchainIndex(AppHost.ActionRunner.Settings.Android.Tools.NDKPath);
			AndroidQuickDebugPreset androidQuickDebugPreset = settings.CustomDebugPreset as AndroidQuickDebugPreset;
			string toolchain = toolchainIndex.SelectToolchain(abi, (androidQuickDebugPreset != null && !string.IsNullOrEmpty(androidQuickDebugPreset.ToolchainWithGDB)) ? androidQuickDebugPreset.ToolchainWithGDB : settings.ToolchainWithGDB, ndkGdb);
			if (toolchain == null)
			{
				return null;
			}
			return KeyValueSplitter.SubstringBeforeLast(Path.GetFileName(toolchain), '-', null);
		}
		catch
		{
			return null;
		}
	}

	public AndroidTarget StartGdbProcess(LaunchDiagnostics.Report report, AndroidQuickDebugPreset preset, AndroidLauncher.LaunchResult launchResult, EventWaitHandle cancelEvent = null)
	{
		// The thread name watcher is enabled only with GDB, never with LLDB.
		AndroidTarget target = new AndroidTarget((settings.AdditionalGDBSettings == null) ? new GDBController.GDBSettings() : settings.AdditionalGDBSettings, launchResult, settings.EnableThreadNameWatcher && !settings.UseLLDB, !string.IsNullOrEmpty(standaloneExecutable), launchResult.LinkerMode, cancelEvent);
		// Subscribers are told about the new target before the debugger process starts.
		StateChanged?.Invoke(target);
		CommandLineAction action = new CommandLineAction();
		string binDirectory;
		try
		{
			// Appends the NDK prebuilt bin directory to PATH. When both layouts exist, the second
			// assignment replaces the first.
			binDirectory = Path.Combine(AppHost.ActionRunner.Settings.Android.Tools.NDKPath, "prebuilt\\windows-x86_64\\bin");
			if (Directory.Exists(binDirectory))
			{
				action.Environment = ModifiedEnvirionment.FromSingleString("PATH=%PATH%;" + binDirectory);
			}
			binDirectory = Path.Combine(AppHost.ActionRunner.Settings.Android.Tools.NDKPath, "prebuilt\\windows\\bin");
			if (Directory.Exists(binDirectory))
			{
				action.Environment = ModifiedEnvirionment.FromSingleString("PATH=%PATH%;" + binDirectory);
			}
		}
		catch
		{
		}
		// The trailing space matters because the quoted gdbserver path is concatenated directly
		// after it.
		string interpreterArguments = "--interpreter mi ";
		// Debugger choice, in order: an explicit executable override, then lldb-mi (which takes no
		// interpreter arguments), then a gdb found through the toolchain lookup below.
		if (!string.IsNullOrEmpty(settings.GDBExecutableOverride))
		{
			action.Command = settings.GDBExecutableOverride;
		}
		else if (settings.UseLLDB)
		{
			action.Command = "$(VISUALGDB_DIR)\\lldb-mi.exe";
			interpreterArguments = null;
		}
		if (string.IsNullOrEmpty(action.Command))
		{
			string ndkGdb = QueryNdkGdb(launchResult.Abi);
			Diagnostics2.Log.Info("Looking up GDB...");
			if (!string.IsNullOrEmpty(settings.ToolchainWithGDB))
			{
				Diagnostics2.Log.Info("    Toolchain specified in project settings: " + settings.ToolchainWithGDB);
			}
			else if (preset != null && !string.IsNullOrEmpty(preset.ToolchainWithGDB))
			{
				Diagnostics2.Log.Info("    Toolchain specified in preset settings: " + preset.ToolchainWithGDB);
			}
			if (!string.IsNullOrEmpty(ndkGdb))
			{
				Diagnostics2.Log.Info("    GDB reported by ndk-build: " + ndkGdb);
			}
			ToolchainIndex toolchainIndex = new ToolchainIndex(AppHost.ActionRunner.Settings.Android.Tools.NDKPath);
			// The preset's toolchain name wins over the project setting whenever it is non-empty.
			string toolchainName = ((preset != null && !string.IsNullOrEmpty(preset.ToolchainWithGDB)) ? preset.ToolchainWithGDB : settings.ToolchainWithGDB);
			string toolchainDirectory = toolchainIndex.SelectToolchain(launchResult.Abi, toolchainName, ndkGdb);
			// When the toolchain index finds nothing but ndk-build reported a gdb, that path is
			// used as is.
			if (toolchainDirectory == null && !string.IsNullOrEmpty(ndkGdb))
			{
				action.Command = ndkGdb;
			}
			else
			{
				Diagnostics2.Log.Info("Found toolchain: " + toolchainDirectory);
				string gdbDirectory = null;
				if (!string.IsNullOrEmpty(toolchainDirectory))
				{
					// Prefers prebuilt\windows\bin and falls back to prebuilt\windows-x86_64\bin
					// only when the first is missing.
					gdbDirectory = Path.Combine(toolchainDirectory, "prebuilt\\windows\\bin");
					if (!Directory.Exists(gdbDirectory))
					{
						string x64Directory = Path.Combine(toolchainDirectory, "prebuilt\\windows-x86_64\\bin");
						if (Directory.Exists(x64Directory))
						{
							gdbDirectory = x64Directory;
						}
					}
				}
				try
				{
					action.Command = FindGdbExecutable(toolchainDirectory, gdbDirectory, launchResult.Abi);
				}
				catch (global::System.Exception ex)
				{
					AppHost.Invoke(delegate
					{
						Dialogs2.ShowException(ex);
					});
					report.Errors.Add("**** " + ex.Message + " ****");
					return null;
				}
				Diagnostics2.Log.Info("Found GDB: " + action.Command);
			}
		}
		// Arguments are the quoted short path of the local gdbserver binary plus, when present,
		// "-x" and the setup script.
		if (launchResult.GdbSetupPath == null)
		{
			action.Arguments = interpreterArguments + "\"" + NativePath.GetShortPath(launchResult.GdbServerLocalPath) + "\"";
		}
		else
		{
			action.Arguments = interpreterArguments + "\"" + NativePath.GetShortPath(launchResult.GdbServerLocalPath) + "\" -x \"" + NativePath.GetShortPath(launchResult.GdbSetupPath) + "\"";
		}
		// The project path becomes the working directory only when it is an existing directory.
		if (projectPath != null)
		{
			try
			{
				if (Directory.Exists(projectPath))
				{
					action.WorkingDirectory = projectPath;
				}
			}
			catch
			{
			}
		}
		string logPath = ProjectContext4.CreateSessionLogPath(true);
		target.LogNotice(action.CommandLine);
		RunOptions.Flags flags = RunOptions.Flags.Default;
		if (AppHost.ActionRunner.Settings.Common.Debug.RunGDBInJobObjects)
		{
			flags |= RunOptions.Flags.UseJobObject;
		}
		RunOptions runner = new RunOptions(action.ExpandVariables(Context.BuildEnv, true), target, logPath, flags, (Context as DebugLaunchContext)?.WarningReporter);
		// Cleared only after the connection succeeds. Every early return or exception before that
		// disposes the runner in the finally block.
		IDisposable runnerToDispose = runner;
		try
		{
			runner.Start();
			IInterruptHandler interruptHandler = new GdbInterruptHandler(target);
			if (interruptHandler != null)
			{
				target.SwapInterruptHandler(interruptHandler);
			}
			// When gdbserver is launched by the app itself, waits (polled every 100 ms,
			// cancellable) for its control client. It then closes the launcher session and wraps
			// the client as the gdbserver process. A null client means the wait was cancelled.
			if (launchResult.Session != null)
			{
				using (ConditionWaitContext launcherWait = new ConditionWaitContext
				{
					Text = "VisualGDB is waiting for the gdbserver to be launched by your app.",
					IsCompleted = () => IsGdbServerReady(launchResult),
					IsCancellable = true,
					ConditionCheckInterval = 100,
					HyperlinkText = "Click here to read about diagnosting problems related to launching gdbserver from the app",
					HyperlinkTarget = "http://tools.example/KB/runas"
				})
				{
					AppHost.WaitFor(launcherWait);
				}
				launchResult.Session.Close();
				if (launchResult.Session.controlClient == null)
				{
					throw new global::System.OperationCanceledException();
				}
				launchResult.GdbServerProcess = new GdbServerConnection(launchResult.Session.controlClient);
				((Context as DebugLaunchContext)?.LogSink)?.AddSource(GdbLogSink.LogSource.GdbServer, GdbLogSink.LogLevel.Info, launchResult.GdbServerProcess, null);
			}
			Func<bool> isStarted = () => IsGdbServerStarted(launchResult);
			// Without UI, polls every 100 ms until gdbserver reports readiness. Example: with a
			// 10000 ms timeout that is about 100 polls before the timeout error. Signalling the
			// event returns null at once.
			if (cancelEvent != null)
			{
				DateTime startTime = DateTime.Now;
				while (!isStarted())
				{
					if ((DateTime.Now - startTime).TotalMilliseconds > settings.GDBServerStartupTimeout)
					{
						report.Errors.Add("**** Timeout waiting for gdbserver to initialize ****");
						return null;
					}
					if (cancelEvent.WaitOne(100))
					{
						return null;
					}
				}
				if (settings.AdditionalGDBServerStartupDelay != 0 && cancelEvent.WaitOne(settings.AdditionalGDBServerStartupDelay))
				{
					return null;
				}
			}
			else
			{
				ConditionWaitContext startupWait = new ConditionWaitContext
				{
					Text = "Waiting for gdbserver to initialize...",
					IsCompleted = isStarted
				};
				// The time limit is 5000 ms with LLDB and 0 otherwise.
				startupWait.TimeLimit = (settings.UseLLDB ? 5000 : 0);
				using (ConditionWaitContext conditionWaitContext = startupWait)
				{
					AppHost.WaitFor(conditionWaitContext);
				}
				// The condition never completes, so this waits for the whole additional delay.
				if (settings.AdditionalGDBServerStartupDelay != 0)
				{
					ConditionWaitContext delayWait = new ConditionWaitContext();
					delayWait.Text = "Waiting for gdbserver to initialize...";
					delayWait.IsCompleted = () => false;
					delayWait.TimeLimit = settings.AdditionalGDBServerStartupDelay;
					using (ConditionWaitContext conditionWaitContext2 = delayWait)
					{
						AppHost.WaitFor(conditionWaitContext2);
					}
				}
			}
			// If attaching or connecting fails, the target is disposed before rethrowing, and the
			// finally block disposes the runner.
			try
			{
				target.AttachTransport(runner, false);
				// Pre-startup commands run before the connection, unlike the startup commands in
				// ApplySettings, which run after it.
				if (settings.AdditionalStartupCommands.GDBPreStartupCommands != null)
				{
					string[] gDBPreStartupCommands = settings.AdditionalStartupCommands.GDBPreStartupCommands;
					foreach (string command in gDBPreStartupCommands)
					{
						target.ExecuteUserInput(Context.BuildEnv.ExpandVariables(command));
					}
				}
				ConnectToGdbServer(target, launchResult, report);
			}
			catch (global::System.Exception ex2)
			{
				target.Dispose();
				throw ex2;
			}
			runnerToDispose = null;
			return target;
		}
		finally
		{
			if (runnerToDispose != null)
			{
				runnerToDispose.Dispose();
			}
		}
	}

	private static bool IsGdbServerReady(AndroidLauncher.LaunchResult launchResult)
	{
		return launchResult.Session.controlClient != null;
	}

	/// <summary>
	/// Ready when the gdbserver output contains one of the known listening, attach, launch or
	/// lldb-server markers. It is also ready once the process has stopped running, so a dead
	/// gdbserver ends the wait and ConnectToGdbServer reports the exit. It is false while there is
	/// no process yet.
	/// </summary>
	private static bool IsGdbServerStarted(AndroidLauncher.LaunchResult launchResult)
	{
		if (launchResult.GdbServerProcess == null)
		{
			return false;
		}
		if (launchResult.GdbServerProcess.AllText.Contains("Listening on port"))
		{
			return true;
		}
		if (launchResult.GdbServerProcess.AllText.Contains("Attached to process "))
		{
			return true;
		}
		if (launchResult.GdbServerProcess.AllText.Contains("Launched") && launchResult.GdbServerProcess.AllText.Contains(" as process "))
		{
			return true;
		}
		if (launchResult.GdbServerProcess.AllText.Contains("Launching lldb-server in gdbserver mode..."))
		{
			return true;
		}
		if (!launchResult.GdbServerProcess.IsRunning)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Looks for "*-gdb*.exe" in the toolchain's gdb directory. If none is found, it searches a
	/// downloaded toolchain set under the app data directory and first offers to download that set
	/// when it is absent.
	/// </summary>
	private static string FindGdbExecutable(string toolchainDirectory, string gdbDirectory, string abi)
	{
		string[] candidates = string.IsNullOrEmpty(gdbDirectory) ? null : Directory.GetFiles(gdbDirectory, "*-gdb*.exe");
		if (candidates == null || candidates.Length == 0)
		{
			string rootFolder = Path.Combine(AppHost.DataDirectory, "AndroidGDB\\toolchains");
			if (!Directory.Exists(rootFolder))
			{
				// On yes, the first package from the downloaded list is installed into the parent
				// of rootFolder, replacing existing content. Download errors are shown, and the
				// search then continues.
				if (AppHost.Invoke<bool>(() => Dialogs2.AskYesNo("The gdb shipped with your Android NDK has known reliability problems. Do you want to automatically download a stable replacement?")))
				{
					try
					{
						WebClient webClient = AppHost.CreateWebClient();
						string packageListText = null;
						OperationWaitContext waitContext = new OperationWaitContext();
						waitContext.Title = "Loading GDB package list";
						waitContext.Text = "Loading GDB package list...";
						waitContext.IsCancellable = true;
						waitContext.Operation = delegate
						{
							packageListText = webClient.DownloadString("https://tools.example/android/gdbs/");
						};
						using (OperationWaitContext operationWaitContext = waitContext)
						{
							AppHost.WaitFor(operationWaitContext);
						}
						DownloadablePackage[] packages = XmlTools.LoadObjectFromString<DownloadablePackage[]>(packageListText);
						if (packages == null || packages.Length < 1)
						{
							throw new global::System.Exception("Failed to download gdb package list");
						}
						PackageInstaller.PackageInstallJob job = new PackageInstaller.PackageInstallJob
						{
							TargetDirectory = Path.GetDirectoryName(rootFolder),
							Replace = true,
							Urls = packages[0].BuildURLList(),
							Hash = packages[0].PackageHash,
							Size = packages[0].PackageSize,
							Description = packages[0].PackageDescription
						};
						PackageInstaller.InstallPackages(new List<PackageInstaller.PackageInstallJob>
						{
							job
						}, false);
					}
					catch (global::System.Exception ex)
					{
						AppHost.Invoke(delegate
						{
							Dialogs2.ShowException(ex);
						});
					}
				}
				else
				{
					// On no, each NDK prebuilt directory two levels above the toolchain is
					// searched for bin\gdb.exe; the method throws if none exists.
					foreach (string directory in Directory.GetDirectories(Path.GetDirectoryName(Path.GetDirectoryName(toolchainDirectory)) + "\\prebuilt"))
					{
						string gdbPath = directory + "\\bin\\gdb.exe";
						if (File.Exists(gdbPath))
						{
							return gdbPath;
						}
					}
					throw new global::System.Exception("Failed to locate gdb executable");
				}
			}
			// With no toolchain, the ABI selects a path prefix. arm64 is tested before arm and
			// x86_64 before x86 because StartsWith would also match the shorter name. Example:
			// "arm64-v8a" gives "aarch64-", and the last gdb whose path below rootFolder starts
			// with it is returned.
			if (string.IsNullOrEmpty(toolchainDirectory))
			{
				string[] allGdbs = Directory.GetFiles(rootFolder, "*gdb.exe", SearchOption.AllDirectories);
				string toolchainName;
				if (abi.StartsWith("arm64", StringComparison.InvariantCultureIgnoreCase))
				{
					toolchainName = "aarch64-";
				}
				else if (abi.StartsWith("arm", StringComparison.InvariantCultureIgnoreCase))
				{
					toolchainName = "arm-";
				}
				else if (abi.StartsWith("x86_64", StringComparison.InvariantCultureIgnoreCase))
				{
					toolchainName = "x86_64-";
				}
				else if (abi.StartsWith("x86", StringComparison.InvariantCultureIgnoreCase))
				{
					toolchainName = "x86-";
				}
				else
				{
					throw new global::System.Exception("Unknown EABI: " + abi);
				}
				return allGdbs.Where((string path) => path.Substring(rootFolder.Length).TrimStart('\\').StartsWith(toolchainName, StringComparison.InvariantCultureIgnoreCase)).LastOrDefault() ?? throw new global::System.Exception("Could not find any gdbs for " + toolchainName);
			}
			// Uses the folder with the same toolchain name. If it is missing, it takes the last of
			// the sibling directories matching GetPrefix(name, '-') followed by "-*", sorted as
			// strings rather than as numbers.
			string toolchainFolderName = Path.GetFileName(toolchainDirectory);
			string downloadedGdbDirectory = rootFolder + "\\" + toolchainFolderName + "\\prebuilt\\windows\\bin";
			if (!Directory.Exists(downloadedGdbDirectory))
			{
				List<string> versions = new List<string>(Directory.GetDirectories(rootFolder, KeyValueSplitter.GetPrefix(toolchainFolderName, '-', null) + "-*"));
				versions.Sort();
				if (versions.Count != 0)
				{
					downloadedGdbDirectory = versions[versions.Count - 1] + "\\prebuilt\\windows\\bin";
				}
			}
			if (Directory.Exists(downloadedGdbDirectory))
			{
				candidates = Directory.GetFiles(downloadedGdbDirectory, "*-gdb*.exe");
			}
		}
		if (candidates == null || candidates.Length == 0)
		{
			throw new global::System.Exception("Cannot find GDB executable in " + gdbDirectory + ". If you are using NDK r11, please copy the GDB binary from the previous NDK version.");
		}
		// Takes the first candidate whose lower-cased name does not contain "orig.exe", and the
		// first candidate when all of them do.
		string result = null;
		foreach (string candidate in candidates)
		{
			if (!candidate.ToLower().Contains("orig.exe"))
			{
				result = candidate;
				break;
			}
		}
		if (result == null)
		{
			result = candidates[0];
		}
		return result;
	}

	/// <summary>
	/// Runs ndk-build with DUMP_TOOLCHAIN_PREFIX (and APP_ABI when an ABI is given) in the project
	/// directory. It returns the first output line that starts like a drive path ("C:...") and for
	/// which line + "gdb.exe" exists. Otherwise, or on any error, it returns null.
	/// </summary>
	private string QueryNdkGdb(string abi)
	{
		try
		{
			string text = "";
			if (!string.IsNullOrEmpty(abi))
			{
				// ABI values with characters other than letters, digits, '_', '.' and '-' return
				// null before reaching the command line.
				if (!Regex.IsMatch(abi, "^[A-Za-z0-9_.-]+$"))
				{
					return null;
				}
				text = " APP_ABI=" + abi;
			}
			ProcessRunner2 runner = new ProcessRunner2(NdkTools.NdkBuildPath, "DUMP_TOOLCHAIN_PREFIX" + text, projectPath, null, null, true);
			List<string> list = runner.ReadOutputLines(true, false);
			if (list != null && list.Count > 0)
			{
				foreach (string item in list)
				{
					try
					{
						if (item.Length >= 3 && item[1] == ':')
						{
							string gdbPath = item + "gdb.exe";
							if (File.Exists(gdbPath))
							{
								return gdbPath;
							}
						}
					}
					catch
					{
					}
				}
			}
		}
		catch
		{
		}
		return null;
	}

	/// <summary>
	/// The target's log is copied into report.GdbLog only while connecting. The handler is removed
	/// in the finally block, which also always calls CompleteStartup, even on failure.
	/// </summary>
	private void ConnectToGdbServer(AndroidTarget target, AndroidLauncher.LaunchResult launchResult, LaunchDiagnostics.Report report)
	{
		target.SetCacheDirectory(Context.StateDirectory);
		RecordUpdatedHandler logHandler = delegate(ResponseSession sender, GdbEventTarget eventTarget, GdbStreamKind streamKind, string line, object data, DateTime time)
		{
			report.GdbLog.Add(line);
		};
		try
		{
			target.LogWritten += logHandler;
			string[] librarySearchPaths = apkLocator.LibrarySearchPaths;
			List<string> searchPaths = new List<string>
			{
				launchResult.LocalLaunchDirectory,
				launchResult.LibraryDirectory
			};
			// Search order: the launch directory, then the locator's paths, then the library
			// directory, then the ';'-separated additional paths. Example: locator paths [A, B]
			// give [launch, A, B, lib].
			if (librarySearchPaths != null)
			{
				searchPaths.InsertRange(1, librarySearchPaths);
			}
			if (!string.IsNullOrEmpty(settings.AdditionalSearchPath))
			{
				searchPaths.AddRange(Context.BuildEnv.ExpandVariables(settings.AdditionalSearchPath).Split(';'));
			}
			// LLDB receives space-separated, quoted exec-search-paths. GDB receives a ';'-joined
			// solib-search-path of short paths with forward slashes.
			if (target.VersionInfo.IsLldb)
			{
				target.ExecuteCommandFormat("settings set target.exec-search-paths {0}", new object[]
				{
					string.Join(" ", searchPaths.Select((string path) => KeyValueSplitter.QuoteIfNeeded(path)))
				});
			}
			else
			{
				string pathList = string.Join(";", searchPaths.Select((string path) => NativePath.GetShortPath(path).Replace('\\', '/')).ToArray());
				target.ExecuteMi("-gdb-set solib-search-path " + pathList, default(CommandOptions2));
			}
			// The error message depends on what died: gdbserver is checked first, then gdb itself,
			// and otherwise a generic connection failure is reported.
			if (!target.ConnectToPort(launchResult.LocalPort))
			{
				if (launchResult.GdbServerProcess != null && !launchResult.GdbServerProcess.IsRunning)
				{
					throw new DebugSessionException("Cannot start debugging session: GDBSERVER terminated unexpectedly.");
				}
				if (target.GdbExited)
				{
					throw new DebugSessionException("GDB has exited unexpectedly. If you are using a 64-bit version of NDK, consider trying a 32-bit one.");
				}
				throw new DebugSessionException("Cannot connect to gdbserver. Please start debugging again. If the problem persists, increase additional gdbserver startup delay in VisualGDB project settings.");
			}
		}
		finally
		{
			target.LogWritten -= logHandler;
			target.CompleteStartup();
		}
	}

	/// <summary>
	/// Releases the gdbserver wrapper and the debug target and drops the launcher client; calling
	/// it again does nothing because the fields are nulled.
	/// </summary>
	public void Dispose()
	{
		if (gdbServerSession != null)
		{
			gdbServerSession.Dispose();
			gdbServerSession = null;
		}
		if (session != null)
		{
			session.Dispose();
			session = null;
		}
		launcherClient = null;
	}

	/// <summary>
	/// Starts the program without a debugger. A stand-alone executable is pushed to the preferred
	/// device and run through a generated shell script; otherwise the app is deployed through a
	/// launcher with the deployment tracker attached.
	/// </summary>
	public void LoadProfile(DebugSessionBase.LaunchRequest profile)
	{
		if (!string.IsNullOrEmpty(standaloneExecutable))
		{
			AdbClient adb = new AdbClient(SdkTools.AdbPath, null);
			adb.SelectedDevice = AndroidLauncher.FindDeviceBySerial(settings.PreferredDevice);
			// The EABI override replaces the device's reported ABI; with neither of them the
			// method throws.
			string abi = adb.GetProp("ro.product.cpu.abi");
			if (!string.IsNullOrEmpty(settings.EABIOverride))
			{
				abi = settings.EABIOverride;
			}
			if (abi == null)
			{
				throw new global::System.Exception("Cannot detect device EABI");
			}
			string libDirectory = string.Format("{0}\\libs\\{1}", Context.ProjectDirectory, abi);
			// When libs\<abi> is missing, the first existing directory among the ABI's fallbacks
			// is used; if none exists the original path is kept.
			if (!Directory.Exists(libDirectory))
			{
				foreach (string fallbackAbi in AndroidLauncher.GetAbiFallbacks(abi, false))
				{
					string fallbackDirectory = string.Format("{0}\\libs\\{1}", Context.ProjectDirectory, fallbackAbi);
					if (Directory.Exists(fallbackDirectory))
					{
						libDirectory = fallbackDirectory;
						break;
					}
				}
			}
			string remotePath = Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.DeploymentDirectory) + "/" + standaloneExecutable;
			adb.PushFile(Path.Combine(libDirectory, standaloneExecutable), remotePath, null, null);
			// The pushed binary is made executable before the launch script runs it.
			adb.ChangeMode(remotePath, "777");
			string deploymentDirectory = Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.DeploymentDirectory);
			string workingDirectory = Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.WorkingDirectory);
			string arguments = Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.CommandLineArguments);
			ModifiedEnvirionment environment = Context.BuildEnv.ExpandVariables(settings.StandaloneExeSettings.Environment);
			string scriptPath = AndroidLauncher.CreateLaunchScript(adb, standaloneExecutable, deploymentDirectory, workingDirectory, arguments, environment, null, false);
			string adbArguments = "-s " + adb.SelectedDevice.Serial + " shell sh " + scriptPath;
			Context.ReportLine(SdkTools.AdbPath + " " + adbArguments, OutputLineType.Raw);
			// Runs "adb -s <serial> shell sh <script>" and blocks until adb exits.
			Process.Start(new ProcessStartInfo
			{
				FileName = SdkTools.AdbPath,
				Arguments = adbArguments,
				UseShellExecute = false
			}).WaitForExit();
			return;
		}
		AndroidLauncher launcher = new AndroidLauncher(Context, false);
		DeploymentStatusTracker.Create(Context.StateDirectory, launcher);
		List<string> output = new List<string>();
		try
		{
			launcher.Deploy(reinstallMode, settings.StartupActivity, output);
		}
		catch
		{
			// Deployment output is echoed to the context only on failure, before the exception is
			// rethrown.
			foreach (string line in output)
			{
				Context.ReportLine(line, OutputLineType.Raw);
			}
			throw;
		}
	}

	/// <summary>
	/// Detaches through the MI -target-detach command; a missing result or a failed command becomes
	/// an exception with the reported message.
	/// </summary>
	public void Disconnect()
	{
		CommandResult result = session.ExecuteMi("-target-detach", default(CommandOptions2));
		if (result == null)
		{
			throw new global::System.Exception("Failed to execute -target-detach command");
		}
		if (!result.Succeeded)
		{
			throw new global::System.Exception("Detaching failed: " + result.ErrorMessage);
		}
	}

	public IEnumerable<IHighLevelLanguageEngine> GetEngines()
	{
		return null;
	}
}
