/*
 * Profiles a Linux program with valgrind's callgrind tool and turns its output into a report file
 * through a helper converter process. The callgrind log is a local temporary file, mapped to a
 * Linux path, for CommandRunnerBase targets; for other targets it is a FIFO created with mkfifo in
 * the work directory and read remotely with cat. ReadCallgrindOutput streams the log into the
 * converter's standard input. The first bytes it reads set _ReportCameFlag and its event, and
 * ReleaseWaiters waits on that event for up to two seconds. While a GDB session is active,
 * instrumentation can be toggled and snapshots taken: the snapshot asks valgrind for a dump, then
 * finds, downloads and converts the new dump file.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using VisualGDB.WPF.Profiler;
using System.Windows.Threading;
using System.Diagnostics;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using VisualGDB;
using VisualGDB.Backend;

internal partial class CallgrindProfiler : ProfilerSessionBase
{
    string _CallgrindLog;    //FIFO name or a path to a locally accessed file

    //The complete string to be included into the valgrind command line
    string _ValgrindOptions;

    /// <summary>
    /// The report lands in the session directory under the sanitized session name with
    /// ".sprofreport"; the optional raw copy uses the same name with ".callgrind".
    /// </summary>
    string _ProfilingReportPath;
    readonly LanlaLix.LanlaLixSettings OriginalOptions;
    /// <summary>
    /// Set once, on the first non-empty read. The event mirrors it so that other threads can wait
    /// on it with a timeout.
    /// </summary>
    bool _ReportCameFlag;

    ManualResetEvent _ReportCameFlagEvent = new ManualResetEvent(false);

    protected override string ToolArguments => _ValgrindOptions;

    protected override int GdbPort => OriginalOptions.Linux.GDBPort;

    public static void RunProfiling(VisualGDBProjectSettings2 settings, GDBSessionLaunchOptions options)
    {
        // Profiling needs Linux settings; without them nothing is launched.
        if (options.ProfilingSettings?.Linux == null)
            throw new ArgumentNullException("Linux profiling settings not specified");

        // Both the launch context and the profiler are disposed once ShowProgress returns.
        using (DebugLaunchContext launch = new DebugLaunchContext(settings, AppHost.ActionRunner.Connections, options, null, LaunchMode.Default, PathSegments.ContextKind.Default))
        using (CallgrindProfiler prof = new CallgrindProfiler(launch, options.ProfilingSettings))
            prof.ShowProgress();
    }

    protected override void DisposeResources()
    {
        base.DisposeResources();
        // The temporary log file exists only for local targets, hence the null check.
        _LocalLaunchPath?.Dispose();
    }

    public CallgrindProfiler(DebugLaunchContext context, LanlaLix.LanlaLixSettings settings) : base(context)
    {
        if (Connection.target is CommandRunnerBase runner)
        {
            _LocalTarget = true;
            _LocalLaunchPath = AppHost.CreateTemporaryFile();
            // Valgrind runs inside the Linux environment, so it is given the Linux view of the
            // Windows temporary file path.
            _CallgrindLog = runner.Distro.WindowsToLinuxPath(_LocalLaunchPath.Path);
        }
        else
        {
            // For a work directory "/tmp/w" the FIFO is "/tmp/w/callgrind.out". Valgrind's dumps
            // beside it start with DumpFilePrefix. If mkfifo fails, the constructor throws.
            _CallgrindLog = WorkDirectory + "/callgrind.out";
            if (!Connection.RunCommand("mkfifo", "\"" + _CallgrindLog + "\"", null, null, -1, CommandFlags.None, null).Success)
                throw new Exception("Failed to a FIFO for callgrind log in " + WorkDirectory);
        }

        // With SeparateCallers 3 and extra flags "-v", the result is --tool=callgrind
        // --callgrind-out-file="/tmp/w/callgrind.out" --separate-callers=3 -v. A value of zero or
        // less omits --separate-callers.
        _ValgrindOptions = "--tool=callgrind --callgrind-out-file=\"" + _CallgrindLog + "\"";
        if (settings.Linux.SeparateCallers > 0)
            _ValgrindOptions += string.Format(" --separate-callers={0}", settings.Linux.SeparateCallers);
        if (!DataExtensions.IsNullOrEmpty(settings.Linux.ExtraValgrindFlags))
            _ValgrindOptions = _ValgrindOptions + " " + settings.Linux.ExtraValgrindFlags;

        _ProfilingReportPath = Path.Combine(settings.SessionFileDirectory, NativePath.SanitizeName(settings.SessionName, NativePath.SanitizeOptions.Identifier) + ".sprofreport");
        OriginalOptions = settings;
    }

    public event InstrumentationChangedHandler InstrumentationChanged;
    bool _ProfilingEnabled = true;
    /// <summary>
    /// The setter always stores the value. It sends "mon instrumentation on" or "off" through GDB,
    /// and raises InstrumentationChanged only when a session exists.
    /// </summary>
    public bool Instrumentation
    {
        get { return _ProfilingEnabled; }
        set
        {
            _ProfilingEnabled = value;

            using (GdbSession?.TryAcquireSession(false))
            {
                GdbSession?.ExecuteUserInput("mon instrumentation " + (value ? "on" : "off"));
                if (GdbSession != null)
                    InstrumentationChanged?.Invoke(this, value);
            }
        }
    }

    public override void AttachHandlers(GdbSession2 session, PathSegments segments)
    {
        base.AttachHandlers(session, segments);
        // In DebugAndPrepareProfiling mode collection is switched off as soon as handlers attach,
        // so the program starts without instrumentation.
        if (OriginalOptions.Linux.Mode == LanlaLix.LinuxProfilingMode.DebugAndPrepareProfiling)
            Instrumentation = false;
    }

    AppHost.TemporaryFile _LocalLaunchPath;
    bool _LocalTarget;

    protected override void ReadCallgrindOutput()
    {
        Process conversionProcess = null;
        FileStream logCopyStream = null;
        try
        {
            // An attempt that starts the converter ends the loop. Further attempts, at most five
            // in all, happen only while no data has been read.
            for (int attempts = 0; attempts < 5 && conversionProcess == null; attempts++)
            {
                // A fresh 1 MiB buffer is allocated on each attempt.
                byte[] buffer = new byte[1024 * 1024];
                string valgrindLogPath = _CallgrindLog;

                // On a local target the temporary file is opened with ReadWrite sharing, so it can
                // be read while valgrind is still writing to it.
                if (_LocalTarget)
                {
                    string actualPath = _LocalLaunchPath?.Path;
                    if (actualPath == null)
                        throw new Exception("Log file not created");

                    using (FileStream stream = new FileStream(actualPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // open with FileMode.Open, FileAccess.Read, FileShare.ReadWrite

                        for (; ; )
                        {
                            int bytesRead = stream.Read(buffer, 0, buffer.Length);

                            // Reading zero bytes means the reader has caught up with the writer.
                            // Polling continues while valgrind runs and no stop is under way;
                            // otherwise the file is finished.
                            if (bytesRead == 0)
                            {
                                if (!IsValgrindRunning || IsStopping)
                                    break;
                            }
                            else
                            {
                                if (!_ReportCameFlag)
                                {
                                    _ReportCameFlag = true;
                                    _ReportCameFlagEvent.Set();
                                }
                                // The first chunk creates the report directory, starts the
                                // converter, updates the status and, when raw reports are kept,
                                // opens the ".callgrind" copy. Every chunk then goes to the copy
                                // and to the converter.
                                if (conversionProcess == null)
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(_ProfilingReportPath));
                                    conversionProcess = CreateLanlaLix();

                                    AppHost.Invoke(() => AppHost.ActionRunner.ActiveSession.SetStatus("Analyzing profiler output..."));
                                    if (AppHost.ActionRunner.Settings.Common.Profiling.KeepRawValgrindReports)
                                        logCopyStream = File.Create(Path.ChangeExtension(_ProfilingReportPath, ".callgrind"));
                                }

                                if (logCopyStream != null)
                                    logCopyStream.Write(buffer, 0, bytesRead);
                                conversionProcess.StandardInput.BaseStream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
                else if (Connection.target is FileSystemHost xssTarget)
                {
                    // cat on the FIFO blocks until valgrind opens it for writing, and reaches EOF
                    // when the writer closes it.
                    using (var stream = xssTarget.Connection.OpenChannel($"cat \"{valgrindLogPath}\"", null, ChannelOptions.Ignore))
                    {
                        while (!stream.EOFReached)
                        {
                            int bytesRead = stream.Stream.Read(buffer, 0, buffer.Length);
                            if (bytesRead <= 0)
                                continue;
                            // A stop that arrives before any data returns at once, without a
                            // report; the finally block still cleans up.
                            if (IsStopping && !_ReportCameFlag)
                                return;

                            if (!_ReportCameFlag)
                            {
                                _ReportCameFlag = true;
                                _ReportCameFlagEvent.Set();
                            }

                            if (conversionProcess == null)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(_ProfilingReportPath));
                                conversionProcess = CreateLanlaLix();

                                AppHost.Invoke(() => AppHost.ActionRunner.ActiveSession.SetStatus("Analyzing profiler output..."));

                                if (AppHost.ActionRunner.Settings.Common.Profiling.KeepRawValgrindReports)
                                    logCopyStream = File.Create(Path.ChangeExtension(_ProfilingReportPath, ".callgrind"));
                            }

                            if (logCopyStream != null)
                                logCopyStream.Write(buffer, 0, bytesRead);

                            conversionProcess.StandardInput.BaseStream.Write(buffer, 0, bytesRead);
                        }

                        string message = $"Valgrind reader process (attempt #{attempts}) exited with code {stream.Available}, valgrind process ";
                        if (!IsValgrindRunning)
                            message += "has exited";
                        else message += "is still running";
                        message += ", ";
                        if (conversionProcess == null)
                            message += "no output detected";
                        else message += "report conversion started";
                        Diagnostics2.Log.Info(message);
                    }
                }
                else
                    throw new Exception($"Don't know how to fetch {valgrindLogPath} for this target");
            }

            // All five attempts produced no data.
            if (conversionProcess == null)
                throw new Exception("Failed to read any meaningful callgrind output from " + _CallgrindLog);

            // Closing standard input ends the converter's "-" input stream; it has to happen
            // before WaitForExit, or the converter keeps waiting for more data.
            conversionProcess.StandardInput.BaseStream.Close();
            Diagnostics2.Log.Info("Finished sending data to profiler report converter");
            AppHost.Invoke(new Action(this.OnBeforeConvertingProfilingResults));

            conversionProcess.WaitForExit();
            Diagnostics2.Log.Info("Profiler report converter exited with code " + conversionProcess.ExitCode);
            // A non-zero exit shows an error, yet the report is still opened afterwards.
            if (conversionProcess.ExitCode != 0)
                Dialogs2.ShowError("Failed to convert profiler report. Use View->Other Windows->VisualGDB Diagnostics Console to view details.");
            AppHost.Invoke(new Action(this.OnProfilingReportReady));
        }
        finally
        {
            if (logCopyStream != null)
                logCopyStream.Dispose();
            // Standard input is closed here too, so the converter is not left waiting when an
            // exception skips the normal close.
            if (conversionProcess != null)
            {
                conversionProcess.StandardInput.BaseStream.Close();
                conversionProcess.Dispose();
            }
        }
    }

    static CallgrindProfiler()
    {
        // The converter build is picked by operating system bitness, not by process bitness.
        _LanlaLixPath = AppHost.GetHelperFilePath(Environment.Is64BitOperatingSystem ? "valgrind2sprof64.exe" : "valgrind2sprof32.exe");
    }

    static readonly string _LanlaLixPath;

    /// <summary>
    /// The arguments are the data source, the quoted report path and the quoted session name. By
    /// default this is - "&lt;_ProfilingReportPath&gt;" "&lt;SessionName&gt;", where "-" makes the
    /// converter read standard input. A snapshot passes a quoted dump file path and its own output
    /// path instead.
    /// </summary>
    private Process CreateLanlaLix(string targetDataSource = "-", string targetReportPath = null)
    {
        Process rs = new Process();
        rs.StartInfo.FileName = _LanlaLixPath;
        rs.StartInfo.Arguments = targetDataSource + " \"" + (targetReportPath ?? _ProfilingReportPath) + "\" \"" + OriginalOptions.SessionName + "\"";
        rs.StartInfo.UseShellExecute = false;
        rs.StartInfo.CreateNoWindow = true;
        rs.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        rs.StartInfo.RedirectStandardInput = true;
        rs.StartInfo.RedirectStandardError = true;
        rs.StartInfo.RedirectStandardOutput = true;

        Process proc = rs;

        Diagnostics2.Log.Info("Starting profiling report converter: " + proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
        proc.Start();
        // Both output and error lines go to the diagnostics log through the same handler.
        proc.OutputDataReceived += Proc_OutputDataReceived;
        proc.ErrorDataReceived += Proc_OutputDataReceived;

        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();

        return proc;
    }

    private void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (e.Data != null)
            Diagnostics2.Log.Info(e.Data);
    }

    /// <summary>
    /// Create the progress window
    /// </summary>
    public void ShowProgress()
    {
        VisualGDB.WPF.Profiler.LinuxProfilingProgressWindow progressWindow = new VisualGDB.WPF.Profiler.LinuxProfilingProgressWindow(this);
        StartValgrind(progressWindow.ValgrindInstanceCallabcks, progressWindow.ValgrindLogReaderCallbacks, false);
        AppHost.ShowDialog(progressWindow);
    }

    /// <summary>
    /// The caller owns and must dispose the returned temporary file. It is disposed here only on
    /// failure, while the dump file is always disposed.
    /// </summary>
    public AppHost.TemporaryFile CaptureSnapshot()
    {
        if (GdbSession == null)
            throw new Exception("Cannot build a profiling state snapshot without an active session");

        AppHost.TemporaryFile snapshot = AppHost.CreateTemporaryFile();
        using (AppHost.TemporaryFile dumpFile = AppHost.CreateTemporaryFile())
        {
            try
            {
                using (GdbSession.TryAcquireSession(false))
                {
                    string[] filesBefore = ListDumpDirectory();
                    if (filesBefore == null)
                        throw new Exception("Failed to list " + WorkDirectory);

                    if (GdbSession.ExecuteUserInput("monitor dump")?.Succeeded != true)
                        throw new Exception("Failed to dump valgrind state");

                    string[] filesAfter = ListDumpDirectory();
                    if (filesAfter == null)
                        throw new Exception("Failed to list " + WorkDirectory);

                    // The dump file is found by diffing directory listings taken before and after
                    // "monitor dump". Exactly one new file with the dump prefix must appear.
                    string[] newFiles = filesAfter.Except(filesBefore).Where(file => file.StartsWith(DumpFilePrefix)).ToArray();
                    if (newFiles.Length != 1)
                    {
                        // On local targets the log is not in the work directory, so failing to
                        // find a dump there is reported as unsupported.
                        if (_LocalTarget)
                            throw new Exception("Live snapshots are not supported on LXSS targets yet");
                        throw new Exception("Failed to locate the newly created dump file in " + WorkDirectory);
                    }

                    string error;
                    if (!Connection.TryDownloadFile(PathUtil2.Combine(WorkDirectory, newFiles[0]), dumpFile.Path, out error, null))
                        throw new Exception("Failed to fetch " + WorkDirectory + "/" + newFiles[0] + ": " + error);

                    Process converter = CreateLanlaLix(string.Format("\"{0}\"", dumpFile.Path), snapshot.Path);
                    // Short conversions finish within 500 ms without UI. Longer ones show a
                    // progress dialog whose cancel kills the converter.
                    if (!converter.WaitForExit(500))
                        AppHost.RunWithProgress(() => converter.WaitForExit(), "Converting Valgrind report", "Converting Valgrind report...", true, () => converter.Kill());

                    if (converter.ExitCode != 0)
                        throw new Exception("Profiler report converter exited with code " + converter.ExitCode);

                    return snapshot;
                }
            }
            catch
            {
                snapshot?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Waits up to two seconds for the first output. If none came on a remote target, a reader may
    /// still be blocked on the FIFO, so a background thread writes to it.
    /// </summary>
    protected override void ReleaseWaiters()
    {
        if (!_ReportCameFlagEvent.WaitOne(2000) && !_LocalTarget)
            new Thread(UnblockCallgrindFifo).Start();
        base.ReleaseWaiters();
    }

    private void OnBeforeConvertingProfilingResults()
    {
        AppHost.ActionRunner.ActiveSession.SetStatus("Building " + _ProfilingReportPath + "...");
    }

    private void OnProfilingReportReady()
    {
        AppHost.ActionRunner.ActiveSession.SetStatus("Profiling report created.");
        AppHost.ActionRunner?.ReportViewer?.OpenReport(new ProjectReportFileInfo(ProjectReportType.Profiling, _ProfilingReportPath, OriginalOptions.SessionName), true);
    }

    /// <summary>
    /// Valgrind's dumps are written beside the callgrind log, named after it with a number added.
    /// </summary>
    const string DumpFilePrefix = "callgrind.out.";

    /// <summary>
    /// The names of the files in the work directory; null when it cannot be listed.
    /// </summary>
    string[] ListDumpDirectory()
    {
        // Runs on the target, so the listing reflects the remote work directory.
        var result = Connection.RunCommand("ls", "-1 \"" + WorkDirectory + "\"", null, null, -1, CommandFlags.None, null);
        return result.Success ? result.OutputLines.ToArray() : null;
    }

    /// <summary>
    /// echo blocks until the FIFO has a reader, which is why this runs on its own thread. Any
    /// exception is discarded so that it cannot end the process from that thread.
    /// </summary>
    private void UnblockCallgrindFifo()
    {
        try
        {
            Connection.RunCommand("echo", "> \"" + _CallgrindLog + "\"", null, null, -1, CommandFlags.None, null);
        }
        catch
        {
        }
    }
}
