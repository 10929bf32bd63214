/*
 * Runs a GDB debug session against a local or remote Unix-style target by overriding the hooks
 * that DebugSessionBase calls during launch. ConfigureDebugger sets the shared-library search
 * path, the sysroot, the debug-file directory, shared-library symbol filtering and the symbol
 * index cache. SetupTerminal decides where the program's console output goes.
 * CollectDeployedArtifacts and CreateTarget turn the main output and the dependent artifacts into
 * file transfers, optionally through copies with debug symbols stripped. BuildLaunchCommand
 * assembles a shell line of environment exports, a cd and the program command for running without
 * the debugger, while the coverage and live-watch members reuse the same Settings and Context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using MeldeTia;
using MeldeTia.Tools;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using Process = System.Diagnostics.Process;

class RemoteGdbSession : DebugSessionBase, IGdbLaunchSupport, IDebugSessionHost
{
    private readonly GDBSessionLaunchOptions m_SessionLaunchOptions;
    /// <summary>
    /// Kept in addition to the base class's copy so that the subsystem-specific options (X11 mode,
    /// deployment, coverage, symbol handling) can be read without casts.
    /// </summary>
    private RemoteDebugSubsystemSettings Settings;
    /// <summary>
    /// Set only in ConfigureDebugger, and only when the Ultimate edition check passes and the
    /// active host provides a loader. It stays subscribed to the session's thread and library
    /// events until Dispose releases it.
    /// </summary>
    private DebugTipNotifier.SymbolLoader m_AddSymbolCommands;
    /// <summary>
    /// Read once per instance from the known debugger data file and handed to the base class
    /// through StepOverContext.
    /// </summary>
    private readonly StepOverInterruptsContext SchedulerLockingCommands = KnownDataFiles.LinuxDebugger.Value.SchedulerLockingCommands;

    public RemoteGdbSession(DebugLaunchContext connection, RemoteDebugSubsystemSettings settings, GDBSessionLaunchOptions sessionLaunchOptions) : base(connection, settings, sessionLaunchOptions)
    {
        m_SessionLaunchOptions = sessionLaunchOptions;
        Settings = settings;
    }

    public override StepOverInterruptsContext StepOverContext => SchedulerLockingCommands;

    /// <summary>
    /// A run that collects code coverage lets the program end, which writes the coverage data.
    /// </summary>
    public bool ContinueAfterTests => CoverageTracker != null;

    /// <summary>
    /// Builds the environment for a debugger-side tool. DISPLAY is set only for the Remote and
    /// Disabled X11 modes, so any other mode keeps whatever value the environment already had.
    /// </summary>
    protected override void ConfigureEnvironment(DebugTool tool, CommandLineAction action)
    {
        if (action.Environment == null)
            action.Environment = new ModifiedEnvirionment();

        switch (Settings.X11WindowMode)
        {
            case VisualGDBProjectHelpers.X11Mode.Remote:
                action.Environment.Set("DISPLAY", ":0");
                break;
            case VisualGDBProjectHelpers.X11Mode.Disabled:
                // An empty DISPLAY keeps the debugged program from reaching an X server.
                action.Environment.Set("DISPLAY", "");
                break;
        }

        // Library folders come from two sources. The first is the user's LdLibraryPath, split on
        // ';' after variable expansion, with no duplicate check. The second is the parent folder
        // of each extra IDE library, added only if it is not already in the list.
        List<string> folders = new List<string>();
        if (!string.IsNullOrEmpty(Settings.LdLibraryPath))
            folders.AddRange(Context.BuildEnv.ExpandVariables(Settings.LdLibraryPath).Split(';'));

        var ide = Context.IdeInfo;
        if (ide?.ExtraLibrariesForLDLibraryPath != null)
            foreach (var lib in ide.ExtraLibrariesForLDLibraryPath)
            {
                var folder = PathUtil2.ParentDirectory(Context.BuildEnv.ExpandVariables(lib));
                if (folders.IndexOf(folder) == -1)
                    folders.Add(folder);
            }

        // LD_LIBRARY_PATH is exported only for the generic tool or when no gdbserver is used. For
        // example, "/opt/a;/opt/b" becomes "/opt/a:/opt/b:%LD_LIBRARY_PATH%", so the inherited
        // value is searched last.
        if (folders.Count > 0)
            if (tool == DebugTool.Generic || GdbServer == null)
                action.Environment.Set("LD_LIBRARY_PATH", string.Join(":", folders.AppendSlow("%LD_LIBRARY_PATH%").ToArray()));
    }

    /// <summary>
    /// Returns the folder that contains the file, or null for a null path. Unix hosts use the
    /// project's own parent-directory helper and other hosts use Path.GetDirectoryName, so
    /// separators follow the host's conventions.
    /// </summary>
    private string MakeCanonicalNonEmptySourceFolder(string file)
    {
        if (file == null)
            return null;
        if (Context.IsUnixHost)
            return PathUtil2.ParentDirectory(file);
        else
            return Path.GetDirectoryName(file);
    }

    /// <summary>
    /// Applies only to remote sessions. It lets gdb find the project's shared libraries on the
    /// build machine instead of pulling them from the target.
    /// </summary>
    private void _ConfigureSharedLibrarySearchPath()
    {
        if (!Context.IsRemote)
            return;

        string timeSysroot = Context.BuildEnv.ExpandVariables("$(TargetPath)");
        // The folder of the expanded $(TargetPath) comes first, followed by the folders of
        // dependent artifacts built on the same build host. Null or empty entries and repeats are
        // dropped, so "/b/app" plus "/b/libx.so" gives just "/b".
        string[] paths = (Context.IdeInfo?.DependentArtifacts).EnsureNotNull().Where(x => x.IsSameBuildMachine(Context.BuildHost)).Select(x => MakeCanonicalNonEmptySourceFolder(x.BuildPath)).PrependSlow(MakeCanonicalNonEmptySourceFolder(timeSysroot)).ExceptNullOrEmpty().Distinct().ToArray();

        if (paths.Length == 0)
            return;

        // gdb on a Unix host expects ':' between entries. On other hosts ';' is used and
        // backslashes become forward slashes, so "C:\b\out" is passed as "C:/b/out".
        if (Context.IsUnixHost)
            Session.ExecuteMi("-gdb-set solib-search-path " + string.Join(":", paths), default(CommandOptions2));
        else
            Session.ExecuteMi("-gdb-set solib-search-path " + string.Join(";", paths).Replace('\\', '/'), default(CommandOptions2));
    }

    /// <summary>
    /// Chooses how a running target is interrupted. Sending Ctrl+C to the gdbserver process wins
    /// when its settings request it, then the attached transport, and otherwise gdb itself is asked
    /// to interrupt.
    /// </summary>
    protected override IInterruptHandler CreateInterruptStrategy()
    {
        if (GdbServer?.ServerSettings?.SendCtrlCToGDBServer ?? false)
            return new CtrlCInterruptHandler(GdbServer.ServerProcess);
        else if (Session.IsTransportAttached)
            return new TransportInterruptHandler();
        else
            return new GdbInterruptHandler(Session);
    }

    /// <summary>
    /// Runs after gdb has started. The library search path is set first, then the remote sysroot
    /// and debug-file directory, and finally the edition-gated symbol features.
    /// </summary>
    protected override void ConfigureDebugger()
    {
        _ConfigureSharedLibrarySearchPath();

        if (Context.IsRemote)
        {
            string oldSysroot = Session.GetGdbSetting("sysroot");
            // gdb's "target:" value and an empty value both mean no local sysroot, so both fall
            // through to the toolchain lookup below.
            if (oldSysroot == "target:" || oldSysroot == "")
                oldSysroot = null;

            if (oldSysroot == null)
                try
                {
                    var lookup = Context.Toolchain;

                    if (lookup != null)
                    {
                        var sysroot = lookup.SysrootConfig.SysrootPath;

                        // Only a sysroot that lives on the build machine is usable by gdb. The
                        // relative path is resolved against the toolchain directory, and gdb is
                        // queried again so that later steps see the value it actually accepted.
                        if (sysroot != null && lookup.SysrootConfig.IsOnBuildMachine)
                        {
                            string abs = Path.Combine(lookup.ToolchainDirectory, sysroot).Replace('\\', '/');
                            Session.ExecuteCommandFormat("-gdb-set sysroot " + abs, new object[0]);
                            oldSysroot = Session.GetGdbSetting("sysroot");
                        }
                    }
                }
                catch (Exception Exc)
                {
                    Diagnostics2.Log.Error(Exc, "Failed to set gdb's sysroot");
                }

            string newDebugSymbols = Session.GetGdbSetting("debug-file-directory");
            // Redirects separate debug info into the sysroot when gdb's debug-file directory lies
            // outside it, compared case-insensitively. With sysroot "C:/tc/sysroot" and
            // "/usr/lib/debug", the directory becomes "C:/tc/sysroot/usr/lib/debug".
            if (oldSysroot != null && newDebugSymbols != null && !newDebugSymbols.StartsWith(oldSysroot, StringComparison.CurrentCultureIgnoreCase))
            {
                string cygdebug = oldSysroot.Replace('\\', '/');
                Session.ExecuteMi("-gdb-set debug-file-directory " + cygdebug + "/usr/lib/debug", default(CommandOptions2));
            }
        }

        if (EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
        {
            // When no shared-library settings exist, symbols for all libraries are loaded. When
            // loading is selective, a prompt handler answers gdb's per-library questions and the
            // loader is created in filtered mode.
            var loadAllSymbols = Settings.SharedLibrarySymbols?.LoadAllSymbols ?? true;

            if (!loadAllSymbols)
                Session.PromptHandler = new SharedLibrarySymbolFilter(Settings.SharedLibrarySymbols);

            m_AddSymbolCommands = (AppHost.ActionRunner.ActiveSession?.ActiveHost as MemoryExplorerHost)?.BackendHelper?.CreateSymbolLoader(Context.ProjectSettings.SavedFileName, !loadAllSymbols);

            if (m_AddSymbolCommands != null)
            {
                // Both handlers are attached to session events here and remain attached until
                // Dispose calls Release on the loader.
                Session.ThreadElapsed += m_AddSymbolCommands.OnThreadElapsed;
                Session.LibraryLoaded += m_AddSymbolCommands.OnLibraryLoaded;
            }

            if (Settings.IndexDebugSymbols)
            {
                // The cache directory falls back to the shared symbol cache location for local or
                // remote sessions. Backslashes are normalized because gdb is given the path
                // literally.
                var indexDir = Context.BuildEnv.ExpandVariables(Settings.SymbolIndexDirectory ?? RemoteDebugSession.GetSymbolCacheDirectory(Context.IsRemote)).Replace('\\', '/');

                Session.ExecuteMi("-gdb-set index-cache directory " + indexDir, default(CommandOptions2));
                Session.ExecuteMi("-gdb-set index-cache on", default(CommandOptions2));
            }
        }
    }

    /// <summary>
    /// Returns null outside the Ultimate edition or without a context. Linux profiling settings
    /// from the launch options take precedence over the subsystem's dynamic-analysis settings.
    /// </summary>
    protected override LocalAnalysisBackend CreateProfiler()
    {
        var conn = Context;
        if (conn != null && EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false))
        {
            if (m_SessionLaunchOptions?.ProfilingSettings?.Linux != null)
                return new CallgrindProfiler(conn, m_SessionLaunchOptions.ProfilingSettings);
            else
                return Settings.DynamicAnalysis != null ? new ValgrindAnalyzer(conn, Settings.DynamicAnalysis) : null;
        }

        return null;
    }

    /// <summary>
    /// Skipped when a gdbserver is used, because then the program's console is not attached through
    /// gdb's inferior tty.
    /// </summary>
    protected override void SetupTerminal(CommandRunner2 ActiveBackend, ModifiedEnvirionment env)
    {
        if (GdbServer != null)
            return;

        NullTerminal MessageSuppressor;

        if (Settings.SuppressTTYCreation)
        {
            // The placeholder terminal is disconnected at once with an explanation, so the user
            // sees why there is no program console.
            MessageSuppressor = new NullTerminal("Console");

            MessageSuppressor.Disconnect("Program console creation disabled via settings.\n");
            SetInferiorTerminal(MessageSuppressor, GdbLogSink.LogLevel.Program);
            return;
        }

        ConsoleTerminal preferredSettings = new ConsoleTerminal
        {
            ProgramPath = PathUtil2.Canonicalize(Context.MainOutput)
        };

        // Falls back to the target runner when the caller passes no backend.
        var backend = ActiveBackend ?? TargetRunner;

        string preferredTTY;

        if (!string.IsNullOrEmpty(Settings.CustomTerminalProgram))
        {
            Context.ReportLine("Launching custom terminal", OutputLineType.Info);
            Context.ReportLine(Settings.CustomTerminalProgram.ToString(), OutputLineType.Info);

            string terminalProgram = Context.BuildEnv.ExpandVariables(Settings.CustomTerminalProgram);

            // A null result means no tty could be obtained. The terminal's launcher is still set
            // to the custom program, so the program path shown is the terminal's rather than the
            // project output's.
            preferredTTY = LaunchX11Terminal(backend, preferredSettings, terminalProgram, env);
            if (preferredTTY != null)
                preferredSettings.TextReceived("Program output is forwarded to " + Settings.CustomTerminalProgram, SwitchState.Off);

            preferredSettings.ProgramPath = PathUtil2.Canonicalize(terminalProgram);
            preferredSettings.Launcher = new CommandLineAction
            {
                Command = terminalProgram, Environment = env
            };
        }
        else
        {
            // A pseudo terminal on the target supplies both the tty path and a forwarder for the
            // output. Without a forwarder, remote runs give up on the tty, while local runs keep
            // whatever path was returned.
            var oldForwarder = backend.target.OpenPseudoTerminal(preferredSettings, out preferredTTY);
            if (oldForwarder != null)
                preferredSettings.ProgramOutputForwarder = oldForwarder;
            else
            {
                if (!backend.IsLocal)
                {
                    preferredTTY = null;
                    preferredSettings.TextReceived("Cannot create a temporary PTS tty. Program output won't be forwarded.", SwitchState.Off);
                }
            }
        }

        SetInferiorTerminal(preferredSettings, GdbLogSink.LogLevel.Program);
        if (preferredTTY != null)
        {
            // Real tty paths start with "/dev" and contain no spaces. Anything else usually means
            // extra text was mixed into the shell output. Accepting the offer to see instructions
            // opens them and cancels the launch.
            if (string.IsNullOrEmpty(preferredTTY) || preferredTTY.Contains(" ") || !preferredTTY.StartsWith("/dev"))
                if (Dialogs2.AskYesNo(string.Format("Warning: suspicious Pseudo-TTY path detected: {0}. This can be caused by incorrectly configured SSHD server. Do you want to see instructions on fixing it?", preferredTTY)))
                {
                    Process.Start("http://support.example/KB/?ProblemID=motd");
                    throw new OperationCanceledException();
                }

            // The tty is set on the inferior only after the terminal is registered, so output from
            // the first instruction onward reaches it.
            Session.ExecuteMi("-inferior-tty-set " + preferredTTY, default(CommandOptions2));
        }
    }

    /// <summary>
    /// Returns null for a null artifact and for any artifact that should not be sent (condition
    /// Never, a static library when those are excluded, or a different host when that is not
    /// allowed). Callers drop those nulls.
    /// </summary>
    private DeploymentModel.DeploymentTarget CreateTarget(DependentArtifact a, bool strip)
    {
        if (a == null || a.DeploymentCondition.GetValueOrDefault() == RemoteDebugSubsystemSettings.DeploymentCondition.Never)
        {
            Diagnostics2.Log.Info("Deployment disabled for " + a?.BuildPath);
            return null;
        }

        var transfer = new FileTransferAction
        {
            SourceHost = a.BuildHost, SourceFilePath = a.BuildPath, DestinationHost = a.DeploymentHost, DestinationFilePath = a.DeploymentPath
        };

        // The stripped copy is used only when stripping is enabled in the settings, the artifact
        // has debug symbols and the strip argument is false.
        if (Settings.StripDebugSymbolsDuringDeployment && a.ContainsDebugSymbols && !strip)
            try
            {
                var buildFS = Context.BuildRunner;
                if (buildFS.FileExists(transfer.SourceFilePath))
                {
                    var strippedPath = transfer.SourceFilePath + "-stripped";
                    // The stripped file is regenerated when it is missing or not newer than its
                    // source, so repeated deployments of an unchanged binary reuse it.
                    if (!buildFS.FileExists(strippedPath) || buildFS.controller.GetFileInfo(strippedPath).ModifiedTime <= buildFS.controller.GetFileInfo(transfer.SourceFilePath).ModifiedTime)
                    {
                        try
                        {
                            var objcopyPath = Context?.Toolchain?.GetToolPath(KnownToolchainTool.Objcopy, true);
                            if (objcopyPath == null)
                                throw new Exception("Missing objcopy");

                            string objCopyPath = objcopyPath;
                            if (!buildFS.RunCommand(objCopyPath, "--strip-debug \"" + transfer.SourceFilePath + "\" \"" + strippedPath + "\"", null, Context.Toolchain.GetEnvironment(), -1, CommandFlags.None, (line, type) => Diagnostics2.Log.Info(line)).Success)
                                throw new Exception("Failed to strip debug symbols. Objcopy failed.");
                        }
                        catch
                        {
                            Cleaner.DeleteFileIfExists(strippedPath);
                            throw;
                        }
                    }

                    // Only reached on success. If stripping fails, the log records the error and
                    // the unstripped original is transferred.
                    transfer.SourceFilePath = strippedPath;
                }
            }
            catch (Exception Exc)
            {
                Diagnostics2.Log.Error(Exc, "failed to strip debug symbols from " + transfer.SourceFilePath);
            }

        // The ".a" check ignores case, so "libfoo.A" is skipped as well.
        if (!AppHost.ActionRunner.Settings.Common.Files.DeployStaticLibraries)
            if (a.BuildPath?.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                Diagnostics2.Log.Info("Skipping deployment of static library: " + a.BuildPath);
                return null;
            }

        if (!AppHost.ActionRunner.Settings.Common.Files.DeployToDifferentTargets && !a.DeploymentHost.Equals(Context.TargetHost))
        {
            Diagnostics2.Log.Info("Skipping deployment of " + a.BuildPath + " due to mismatching deployment host");
            return null;
        }

        // Paths are expanded only after the filters, so the log lines above show the unexpanded
        // build paths.
        transfer = transfer.ExpandVariables(Context.BuildEnv);

        return new DeploymentModel.DeploymentTarget(a.ShortProjectName)
        {
            Transfer = transfer,
            Launcher = new DeploymentModel.LauncherSource(() => LaunchSettings.ResolveServerLauncher(new DeploymentModel.LaunchSettings.HostReference(a.MachineToRunGDBServer)).Command),
            Condition = a.DeploymentCondition.GetValueOrDefault(RemoteDebugSubsystemSettings.DeploymentCondition.Never)
        };
    }

    public bool CodeCoverageEnabled => Settings.CodeCoverage?.Enabled ?? false;

    public ILegacyMemoryAccessor LiveMemory { get; private set; }

    /// <summary>
    /// The base initialization runs first and supplies the environment and connection. A failure to
    /// create the live memory agent is logged and leaves LiveMemory and the evaluator unset instead
    /// of aborting the debug session.
    /// </summary>
    protected override void InitializeLiveMemory(out ModifiedEnvirionment Env, out CommandRunner2 DebugConnection)
    {
        base.InitializeLiveMemory(out Env, out DebugConnection);
        try
        {
            var evaluator = new LiveMemoryAgent(Context, ProcessLauncherInternal, AuxiliaryRunner, Settings.RunLiveMemoryAgentAsRoot);
            LiveMemoryEvaluator = AppHost.ActionRunner.LiveWatch.ConnectEvaluator(ProcessLauncherInternal, evaluator, false);
            LiveMemory = new FlashPatcherTester.LiveMemoryRegisterAccessor(evaluator);
        }
        catch (Exception Exc)
        {
            Diagnostics2.Log.Error(Exc, "failed to create the live memory evaluator");
        }
    }

    /// <summary>
    /// Gathers build-time and run-time directory pairs from three sources: the IDE's per-project
    /// coverage entries, the main project's provider if it was not already queried, and the user's
    /// extra directories. It returns null when coverage is off.
    /// </summary>
    public override CoverageDirectorySet[] GetCoverageDirectories()
    {
        var conn = Context;

        if (!CodeCoverageEnabled || conn == null)
            return null;

        List<CoverageDirectorySet> result = new List<CoverageDirectorySet>();

        foreach (var cc in (Context.IdeInfo?.CodeCoverage).EnsureNotNull())
            if (cc != null && cc.Directories.BuildTimeDirectoryOnBuildMachine != null)
            {
                // The path fixup can clear the build-time directory, so the value is checked again
                // before the entry is used.
                _FixupCompilationPaths(conn, cc);
                if (cc.Directories.BuildTimeDirectoryOnBuildMachine != null)
                    result.Add(cc.Directories);
            }

        if (Context.IdeInfo?.CodeCoverageForMainProjectQueried != true)
        {
            var mainProject = Context.GetSubsystem<CoverageProvider>(false);
            if (mainProject != null)
            {
                var root = mainProject.GetCodeCoverageInfo(Context);
                _FixupCompilationPaths(conn, root);
                if (root != null)
                {
                    var _ = root.BuildTimeDirectoryIsLocal;
                    result.Add(root.Directories);
                }
            }
        }

        // Extra entries missing either the build-time or the run-time directory are ignored. The
        // base directory is expanded even when it is absent.
        foreach (var overriden in Settings.CodeCoverage.ExtraCoverageFileDirectories.EnsureNotNull())
            if (overriden.BuildTimeDirectory != null && overriden.RuntimeDirectory != null)
                result.Add(new CoverageDirectorySet
                {
                    BuildTimeDirectoryOnBuildMachine = Context.BuildEnv.ExpandVariables(overriden.BuildTimeDirectory),
                    RunTimeDirectoryOnTarget = Context.BuildEnv.ExpandVariables(overriden.RuntimeDirectory),
                    BaseDirectoryOnWindowsMachine = Context.BuildEnv.ExpandVariables(overriden.BaseDirectory)
                });
        return result.ToArray();
    }

    /// <summary>
    /// Converts coverage paths between the Windows side and gdb's side of the source mapping. On a
    /// Unix host, local build directories are mapped to gdb paths. Otherwise, non-local directories
    /// are mapped back to local paths.
    /// </summary>
    private void _FixupCompilationPaths(DebugLaunchContext conn, CodeCoverageInfo _)
    {
        if (_ == null)
            return;

        if (Context.IsUnixHost)
        {
            if (_.BuildTimeDirectoryIsLocal)
            {
                _.Directories.AlternativeNoteFileDirectoryOnBuildMachine = conn.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(_.Directories.BaseDirectoryOnWindowsMachine, Context.BuildEnv, false);
                _.Directories.BuildTimeDirectoryOnBuildMachine = conn.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(_.Directories.BuildTimeDirectoryOnBuildMachine, Context.BuildEnv, false);
            }
        }
        else if (!_.BuildTimeDirectoryIsLocal)
            _.Directories.BuildTimeDirectoryOnBuildMachine = conn.CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(_.Directories.BuildTimeDirectoryOnBuildMachine, Context.BuildEnv, true, false);
    }

    /// <summary>
    /// Lists what would be deployed using the non-stripping path. Returns null when deployment is
    /// not applicable.
    /// </summary>
    public DeploymentModel.DeployedItemSummary[] GetDeployedItems()
    {
        return CollectDeployedArtifacts(false)?.Select(x => x.GetSummary()).ToArray();
    }

    /// <summary>
    /// Returns null for local sessions or when deployment mode is Never. The main executable is
    /// added first unless the IDE marks the first dependent artifact as the primary target.
    /// </summary>
    protected override List<DeploymentModel.DeploymentTarget> CollectDeployedArtifacts(bool strip = false)
    {
        if (!Context.IsRemote || Settings.DeploymentMode == RemoteDebugSubsystemSettings.DeploymentCondition.Never)
            return null;

        List<DependentArtifact> Artifacts = new List<DependentArtifact>();
        if (Context.IdeInfo?.FirstDependentArtifactIsPrimaryTarget != true)
            try
            {
                Artifacts.Add(CreateMainExecutableArtifact(Context, LaunchSettings, Settings.DeploymentMode));
            }
            catch (Exception Exc)
            {
                // Wraps the error with advice because a failure here usually means the project's
                // output or deployment settings are unusable.
                throw new Exception(Exc.Message + " while trying to deploy your executable. Please check your project settings and rebuild the project.", Exc);
            }

        Artifacts.AddRange((Context.IdeInfo?.DependentArtifacts).EnsureNotNull());
        // Artifacts that CreateTarget rejects, including a null main artifact, are removed here.
        return Artifacts.ArraySelect(x => CreateTarget(x, strip)).WhereNotNull().ToList();
    }

    public override bool KeepConsoleAfterExit => Settings.KeepConsoleAfterExit;

    protected override bool RunUnderSudo => Settings.RunGDBUnderSudo;

    /// <summary>
    /// Returns null, after a warning, when the main output or the deployment path is empty. The
    /// deployment condition comes from the project configuration's debug settings, not from the
    /// deploymentMode argument.
    /// </summary>
    private static DependentArtifact CreateMainExecutableArtifact(PathSegments context, DeploymentModel.LaunchSettings launchSettings, RemoteDebugSubsystemSettings.DeploymentCondition deploymentMode)
    {
        string mainOutput = context.MainOutput;
        string deploymentPath = context.DeploymentPath;
        if (string.IsNullOrEmpty(mainOutput))
        {
            context.ReportLine("Main project output undefined for " + Path.GetFileNameWithoutExtension(context.ProjectSettings.SavedFileName) + ". Skipping...", OutputLineType.Warning);
            return null;
        }

        if (string.IsNullOrEmpty(deploymentPath))
        {
            context.ReportLine("No deployment path specified for " + mainOutput + ". Skipping...", OutputLineType.Warning);
            return null;
        }

        return new DependentArtifact
        {
            ContainsDebugSymbols = true,
            BuildHost = context.BuildHost,
            BuildPath = mainOutput,
            DeploymentHost = context.TargetHost,
            DeploymentPath = deploymentPath,
            DeploymentCondition = (context.Configuration.Debug as RemoteDebugSubsystemSettings)?.DeploymentMode,
            MachineToRunGDBServer = context.DebugHost,
            ShortProjectName = context.ShortProjectName
        };
    }

    /// <summary>
    /// Starts an X11 terminal and returns the tty it uses, or null. The helper launcher is tried
    /// first, and any exception from it falls back to a script that writes its tty path to a file
    /// and then sleeps to keep the terminal open.
    /// </summary>
    public static string LaunchX11Terminal(CommandRunner2 runner, ConsoleTerminal terminal, string terminalProgram, ModifiedEnvirionment env)
    {
        try
        {
            return TerminalLauncher.Launch(runner, terminal, terminalProgram, env);
        }
        catch
        {
        }

        string ttyPath = null;
        string workingDir = runner.WorkingDirectory;
        string prefix = "VisualGDBSession-";
        int processId = Process.GetCurrentProcess().Id;
        // The process id in the name keeps concurrent sessions from sharing a script or a tty
        // file.
        string scriptName = prefix + processId.ToString();
        if (!runner.WriteTextFile(workingDir, scriptName, string.Format("tty > {1}/{0}.tty && sleep 1024d", scriptName, workingDir)))
            return null;

        runner.TryCreateDirectory(workingDir + "/" + scriptName + ".tty");
        IPipedProcess process = runner.StartPipedProcess(terminal, terminalProgram, "-e sh " + workingDir + "/" + scriptName, null, env, CommandFlags.None);
        if (process == null)
            return null;

        DateTime start = DateTime.Now;
        // Polls for up to 10 seconds and stops early if the terminal process has exited. A result
        // of exactly one line is taken as the tty path.
        while ((DateTime.Now - start).TotalSeconds < 10)
        {
            CommandResult2 result = runner.RunCommand("cat", workingDir + "/" + scriptName + ".tty", null, null, -1, CommandFlags.None, null);
            List<string> lines = result.OutputLines;
            if (!terminal.IsRunning)
            {
                terminal.TextReceived("VisualGDB: cannot start " + terminalProgram + ".\nEnsure that you have X11 installed and configured.", SwitchState.Off);
                return null;
            }

            if (lines != null && lines.Count == 1)
            {
                ttyPath = lines[0];
                break;
            }
        }

        if (ttyPath != null)
        {
            // The terminal process becomes the output forwarder and the terminal object takes it
            // over. On timeout it is disposed here instead.
            terminal.ProgramOutputForwarder = process;
            return ttyPath;
        }

        process.Dispose();
        return null;
    }

    public override void RunLaunchCommand(LaunchRequest request)
    {
        BuildLaunchCommand().Execute();
    }

    /// <summary>
    /// Prepares a run without the debugger: initialization first, then optional deployment, then
    /// the command line. Throws if the debug host cannot be reached.
    /// </summary>
    public LaunchCommand BuildLaunchCommand()
    {
        PerformInitializationSteps();
        var conn = Context.GetCommandRunner(Context.DebugHost, false);
        if (conn == null)
            throw new Exception("Cannot connect to remote host");

        if (Settings.DeployWhenLaunchedWithoutDebugging)
            DeployAllArtifacts();

        GDBLaunchParametersNewInstanceBase dbg = LaunchParameters;

        string newDir = "";
        string execCmd;
        // Python launches run the interpreter with the script. For remote runs the script path is
        // first mapped to the target's path through the source mapping.
        if (dbg is GDBLaunchParametersPython)
        {
            var debuggedProgram = ((GDBLaunchParametersPython)dbg).DebuggedProgram;
            if (Context.IsRemote && Context != null)
                debuggedProgram = Context.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(Context.BuildEnv.ExpandVariables(debuggedProgram), Context.BuildEnv, false);

            execCmd = Context.BuildEnv.ExpandVariables(((GDBLaunchParametersPython)dbg).PythonExecutable + " " + debuggedProgram);
        }
        else
            execCmd = Context.BuildEnv.ExpandVariables(Context.IsRemote ? Context.DeploymentPath : Context.MainOutput);

        if (!string.IsNullOrEmpty(dbg?.WorkingDirectory))
            newDir = $"cd \"{Context.BuildEnv.ExpandVariables(dbg.WorkingDirectory)}\" && ";

        if (!string.IsNullOrEmpty(dbg?.ProgramArguments))
            execCmd = execCmd + " " + Context.BuildEnv.ExpandVariables(dbg.ProgramArguments);

        var ownerSettings = HostConfiguration.Load(conn.HostSettings?.HostName);
        var gdbEnv = new CommandLineAction
        {
            Command = "", Environment = ModifiedEnvirionment.FromSingleString(dbg?.ProgramEnvironment)
        };

        ConfigureEnvironment(DebugTool.Generic, gdbEnv);
        StringBuilder envToExport = new StringBuilder();

        // Host-level environment records come before the program's own records, so the program's
        // value is assigned later in the line. Each assignment uses the connection's variable
        // syntax.
        foreach (var v in ArrayComparer.ChainSequences(new IEnumerable<ModifiedEnvirionment.Record>[] { ownerSettings.Environment?.Records, gdbEnv.Environment?.Records }))
        {
            string value = Context.BuildEnv.ExpandVariables(v.Value);
            var syntax = (conn.target as FileSystemHost)?.Connection?.VariableSyntax;
            envToExport.Append(FileSystemProvider.FormatAssignment(syntax.GetValueOrDefault(), v.VariableName, value));
        }

        // The final line is exports, then the optional cd, then the command, so the exports apply
        // to the program's shell.
        newDir = envToExport.ToString() + newDir;
        return new LaunchCommand
        {
            command = execCmd, commandPrefix = newDir, context = conn
        };
    }

    public override void Dispose()
    {
        // Base disposal runs first, then the auxiliary runner, the symbol loader's event hooks and
        // the live memory evaluator are released.
        base.Dispose();
        AuxiliaryRunner?.Dispose();
        m_AddSymbolCommands?.Release();
        LiveMemoryEvaluator?.Dispose();
    }

    /// <summary>
    /// Does nothing without a coverage tracker or a report directory. An explicit gcov override
    /// takes precedence over the toolchain's gcov, and a missing gcov throws. Terminate selects the
    /// variant that also stops the session.
    /// </summary>
    public void RunCoverageReport(bool Terminate)
    {
        if (CoverageTracker != null && Settings.CodeCoverage.CoverageReportDirectory != null)
        {
            string gcov;

            if (!string.IsNullOrEmpty(Settings.CodeCoverage.GCovExecutableOverride))
                gcov = Context.BuildEnv.ExpandVariables(Settings.CodeCoverage.GCovExecutableOverride);
            else
            {
                string found = Context.Toolchain?.GetToolPath(KnownToolchainTool.GCOV, true);
                if (found == null)
                    throw new Exception("Failed to locate gcov executable. Please try specifying it manually via Coverage Settings.");
                gcov = found;
            }

            var Generator = new CoverageReportGenerator(TargetRunner?.HostSettings, AuxiliaryRunner?.HostSettings, CoverageTracker, gcov, Context.BuildEnv.ExpandVariables(Settings.CodeCoverage.CoverageReportDirectory), Context.ProjectSettings.SavedFileName);
            if (Terminate)
                Generator.GenerateAndStop();
            else
                Generator.Generate();
        }
    }

    public override ILiveWatchSession CreateWatchProvider()
    {
        FileFlags flags = FileFlags.Write | FileFlags.Hidden;
        return AppHost.ActionRunner.LiveWatch.CreateSession(flags, null, null, new LiveWatchFileCache(this, Context, Session));
    }

    /// <summary>
    /// Answers gdb's per-library symbol prompts from the settings. Known libraries use their own
    /// flag and all others use the default for unknown libraries.
    /// </summary>
    private class SharedLibrarySymbolFilter : IPromptHandler
    {
        private bool m_LoadDefaultStates;
        private Dictionary<string, bool> StatesByFile = new Dictionary<string, bool>();

        public SharedLibrarySymbolFilter(SharedLibrarySymbolSettings settings)
        {
            // Entries without a name are skipped, and a repeated name keeps the last flag.
            foreach (var library in settings.KnownLibraries.EnsureNotNull())
                if (library.Name != null)
                    StatesByFile[library.Name] = library.LoadSymbols;

            m_LoadDefaultStates = settings.LoadSymbolsForUnknownLibraries;
        }

        public bool ShouldLoadSymbols(string key)
        {
            // Lookups use the full path, and a path that resolves to null is looked up under the
            // empty key.
            if (!StatesByFile.TryGetValue(PathUtil2.ToFullPath(key) ?? "", out bool ret))
                ret = m_LoadDefaultStates;

            return ret;
        }
    }

    /// <summary>
    /// Holds one detached launch. Execute concatenates prefix and command without a separator, so
    /// the prefix must end in a way the shell accepts, as BuildLaunchCommand's prefix does.
    /// </summary>
    public struct LaunchCommand
    {
        public string commandPrefix;
        public string command;
        public CommandRunner2 context;

        public void Execute()
        {
            var host = context.target as FileSystemHost;
            RemoteProcessLauncher.LaunchDetached(host.Connection, host.Terminal, commandPrefix + command, Diagnostics4.VerboseLogging);
        }
    }

    private class LiveWatchFileCache : DebugSessionBase.SourceFileCache
    {
        private readonly RemoteGdbSession m_Session;

        public LiveWatchFileCache(RemoteGdbSession session, DebugLaunchContext context, GdbSession2 gdbSession) : base(session, context, gdbSession)
        {
            m_Session = session;
        }

        /// <summary>
        /// Returns the path unchanged when gdb runs locally or its runner is null. Otherwise the
        /// file is copied from the build machine into a local cache folder that mirrors its full
        /// path, and a failed copy throws with the transfer's error.
        /// </summary>
        public override string CacheFile(string path, OperationStatusReporter reporter)
        {
            if (path == null)
                return null;

            if (m_Session.GdbRunner?.IsLocal == false)
            {
                var buildRunner = m_Session.Context.BuildRunner;
                string localPath = Path.Combine(AppHost.DataDirectory + "/LiveWatchCache", PathUtil2.ToFullPath(path));
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                if (!buildRunner.target.TryCopyFromLinux(path, localPath, out string error, null))
                    throw new Exception(error);
                return localPath;
            }

            return path;
        }
    }
}
