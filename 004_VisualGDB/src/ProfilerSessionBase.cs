/*
 * Runs a program under valgrind on a remote Linux target and hands its output to a subclass for
 * parsing. The constructor creates a unique work directory holding a FIFO for valgrind's log and
 * opens a command connection. StartValgrind launches valgrind plus a `cat` of that FIFO as two
 * asynchronous piped processes, then starts a thread that calls the subclass's ReadCallgrindOutput
 * and tears everything down afterwards. For debugging, CreateVgdbCommand starts valgrind with its
 * gdbserver, waits for it, and returns a vgdb command; AttachHandlers then points gdb at GdbPort.
 * Dispose runs ReleaseWaiters on a new thread, and CleanupOnStop decides whether it or the wait
 * thread deletes the work directory.
 */
using System;
using System.Threading;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Linux_Packages;
using VisualGDBExtensibility;

internal abstract class ProfilerSessionBase : LocalAnalysisBackend, IDisposable
    {
    /// <summary>
    /// Created as a FIFO rather than a plain file, so the `cat` process can stream valgrind's log
    /// while valgrind is still writing it.
    /// </summary>
    protected const string LogFileName = "valgrind.log";

    /// <summary>
    /// Supplies the command prefix, the program command and the remote context used for directory
    /// creation and mkfifo.
    /// </summary>
    readonly RemoteGdbSession.LaunchCommand Launch;

    protected readonly string WorkDirectory;
    protected readonly string ValgrindPath;
    protected readonly CommandRunner2 Connection;
    protected readonly DebugLaunchContext DebugSubsystem;

    protected RemoteConsoleProgram RemoteConsole;
    protected RemoteConsoleProgram ValgrindConsole;

    IPipedProcess ValgrindProcess;
    IPipedProcess LogProcess;
    /// <summary>
    /// Lets StartValgrind run only once per session.
    /// </summary>
    bool Started;
    /// <summary>
    /// True until StartValgrind hands cleanup to the wait thread; ReleaseWaiters checks it so the
    /// work directory is removed exactly by one side.
    /// </summary>
    bool CleanupOnStop = true;

    protected abstract string ToolArguments { get; }
    protected abstract int GdbPort { get; }
    protected abstract void ReadCallgrindOutput();

    GdbSession2 _GdbSession;
    protected GdbSession2 GdbSession
        {
        get { return _GdbSession; }
        private set { _GdbSession = value; }
        }

    bool _IsStopping;
    protected bool IsStopping
        {
        get { return _IsStopping; }
        private set { _IsStopping = value; }
        }

    /// <summary>
    /// Throws unless context.q is a RemoteGdbSession. The work directory is
    /// "&lt;WorkingDirectory&gt;/&lt;new GUID&gt;", so concurrent sessions never share FIFOs or
    /// vgdb pipes. The FIFO must exist before valgrind opens it via --log-file.
    /// </summary>
    protected ProfilerSessionBase(DebugLaunchContext context)
        {
        var session = context.q as RemoteGdbSession;
        if(session == null)
            throw new Exception("Cannot start Linux profiling on a non-Linux debug subsystem");
        Launch = session.BuildLaunchCommand();
        WorkDirectory = Launch.context.WorkingDirectory + "/" + Guid.NewGuid();

        if(!Launch.context.TryCreateDirectory(WorkDirectory))
            throw new Exception("Failed to create " + WorkDirectory);
        ValgrindPath = GetValgrindExecutable(Launch.context);

        if(!Launch.context.RunCommand("mkfifo", "\"" + WorkDirectory + "/" + LogFileName + "\"", null, null, -1, default(CommandFlags), null).Success)
            throw new Exception("Failed to a FIFO for valgrind log in " + WorkDirectory);

        Connection = AppHost.ActionRunner.Connections.Connect(Launch.context.HostSettings, ConnectionMode.Command, null);
        DebugSubsystem = context;
        }

    /// <summary>
    /// Returns the configured valgrind path when the target is a FileSystemHost with a non-empty
    /// setting. Otherwise it checks the valgrind package on the UI thread, offers to install it,
    /// and returns "valgrind" whatever the user answers.
    /// </summary>
    static string GetValgrindExecutable(CommandRunner2 sshEngine)
        {
        var settings = (sshEngine.target as FileSystemHost)?.t1.ValgrindExecutable;
        if(!string.IsNullOrEmpty(settings))
            return settings;

        AppHost.Invoke(() =>
        {
            var manager = new LinuxPackageManager(sshEngine.HostSettings, AppHost.ActionRunner.Connections);
            string installedVersion;
            if(!manager.IsInstalled(GdbSettings.ValgrindPackage, out installedVersion) && Dialogs2.AskYesNo("The target Linux machine is missing the 'valgrind' package required for profiling. Do you want to install it automatically?"))
                manager.Install(new TestableLinuxPackage[] { GdbSettings.ValgrindPackage }, null);
        });
        return "valgrind";
        }

    /// <summary>
    /// False until StartValgrind has created the process.
    /// </summary>
    protected bool IsValgrindRunning { get { return ValgrindProcess?.IsRunning ?? false; } }

    protected struct CommandPair
        {
        public CommandLineAction ValgrindCommand;
        public CommandLineAction LogCommand;
        }

    /// <summary>
    /// Throws on a second call. Example: prefix "env", command "./app", ToolArguments
    /// "--tool=callgrind" gives "env valgrind --log-file="&lt;dir&gt;/valgrind.log"
    /// --vgdb-prefix="&lt;dir&gt;" --tool=callgrind ./app". With createGDBServer, --vgdb-error=0
    /// makes valgrind wait for a debugger before running the program.
    /// </summary>
    protected CommandPair StartValgrind(DeviceTarget outputReader, DeviceTarget errorReader, bool createGDBServer = false)
        {
        if(Started)
            throw new Exception("Valgrind already started");

        Started = true;

        string cmdLine = "--log-file=\"" + WorkDirectory + "/" + LogFileName + "\" --vgdb-prefix=\"" + WorkDirectory + "\" " + ToolArguments;

        if(createGDBServer)
            cmdLine += " --vgdb=yes --vgdb-error=0";
        string commandLine = Launch.commandPrefix + " " + ValgrindPath + " " + cmdLine + " " + Launch.command;
        Diagnostics2.Log.Info("Launching Valgrind...");

        var commands = new CommandPair
            {
            ValgrindCommand = new CommandLineAction { Arguments = commandLine },
            LogCommand = new CommandLineAction { Arguments = "cat \"" + WorkDirectory + "/" + LogFileName + "\"" }
            };

        ValgrindProcess = Connection.StartPipedProcessFromAction(outputReader, commands.ValgrindCommand, CommandFlags.Asynchronous);
        LogProcess = Connection.StartPipedProcessFromAction(errorReader, commands.LogCommand, CommandFlags.Asynchronous);

        // Stores each launch command on its console so failure reports in CreateVgdbCommand can
        // show the command that ran.
        if(outputReader is RemoteConsoleProgram res)
           res.Command = commands.ValgrindCommand;
        if(errorReader is RemoteConsoleProgram res1)
           res1.Command = commands.LogCommand;

        // From here the wait thread owns cleanup, so ReleaseWaiters no longer deletes the work
        // directory itself.
        new Thread(WaitForValgrindThread).Start();
        CleanupOnStop = false;
        return commands;
        }

    /// <summary>
    /// Any parsing error is logged and shown as the session status; the finally block always tears
    /// down synchronously on this thread.
    /// </summary>
    void WaitForValgrindThread()
        {
        try
            {
            ReadCallgrindOutput();
            }
        catch(Exception ex)
            {
            Diagnostics2.Log.Error(ex, "failed to process callgrind output");
            AppHost.Invoke(() => AppHost.ActionRunner.ActiveSession.SetStatus("Profiling failed: " + ex.Message));
            }
        finally
            {
            TerminateSSHValgrindEngine(SynchronousOnly: true);
            }
        }

    /// <summary>
    /// The vgdb path sits beside valgrind: "/usr/bin/valgrind" becomes "/usr/bin/vgdb", and any
    /// other path falls back to "vgdb" on PATH. Its --vgdb-prefix must match the one given to
    /// valgrind, or vgdb cannot find the pipes.
    /// </summary>
    public CommandLineAction CreateVgdbCommand(RemoteHostSettings GDBHost, string pid, string commandPath, string jobCommandLine, ModifiedEnvirionment jobEnv, PathSegments starter)
        {
        string vgdbPath = ValgrindPath;
        if(vgdbPath.EndsWith("valgrind"))
            vgdbPath = vgdbPath.Substring(0, vgdbPath.Length - 8) + "vgdb";
        else
            vgdbPath = "vgdb";

        RemoteConsole = new RemoteConsoleProgram { Title = "Remote Console" };
        ValgrindConsole = new RemoteConsoleProgram { Title = "Valgrind Diagnostics" };
        StartValgrind(RemoteConsole, ValgrindConsole, true);

        // Blocks until IsValgrindReady is true or the 10000 time limit passes.
        AppHost.WaitFor(new ConditionWaitContext
            {
            IsCompleted = IsValgrindReady,
            TimeLimit = 10000,
            Title = "Waiting for valgrind",
            Text = "Waiting for valgrind to initialize..."
            });

        var projectContext = starter as DebugLaunchContext;
        if(projectContext != null)
            {
            projectContext.LogSink.AddSource(GdbLogSink.LogSource.Primary, GdbLogSink.LogLevel.Program, RemoteConsole, null);
            projectContext.LogSink.AddSource(GdbLogSink.LogSource.GdbServer, GdbLogSink.LogLevel.Program, ValgrindConsole, null);
            }

        // The wait also ends when a console stops, so these checks tell a failed start apart from
        // a ready one and report whichever stream died.
        if(!ValgrindConsole.IsRunning)
            throw new OperationCancelledMarker(ValgrindConsole.Command, Connection?.HostSettings, "Valgrind failed to initialize.", ValgrindConsole.AllText.Split('\n'), ValgrindConsole.ExitCode);
        if(!RemoteConsole.IsRunning)
            throw new OperationCancelledMarker(RemoteConsole.Command, Connection?.HostSettings, "Valgrind output stream terminated.", RemoteConsole.AllText.Split('\n'), RemoteConsole.ExitCode);

        var action = new CommandLineAction
            {
            Command = vgdbPath,
            Arguments = string.Format("--vgdb-prefix=\"{0}\" --port={1}", WorkDirectory, GdbPort),
            RemoteHost = GDBHost,
            Environment = jobEnv
            };

        // The delay is optional and taken in milliseconds by Thread.Sleep.
        if(AppHost.ActionRunner.Settings.Common.Profiling.DelayBeforeValgrindVgdb > 0)
            {
            int delay = AppHost.ActionRunner.Settings.Common.Profiling.DelayBeforeValgrindVgdb;
            Diagnostics2.Log.Info(string.Format("Waiting for {0} before starting {1}...", delay, action));
            Thread.Sleep(delay);
            }
        return action;
        }

    /// <summary>
    /// Requires CreateVgdbCommand to have run, since that is the only place the consoles are
    /// created. Without a valid target host, gdb connects with ":port", meaning the local host.
    /// </summary>
    public virtual void AttachHandlers(GdbSession2 session, PathSegments starter)
        {
        if(ValgrindProcess == null || RemoteConsole == null)
            throw new Exception("Cannot start profiling under debugger - Valgrind not running");
        if(LogProcess == null || ValgrindConsole == null)
            throw new Exception("Cannot start profiling under debugger - Valgrind console not being read");

        if(RemoteHostSettings.IsValid(starter.TargetHost))
            session.ExecuteMi(string.Format("-target-select remote {0}:{1}", starter.TargetHost.HostName, GdbPort), default(CommandOptions2));
        else
            session.ExecuteMi(string.Format("-target-select remote :{0}", GdbPort), default(CommandOptions2));
        GdbSession = session;
        }

    /// <summary>
    /// Resumes the target; the text returned by TryContinue is discarded.
    /// </summary>
    public void ReadGdbOutput(GdbSession2 session, PathSegments starter)
        {
        string output;
        session.TryContinue(out output);
        }

    /// <summary>
    /// Failures while removing the directory or disposing the connection are ignored so that
    /// process disposal still runs, inline or on a new thread.
    /// </summary>
    void TerminateSSHValgrindEngine(bool SynchronousOnly)
        {
        try
            {
            Connection.TryRemoveFile(WorkDirectory);
            Connection.Dispose();
            }
        catch
            {
            }

        if(SynchronousOnly)
            DisposeResources();
        else
            new Thread(DisposeResources).Start();
        }

    protected virtual void DisposeResources()
        {
        try
            {
            // Each process is interrupted before it is disposed; any exception is swallowed.
            ValgrindProcess?.SendInterrupt();
            ValgrindProcess?.Dispose();
            LogProcess?.SendInterrupt();
            LogProcess?.Dispose();
            }
        catch {}
        }

    /// <summary>
    /// Returns at once; the stop work runs on its own thread.
    /// </summary>
    public void Dispose()
        {
        new Thread(ReleaseWaiters).Start();
        }

    public void KillValgrindProcess()
    {
        try
        {
            ValgrindProcess?.SendInterrupt();
        }
        catch {}
    }

    /// <summary>
    /// IsStopping is set first so subclass code can see the stop. Cleanup happens here only if
    /// StartValgrind never handed it to the wait thread; valgrind is interrupted in either case.
    /// </summary>
    protected virtual void ReleaseWaiters()
        {
        IsStopping = true;
        if(CleanupOnStop)
            TerminateSSHValgrindEngine(SynchronousOnly: false);
        KillValgrindProcess();
        }

    /// <summary>
    /// Ready once the diagnostics contain a line starting with "==", or once either console has
    /// stopped, so a failed start also ends the wait.
    /// </summary>
    bool IsValgrindReady()
        {
        return (ValgrindConsole.AllText?.Contains("\n==") ?? false) || !ValgrindConsole.IsRunning || !RemoteConsole.IsRunning;
        }
    }
