/*
 * Creates and wires up the package's tool windows, and connects the Visual Studio debugger to the
 * GDB debug engine through launch-option callbacks. InitializeToolWindows builds one host object
 * per window, attaches close-request handlers to some of them, and collects them in
 * registeredCommands before the command-registration methods run. Other methods check environment
 * variables and registry keys and fill in missing tool paths in the settings. Debug launches reach
 * the shell debugger either as serialized launch options packed into a marshaled
 * VsDebugTargetInfo, or through the callbacks handed over in RegisterDebugger. Dispose releases
 * helpers created elsewhere in the class and disposes the inline builder on a separate thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CppProjectEngine.GUI.Legacy;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GardaTec.Terminal.LowLevel;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;
using VisualGDB.WPF.IntegrationTests;

#region VisualGDBPackage

internal partial class IdeCommandSet : CommandBase, IDisposable
{
	#region Control creation

	/// <summary>
	/// Every host gets the same threadMarshaller, so window work is routed through one marshaller.
	/// Hosts created with a command group and flag get a menu command, while the two-argument
	/// ToolWindowHost constructor passes neither. Only the windows added to registeredCommands
	/// below take part in the later command registration.
	/// </summary>
	private void InitializeToolWindows(VisualGDBPackageCommon cmdExtension)
	{
		// The three console hosts are stored on packageEventSink rather than in fields of this
		// class, and SetConsoleActivation reaches them through it.
		packageEventSink.programConsole = new ConsoleToolWindowHost<ProgramConsoleToolWindow>(threadMarshaller, this, CommandGroup.ProgramConsoleWindow, true);
		packageEventSink.gdbServerConsole = new ConsoleToolWindowHost<GDBServerConsoleToolWindow>(threadMarshaller, this, CommandGroup.GdbServerConsoleWindow, true);
		packageEventSink.virtualGdbOutput = new ConsoleToolWindowHost<VirtualGDBOutputToolWindow>(threadMarshaller, this, CommandGroup.VirtualGdbOutputWindow, true);

		combinedConsoleWindow = new ToolWindowBinding2<VisualGDB.GUI.Portable.ToolWindows.CombinedOutputToolControl.ControllerImpl, CombinedConsoleToolWindow, ConsoleActivationReason>(threadMarshaller, cmdExtension, CommandGroup.CombinedConsoleWindow, ExtensionFlags.Flag0);
		gdbSessionWindow = new ToolWindowBinding2<VisualGDB.GUI.Portable.Debugging.GDBSessionToolControl.ModelImpl, GDBSessionToolWindow, GDBSessionActivationReason>(threadMarshaller, cmdExtension, CommandGroup.GdbSessionWindow, ExtensionFlags.Flag0);
		diagnosticsWindow = new ToolWindowHost<DiagnosticsToolControl, DiagnosticsToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension);
		embeddedRegistersWindow = new ToolWindowBinding2<VisualGDB.GUI.Portable.Embedded.PeripheralRegisters.HardwareRegistersToolControl.ControllerImpl, EmbeddedRegistersToolWindow, HardwareRegistersActivationReason>(threadMarshaller, cmdExtension, CommandGroup.HardwareRegistersWindow, ExtensionFlags.Flag0);
		logCatWindow = new ToolWindowHost<LogCatWindowBinding, LogCatToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension);
		androidFilesWindow = new ToolWindowHost<AndroidFilesWindowBinding, AndroidFileManagerToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension);
		rawTerminalWindow = new ToolWindowBinding2<GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl, RawTerminalToolWindow, RawTerminalActivationReason>(threadMarshaller, cmdExtension, CommandGroup.RawTerminalWindow, ExtensionFlags.Flag1);
		memoryExplorerWindow = new ToolWindowHost<MemoryExplorerToolControl, MemoryExplorerToolWindow, MemoryExplorerActivationReason>(threadMarshaller, cmdExtension, CommandGroup.MemoryExplorerWindow, true);
		profilerWindow = new ToolWindowHost<ProfilerWindowBinding, ProfilerToolWindow, ProfilerActivationReason>(threadMarshaller, cmdExtension, CommandGroup.ProfilerWindow, false);
		realTimeWatchWindow = new ToolWindowHost<RealTimeWatchToolControl, RealTimeWatchToolWindow, RealTimeWatchActivationReason>(threadMarshaller, cmdExtension, CommandGroup.RealTimeWatchWindow, false);
		integrationTestWindow = new ToolWindowHost<IntegrationTestStatusToolControl, EmbeddedIntegrationTestToolWindow, IntegrationTestActivationReason>(threadMarshaller, cmdExtension, CommandGroup.IntegrationTestWindow, false);
		chronometerWindow = new ToolWindowHost<ChronometerToolControl, ChronometerToolWindow, ChronometerActivationReason>(threadMarshaller, cmdExtension, CommandGroup.ChronometerWindow, false);
		codeCoverageWindow = new ToolWindowHost<CoverageReportsToolControl, CodeCoverageToolWindow, CodeCoverageActivationReason>(threadMarshaller, cmdExtension, CommandGroup.CodeCoverageWindow, true);
		liveTracingWindow = new ToolWindowHost<LiveTracingToolControl, LiveTracingToolWindow, HardwareTracingActivationReason>(threadMarshaller, cmdExtension, CommandGroup.LiveTracingWindow, false);
		cmakeDebuggerWindow = new ToolWindowHost<CMakeDebugToolControl, CMakeDebuggerToolWindow, CMakeDebuggerActivationReason>(threadMarshaller, cmdExtension, CommandGroup.CMakeDebuggerWindow, false);
		xsctSessionWindow = new ToolWindowBinding2<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl, XSCTSessionToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension, CommandGroup.XsctSessionWindow, ExtensionFlags.Flag1);
		pioDebuggerWindow = new ToolWindowHost<PIODebuggerToolControl, PIODebuggerToolWindow, PIODebuggerActivationReason>(threadMarshaller, cmdExtension, CommandGroup.PioDebuggerWindow, false);
		profilingReportsWindow = new ToolWindowHost<ProjectReportsToolControl, ProfilingReportsToolWindow, ProjectReportsActivationReason>(threadMarshaller, cmdExtension, CommandGroup.ProjectReportsWindow, true);
		liveWatchWindow = new ToolWindowHost<LiveWatchToolControl, LiveWatchToolWindow, LiveWatchActivationReason>(threadMarshaller, cmdExtension, CommandGroup.LiveWatchWindow, true);
		visualWatchWindow = new ToolWindowHost<VisualWatchToolControl, VisualWatchToolWindow, VisualWatchActivationReason>(threadMarshaller, cmdExtension, CommandGroup.VisualWatchWindow, true);
		advancedBuildLogWindow = new ToolWindowHost<AdvancedBuildLogToolControl, AdvancedBuildLogToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension, CommandGroup.AdvancedBuildLogWindow, true);
		codeExplorerWindow = new ToolWindowHost<CodeExplorerToolControl, CodeExplorerToolWindow, CodeExplorerActivationReason>(threadMarshaller, cmdExtension, CommandGroup.CodeExplorerWindow, true);
		codeExplorerDetailsWindow = new ToolWindowHost<CodeExplorerDetailsToolControl, CodeExplorerDetailsToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension);
		sshChannelWindow = new ToolWindowHost<SshChannelToolControl, SSHChannelToolWindow, SSHConsoleActivationReason>(threadMarshaller, cmdExtension, CommandGroup.SshConsoleWindow, false);
		cppEngineStatusWindow = new ToolWindowHost<ClangIntellISenseDiagnosticsToolControl, CppEngineStatusToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension);
		// This binding is created with a null command group, unlike the other ToolWindowBinding2
		// instances.
		findSymbolResultsWindow = new ToolWindowBinding2<GardaTec.Search.SymbolResultsToolWindow.ModelImpl, VisualGDB.VSPackage.FindSymbolResultsToolWindow, FindSymbolResultsBinding.ActivationReason>(threadMarshaller, cmdExtension, null, ExtensionFlags.Flag0);
		preprocessorLensWindow = new ToolWindowHost<PreprocessorLensBinding, PreprocessorLensToolWindow, ToolWindowActivationReason>(threadMarshaller, cmdExtension);
		tracepointListWindow = new ToolWindowHost<TracePointsToolControl, TracepointListWindow, SoftwareTracingActivationReason>(threadMarshaller, cmdExtension, CommandGroup.SoftwareTracingWindow, true);
		traceDataWindow = new ToolWindowHost<TraceDataToolControl, TraceDataWindow, SoftwareTracingActivationReason>(threadMarshaller, cmdExtension);
		smartTerminalWindow = new ToolWindowBinding2<GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl, VisualGDB.VSPackage.SmartTerminalToolWindowObject, ToolWindowActivationReason>(threadMarshaller, cmdExtension, CommandGroup.SmartTerminalWindow, ExtensionFlags.Flag1 | ExtensionFlags.Flag2);
		aiSessionWindow = new ToolWindowBinding2<ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl, VisualGDB.VSPackage.AISessionToolWindowObject, ToolWindowActivationReason>(threadMarshaller, cmdExtension, CommandGroup.AiSessionWindow, ExtensionFlags.Flag1 | ExtensionFlags.Flag2);
		aiContextWindow = new ToolWindowBinding2<ObroVex.GUI.ToolWindows.ContextFineTuningWindow.ModelImpl, VisualGDB.VSPackage.AIContextToolWindowObject, ToolWindowActivationReason>(threadMarshaller, cmdExtension, CommandGroup.AiContextWindow, ExtensionFlags.Flag1 | ExtensionFlags.Flag2);
		aiDiagnosticsWindow = new ToolWindowBinding2<ObroVex.GUI.ToolWindows.AIDiagnosticsToolWindow.ViewModel, VisualGDB.VSPackage.AIDiagnosticsToolWindowObject, ToolWindowActivationReason>(threadMarshaller, cmdExtension, CommandGroup.AiDiagnosticsWindow, ExtensionFlags.Flag1 | ExtensionFlags.Flag2);

		// The language service may be absent, and then neither callback is installed. The
		// preprocessor lens hook below is set either way.
		var languageService = PackageCommon.GetCppLanguageServiceInstance();
		if (languageService != null)
		{
			// CreateCodeJumpPopup and UpdateCodeExplorerCommand are handed to the inner service as
			// delegates, so the service calls back into this instance.
			languageService.InnerService.p1.j = CreateCodeJumpPopup;
			languageService.InnerService.k4(UpdateCodeExplorerCommand);
		}
		PreprocessorLensControl.ActivateControl = OpenPreprocessorLens;

		// Each window's CloseRequested handler is subscribed before the window is added to
		// registeredCommands, so the handler is already in place when registration sees the
		// window.
		gdbSessionWindow.CloseRequested += ShowGdbSession;
		registeredCommands.Add(gdbSessionWindow);
		logCatWindow.CloseRequested += ShowEditorToolWindow;
		registeredCommands.Add(logCatWindow);
		embeddedRegistersWindow.CloseRequested += ShowHardwareRegisters;
		registeredCommands.Add(embeddedRegistersWindow);
		realTimeWatchWindow.CloseRequested += ShowRealTimeWatch;
		registeredCommands.Add(realTimeWatchWindow);
		integrationTestWindow.CloseRequested += ShowIntegrationTests;
		registeredCommands.Add(integrationTestWindow);
		chronometerWindow.CloseRequested += ShowChronometer;
		registeredCommands.Add(chronometerWindow);
		liveTracingWindow.CloseRequested += ShowLiveTracing;
		registeredCommands.Add(liveTracingWindow);
		rawTerminalWindow.CloseRequested += ShowRawTerminal;
		registeredCommands.Add(rawTerminalWindow);
		profilerWindow.CloseRequested += ShowProfiler;
		registeredCommands.Add(profilerWindow);
		liveWatchWindow.CloseRequested += ShowLiveWatch;
		registeredCommands.Add(liveWatchWindow);
		visualWatchWindow.CloseRequested += ShowVisualWatch;
		registeredCommands.Add(visualWatchWindow);
		sshChannelWindow.CloseRequested += ShowSshConsole;
		registeredCommands.Add(sshChannelWindow);
		// The advanced build log has no CloseRequested hookup. Its show method is passed to
		// ProjectLoadNotifier instead.
		ProjectLoadNotifier.l1(ShowAdvancedBuildLog);
		// The event sink receives the list at this point. combinedConsoleWindow and
		// pioDebuggerWindow are added only after this call.
		packageEventSink.AddToolWindows(registeredCommands);
		combinedConsoleWindow.CloseRequested += ShowCombinedConsole;
		registeredCommands.Add(combinedConsoleWindow);
		pioDebuggerWindow.CloseRequested += ShowPicoDebugger;
		registeredCommands.Add(pioDebuggerWindow);
		// Command registration runs last, after every window field above has been assigned.
		RegisterMainCommands(cmdExtension);
		RegisterContextCommands(cmdExtension);
		RegisterProjectCommands(cmdExtension);
	}

	/// <summary>
	/// With separate console windows, each flag activates its own console. Otherwise either flag
	/// shows the combined window once, so (true, true) leads to a single ShowForReason call and
	/// (false, false) to none.
	/// </summary>
	public void SetConsoleActivation(bool activateConsole, bool activateGdbrun)
	{
		if (ConsoleWindowSet.SeparateConsoleWindows)
		{
			if (activateConsole)
				packageEventSink.programConsole.ActivateWindow(ConsoleActivationReason.Output);
			if (activateGdbrun)
				packageEventSink.gdbServerConsole.ActivateWindow(ConsoleActivationReason.Output);
		}
		else
		{
			if (activateConsole || activateGdbrun)
				combinedConsoleWindow.ShowForReason(ConsoleActivationReason.Output, null);
		}
	}

	/// <summary>
	/// Repairs the process PATH without asking. The other two variables are changed only after the
	/// user agrees, and those changes are written to the user environment.
	/// </summary>
	private void SyncEnvironmentVariables()
	{
		string visualGdbDir = GetVisualGdbDirectory();
		// Trailing backslashes are trimmed so a stored value such as "C:\Tools\" compares equal to
		// "C:\Tools" from GetVisualGdbDirectory.
		string currentDir = Environment.GetEnvironmentVariable("VISUALGDB_DIR");
		if (currentDir != null)
			currentDir = currentDir.TrimEnd('\\');

		// Without a target argument this only changes the current process's PATH, falling back to
		// the system directory when PATH is empty.
		if (MeldeTia.Tools.DataExtensions.IsNullOrEmpty(Environment.GetEnvironmentVariable("PATH")))
			Environment.SetEnvironmentVariable("PATH", Environment.SystemDirectory);

		// The comparison ignores case, and the prompt is shown only on a mismatch because &&
		// short-circuits. An unset variable leaves currentDir null, which compares unequal to a
		// non-null directory and triggers the prompt.
		if (StringComparer.InvariantCultureIgnoreCase.Compare(visualGdbDir, currentDir) != 0 && Dialogs2.j("The {0} environment variable is not set correctly. Do you want to set it to {1}?", new object[] { "VISUALGDB_DIR", visualGdbDir }))
		{
			// Writing with EnvironmentVariableTarget.User stores the value for the user but does
			// not change the running process's copy, which is why a restart is asked for.
			Environment.SetEnvironmentVariable("VISUALGDB_DIR", visualGdbDir, EnvironmentVariableTarget.User);
			Dialogs2.k1("Environment updated. Please restart Visual Studio using Start menu (or re-login to ensure the changes take effect).");
		}

		// Only an empty or missing LOCALAPPDATA triggers the prompt, and the same
		// ExtensionHost.v1() result is used in the message and in the stored value.
		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOCALAPPDATA")) && Dialogs2.j1("The LOCALAPPDATA environment variable is not set correctly. Do you want to set it to " + ExtensionHost.v1() + "?"))
		{
			Environment.SetEnvironmentVariable("LOCALAPPDATA", ExtensionHost.v1(), EnvironmentVariableTarget.User);
			Dialogs2.k1("Environment updated. Please restart Visual Studio using Start menu (or relogin to ensure the changes take effect).");
		}
	}

	/// <summary>
	/// Reads a machine-wide registry switch. A 64-bit process (IntPtr.Size == 8) looks under
	/// Wow6432Node, where 32-bit registrations appear. A missing key gives a null value and false.
	/// Only an integer value counts, so a DWORD 1 gives true and a string "1" gives false.
	/// </summary>
	public static bool IsAndroidEnabled
	{
		get
		{
			string keyPath = (IntPtr.Size == 8 ? "SOFTWARE\\Wow6432Node" : "SOFTWARE") + "\\Dravidor\\VisualGDB\\Settings\\Android";
			object value;
			using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
				value = key?.GetValue("Enabled");
			if (value is int)
				return (int)value != 0;
			return false;
		}
	}

	/// <summary>
	/// The directory is computed on the first call and kept in a shared field, and later calls
	/// return the stored string without recomputing it.
	/// </summary>
	private string GetVisualGdbDirectory()
	{
		if (DirectoryCache.f.c == null)
			DirectoryCache.f.c = Path.GetDirectoryName(ExtensionHost.d());
		return DirectoryCache.f.c;
	}

	/// <summary>
	/// Each Android tool path is filled only while it is empty. A found path is accepted only if
	/// the directory exists, and Save runs once at the end if anything changed. The outer catch
	/// swallows any failure, and then values already assigned stay in memory unsaved.
	/// </summary>
	private void PopulateAndroidToolPaths(VisualGDBSettings settings)
	{
		try
		{
			bool changed = false;
			if (string.IsNullOrEmpty(settings.Android.Tools.AndroidStudioPath))
			{
				// The root key comes from ExtensionHost.o3() instead of a fixed hive. A null
				// result at either step ends in a null path, thanks to the null-conditional
				// operators.
				string path = ExtensionHost.o3()?.OpenSubKey("SOFTWARE\\Android Studio")?.GetValue("Path") as string;
				if (path != null && Directory.Exists(path))
				{
					settings.Android.Tools.AndroidStudioPath = path;
					changed = true;
				}
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.SDKPath))
			{
				// The SDK location is read from LocalMachine. The NDK and Ant entries below are
				// read from the current user's key under the IDE's registry root with "_Config"
				// appended.
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Android SDK Tools");
				string path = key == null ? null : key.GetValue("Path") as string;
				// Each key is disposed right after its value is read. key?.Dispose() handles a
				// missing key.
				key?.Dispose();
				if (path != null && Directory.Exists(path))
				{
					settings.Android.Tools.SDKPath = path;
					changed = true;
				}
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.NDKPath))
			{
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Dte.RegistryRoot + "_Config\\setup\\vs\\SecondaryInstaller\\AndroidNDK");
				string path = key == null ? null : key.GetValue("NDK_HOME") as string;
				key?.Dispose();
				if (path != null && Directory.Exists(path))
				{
					settings.Android.Tools.NDKPath = path;
					changed = true;
				}
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.ANTPath))
			{
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Dte.RegistryRoot + "_Config\\setup\\vs\\SecondaryInstaller\\Ant");
				string path = key == null ? null : key.GetValue("ANT_HOME") as string;
				key?.Dispose();
				if (path != null && Directory.Exists(path))
				{
					settings.Android.Tools.ANTPath = path;
					changed = true;
				}
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.JDKPath))
			{
				// The JDK lookup has its own try, so a failure there leaves the earlier finds to
				// be saved. changed is set whenever the call returns, whatever value it gives.
				try
				{
					settings.Android.Tools.JDKPath = AndroidSdkSetupPage.o2();
					changed = true;
				}
				catch
				{
				}
			}
			if (changed)
				settings.Save();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Each helper is null-checked because any of them may never have been created.
	/// </summary>
	public void Dispose()
	{
		deadlockDetector?.Dispose();
		solutionBuildManagerBinding?.Dispose();
		// Interlocked.Exchange takes the builder and clears the field in one step, so a repeated
		// or concurrent Dispose finds null and does not dispose it twice. The builder's Dispose
		// then runs on a new thread, and this method does not wait for it.
		InlineBuilder builder = System.Threading.Interlocked.Exchange(ref inlineBuilder, null);
		if (builder != null)
			new System.Threading.Thread(builder.Dispose).Start();
		if (documentEvents != null)
		{
			documentEvents.Dispose();
			documentEvents = null;
		}
		DebugSessionHub?.Dispose();
	}

	/// <summary>
	/// The two callbacks are wrapped in settingsCache and commandRegistry and registered together
	/// with the shell debugger, a helper executable name, and the engine and port-supplier
	/// identifiers. Any failure is caught, so package initialization continues without this hookup.
	/// </summary>
	private void RegisterDebugger()
	{
		try
		{
			ServiceProvider serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte);
			IVsDebugger debugger = (IVsDebugger)serviceProvider.GetService(typeof(SVsShellDebugger));
			settingsCache = new SettingsCache(TryGetRedirectedLaunch);
			commandRegistry = new CommandRegistry(TrySaveProjectSettings);
			DebuggerRegistry.f().a(debugger, settingsCache, commandRegistry, "UseStartDebugWithGDBCommand.exe", GDBDebugEngine.d, GDBPortSupplier.g);
		}
		catch (Exception e)
		{
			Dialogs2.b(e);
		}
	}

	/// <summary>
	/// Finds the project owning the settings file, serializes launch options built from that
	/// project and its loaded settings into the file named by ExtensionHost.n3(), and returns that
	/// path. No project, or any exception, gives false with launchOptionsFile left null.
	/// </summary>
	private bool TrySaveProjectSettings(string settingsFile, string arguments, out string launchOptionsFile)
	{
		launchOptionsFile = null;
		try
		{
			EnvDTE.Project project = ProjectFinder.m(Dte, settingsFile);
			if (project == null)
				return false;

			string fileName = ExtensionHost.n3();
			BSPEngine.XmlTools.SaveObject(LaunchOptionsFactory.a(WrapProject(project, true), SettingsLoader.q(new ProjectSettingsFileInfo(settingsFile))), fileName, new Type[0]);
			launchOptionsFile = fileName;
			return true;
		}
		catch (Exception e)
		{
			Diagnostics2.Log.Error(e, "Failed to query project information for 'launch without debugging'");
			return false;
		}
	}

	/// <summary>
	/// Checks run in a fixed order. An empty or whitespace executable returns false. Quick Debug
	/// interception wins over everything else. A ".vgdbsettings" path is matched to its project.
	/// Any other non-".exe" name returns false.
	/// </summary>
	private bool TryGetRedirectedLaunch(string executable, string arguments, out string launchOptions)
	{
		try
		{
			// A null executable also stops here, since executable?.Trim() is null, so the null
			// checks further down are always satisfied.
			if (string.IsNullOrEmpty(executable?.Trim()))
			{
				Diagnostics2.Log.Info("ShouldRedirectToVisualGDBImpl() with empty launched exe.");
				launchOptions = null;
				return false;
			}

			Diagnostics2.Log.Info("ShouldRedirectToVisualGDBImpl(): " + executable + " " + arguments);
			launchOptions = null;
			if (QuickDebugPreset.InterceptNormalDebugging && QuickDebugPreset.LastUsedPreset != null)
			{
				ExtensionHost.u2("Launching last used Quick Debug preset instead of the current project. Use the Quick Debug window to disable this option.");
				launchOptions = BSPEngine.XmlTools.SaveObjectToString(new GDBSessionLaunchOptions { QuickDebugPreset = QuickDebugPreset.LastUsedPreset, PresetFileName = QuickDebugPreset.LastUsedPreset.SavedFileName }, new Type[0]);
				return true;
			}

			EnvDTE.Project project = null;
			// Examples: "app.vgdbsettings" resolves with its project, "a.exe" resolves with a null
			// project, and "run.bat" returns false with launchOptions null.
			if (executable != null && executable.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
				project = ProjectFinder.m(Dte, executable);
			else if (executable != null && !executable.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
				return false;

			launchOptions = BSPEngine.XmlTools.SaveObjectToString(LaunchOptionsResolver.ResolveLaunchOptions(this, project, null), new Type[0]);
			return true;
		}
		catch (Exception e)
		{
			Dialogs2.b(e);
			launchOptions = null;
			return false;
		}
	}

	/// <summary>
	/// Returns null for a null project, for a project that is a VcProjectMarker, or on any
	/// exception, and writes a message in each case. Otherwise it returns the full paths of the
	/// project files that match the extension.
	/// </summary>
	public string[] GetNatvisFiles(EnvDTE.Project project, string extension)
	{
		if (project == null)
		{
			ExtensionHost.u2("Cannot determine the list of " + extension + " files - no main project detected");
			return null;
		}

		try
		{
			if (project is VcProjectMarker)
			{
				ExtensionHost.u2(project.Name + " is not a VC++ project. Skipping search for " + extension + " files");
				return null;
			}

			// A null wrapper is turned into an exception so that it goes through the same
			// catch-and-report path.
			VcProjectWrapper wrapper = VcProjectProvider.WrapProject(project.DTE.Solution, project);
			if (wrapper == null)
				throw new Exception("Cannot create a project wrapper for the current VS version");

			// The project's file objects, the GetFullPath selector and the extension filter are
			// passed to DataExtensions2.d1, and its result is returned as the file list.
			string[] files = DataExtensions2.d1<IProjectFile, string>(wrapper.AllFileObjects, GetFullPath, file => MatchesExtension(file, extension));
			ExtensionHost.u2("Found " + files.Length.ToString() + " .natvis files in the current project");
			return files;
		}
		catch (Exception e)
		{
			ExtensionHost.u2("Cannot determine the list of natvis files - " + e.Message);
			return null;
		}
	}

	/// <summary>
	/// Starts a session through the shell debugger using a custom engine. The executable name is a
	/// placeholder, and the real configuration travels as serialized options in bstrOptions. Errors
	/// are logged and rethrown to the caller.
	/// </summary>
	internal void StartDebugSession(GDBSessionLaunchOptions options, bool launchNoDebug = false)
	{
		try
		{
			ServiceProvider serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte);
			IVsDebugger debugger = (IVsDebugger)serviceProvider.GetService(typeof(SVsShellDebugger));
			VsDebugTargetInfo tgt = default(VsDebugTargetInfo);
			// cbSize must equal the marshaled size of the structure, and the same value sizes the
			// unmanaged buffer below.
			tgt.cbSize = (uint)Marshal.SizeOf(typeof(VsDebugTargetInfo));
			tgt.dlo = DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
			tgt.bstrExe = "VisualGDBUnused.exe";
			tgt.bstrCurDir = ".";
			tgt.bstrArg = null;
			tgt.bstrRemoteMachine = null;
			tgt.fSendStdoutToOutputWindow = 0;
			tgt.clsidCustom = GDBDebugEngine.d;
			tgt.clsidPortSupplier = GDBPortSupplier.g;
			tgt.bstrPortName = "$default";
			tgt.bstrOptions = BSPEngine.XmlTools.SaveObjectToString(options, ExtensionHost.f());
			tgt.grfLaunch = 0;
			// A no-debug launch sets the 512 flag in grfLaunch. Otherwise grfLaunch stays zero.
			if (launchNoDebug)
				tgt.grfLaunch |= 512u;
			IntPtr pInfo = Marshal.AllocCoTaskMem((int)tgt.cbSize);
			// fDeleteOld is false because the freshly allocated buffer holds no earlier structure
			// to release.
			Marshal.StructureToPtr(tgt, pInfo, false);
			try
			{
				debugger.LaunchDebugTargets(1, pInfo);
			}
			finally
			{
				if (pInfo != IntPtr.Zero)
				{
					// DestroyStructure frees the strings that StructureToPtr allocated for the
					// string fields, and it must run before the buffer itself is freed.
					Marshal.DestroyStructure(pInfo, typeof(VsDebugTargetInfo));
					Marshal.FreeCoTaskMem(pInfo);
				}
			}
		}
		catch (Exception e)
		{
			Diagnostics2.Log.Error(e, "failed to start a debug session");
			throw;
		}
	}

	/// <summary>
	/// The value is unboxed to bool, so a non-bool argument throws InvalidCastException and null
	/// throws NullReferenceException. Without a buildTracker the value is ignored.
	/// </summary>
	private void ApplyBoolSetting(object obj)
	{
		if (buildTracker != null)
			buildTracker.g = (bool)obj;
	}

	#endregion
}
#endregion
