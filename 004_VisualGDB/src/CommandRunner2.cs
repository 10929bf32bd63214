/*
 * Gives callers one object for running processes, transferring files and synchronizing directories
 * on a single connection target: the local file system, an SSH host, a target whose Distro maps
 * Linux paths to Windows paths, or a custom target. Launches that go through the target first pass
 * their environment through ExpandEnvironment, which rewrites %NAME% references for the target's
 * expected style. Output either reaches a line listener directly or, for piped remote sessions,
 * goes through PipeOutputHandler, which splits raw text into lines. Synchronous helpers such as
 * RunCommand pair a started channel with CommandOutputCollector and block on its completion event.
 * SyncDirectory dispatches directory synchronization on the target type, and the batch helpers add
 * cache sessions, progress, cancellation and warning collection through the nested reporter
 * classes. The IVisualGDBTarget members adapt the same calls to that interface, which throws on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Legacy;
using VisualGDBExtensibility;

/// <summary>
/// Holds a single target for its whole lifetime. target and controller are readonly and set in the
/// constructors, and Dispose disposes the target, so a runner whose connection is lost must be
/// replaced, as EnsureConnected does.
/// </summary>
public class CommandRunner2 : IDisposable, IVisualGDBTarget, IFileControllerOwner
{
    /// <summary>
    /// Every command, copy and sync is routed through this transport. Its runtime type
    /// (LocalFileSystem, FileSystemHost, CommandRunnerBase or CustomTarget) selects the branches in
    /// IsLocal, SyncDirectory and ListRemoteDirectory.
    /// </summary>
    public readonly ConnectionTarget target;
    /// <summary>
    /// Stays null for runners built by the internal constructor, so HostName then returns null
    /// through the null-conditional access.
    /// </summary>
    private readonly RemoteHostSettings hostSettings;
    /// <summary>
    /// FileExists, DirectoryExists, CreateDirectory, DeleteFile and RunScriptFile go through this
    /// object rather than through target. CreateTransferer chooses it once.
    /// </summary>
    public readonly IFileTransferer controller;
    public const string CacheFileName = "DravidorSyncCache.dat";
    /// <summary>
    /// The log is written into the local sync directory. TransferFilter.SkipsLocalFile matches this
    /// name so that the sync skips its own log on the local side.
    /// </summary>
    private const string SyncLogFileName = "DravidorSync.log";

    public string HostName { get { return HostSettings?.HostName; } }
    public RemoteHostSettings HostSettings { get { return hostSettings; } }

    /// <summary>
    /// Holds the remote environment values already fetched by GetEnvironmentValue, keyed by
    /// variable name. Nothing in this class removes entries, so a value is fetched once per runner.
    /// </summary>
    private Dictionary<string, string> envCache = new Dictionary<string, string>();
    /// <summary>
    /// Matches %NAME%, where NAME is made of letters, digits, underscores, hyphens or dots, and
    /// group 1 holds the name without the percent signs. A lone % or a % pair around spaces does
    /// not match and stays as text.
    /// </summary>
    private Regex envVarRegex = new Regex(@"\%([a-zA-Z0-9_\-\.]+)\%");

    /// <summary>
    /// CreateTransferer returns LocalHost.Instance for a LocalFileSystem, so local runners share
    /// that controller instance.
    /// </summary>
    internal CommandRunner2(LocalFileSystem local)
    {
        target = local;
        controller = CreateTransferer(local);
    }

    /// <summary>
    /// Builds a runner over a fresh LocalFileSystem, so IsLocal is true and HostSettings is null.
    /// </summary>
    public static CommandRunner2 CreateLocal()
    {
        return new CommandRunner2(new LocalFileSystem());
    }

    /// <summary>
    /// Rejects a null target. CreateTransferer runs before hostSettings is assigned, so the
    /// RemoteFileController is constructed with this runner while HostSettings is still null.
    /// </summary>
    public CommandRunner2(ConnectionTarget target, RemoteHostSettings host, bool dummy)
    {
        this.target = target ?? throw new ArgumentNullException("target");
        controller = CreateTransferer(target);
        hostSettings = host;
    }

    /// <summary>
    /// A null or LocalFileSystem transport gets the shared LocalHost.Instance, and any other
    /// transport gets a new RemoteFileController bound to this runner.
    /// </summary>
    private IFileTransferer CreateTransferer(ConnectionTarget transport)
    {
        if (transport is LocalFileSystem || transport == null)
            return LocalHost.Instance;
        return new RemoteFileController(this);
    }

    /// <summary>
    /// The key is looked up in the application's connection registry from HostSettings on every
    /// read, and nothing is cached here.
    /// </summary>
    public string ConnectionKey
    {
        get { return AppHost.ActionRunner.Connections.GetConnectionKey(HostSettings); }
    }

    /// <summary>
    /// Sends both the disk files (mappings) and the in-memory contents in one RunCopyScript call on
    /// the target. The callbacks pass through unchanged, and the bool is the target's own result.
    /// </summary>
    public bool UploadFiles(string targetDir, IEnumerable<FileMapping> files, IEnumerable<MemoryUploadedFile> contents, OutputLineHandler onLine = null, BoundsChangedHandler onProgress = null, TransferErrorHandler onError = null)
    {
        return target.RunCopyScript(targetDir, files, contents, onLine, onProgress, onError);
    }

    /// <summary>
    /// Only FileSystemHost targets are probed, so a null runner or any other target is left as it
    /// is. When TestConnection fails, the old runner is disposed and the caller's variable is
    /// replaced by a new generic connection for the same HostSettings. That field can still be read
    /// after Dispose, because Dispose only disposes the target.
    /// </summary>
    public static void EnsureConnected(ref CommandRunner2 runner)
    {
        FileSystemHost host = runner?.target as FileSystemHost;
        if (host != null && !host.TestConnection())
        {
            runner.Dispose();
            runner = AppHost.ActionRunner.Connections.Connect(runner.HostSettings, ConnectionMode.Generic, null);
        }
    }

    /// <summary>
    /// Forwards to target.PackArchive with the given source, destination and working directory, and
    /// errorMessage is filled in by the target.
    /// </summary>
    public bool TryRunScript(string source, string destination, string workDir, out string errorMessage, OutputLineHandler onLine)
    {
        return target.PackArchive(source, destination, workDir, out errorMessage, onLine);
    }

    /// <summary>
    /// The environment is expanded for the target's expected style before the launch. The channel
    /// is whatever the target returns and may be null, which RunCommand checks for.
    /// </summary>
    public CommandChannel StartProcess(ILineListener listener, string command, string arguments, string workDir, ModifiedEnvirionment environment, CommandFlags flags = CommandFlags.None)
    {
        return target.StartProcess(listener, command, arguments, workDir, ExpandEnvironment(environment), flags);
    }

    /// <summary>
    /// Works like StartProcess, but the command, arguments, directory and environment come from the
    /// action.
    /// </summary>
    public CommandChannel StartProcessFromAction(ILineListener listener, CommandLineAction action, CommandFlags flags = CommandFlags.None)
    {
        return target.StartProcess(listener, action.Command, action.Arguments, action.WorkingDirectory, ExpandEnvironment(action.Environment), flags);
    }

    /// <summary>
    /// Output reaches pipeTarget as raw text rather than lines, which is why StartSessionProcess
    /// puts a PipeOutputHandler in between.
    /// </summary>
    public IPipedProcess StartPipedProcess(DeviceTarget pipeTarget, string command, string arguments, string workDir, ModifiedEnvirionment environment, CommandFlags flags = CommandFlags.None)
    {
        return target.StartPipeProcess(pipeTarget, command, arguments, workDir, ExpandEnvironment(environment), flags);
    }

    public IPipedProcess StartPipedProcessFromAction(DeviceTarget pipeTarget, CommandLineAction action, CommandFlags flags = CommandFlags.None)
    {
        return target.StartPipeProcess(pipeTarget, action.Command, action.Arguments, action.WorkingDirectory, ExpandEnvironment(action.Environment), flags);
    }

    /// <summary>
    /// Returns a console session: an AsyncTool when local, or a RemoteConsoleProgram fed by a piped
    /// process when remote. Unlike the other launch methods, the default flag here is UsePTY.
    /// </summary>
    public CommandArgs2 StartConsoleProcess(CommandLineAction action, CommandFlags flags = CommandFlags.UsePTY)
    {
        // This default title is kept only if extracting the file name from the command throws.
        string title = "Program Console";
        try
        {
            title = Path.GetFileNameWithoutExtension(action.Command);
        }
        catch
        {
        }

        // Local consoles bypass the target and ignore flags. The startupError result is not
        // examined, so the AsyncTool is returned either way.
        if (IsLocal)
        {
            bool startupError;
            return new AsyncTool(action, title, null, false, out startupError, true, false, null);
        }

        // The console object acts as the pipe target, so it is created first. Its Pipe is set only
        // after StartPipedProcessFromAction returns a process, and null is returned otherwise.
        var console = new RemoteConsoleProgram() { Title = title, Command = action };
        IPipedProcess process = StartPipedProcessFromAction(console, action, flags);
        if (process != null)
        {
            console.Pipe = process;
            return console;
        }
        return null;
    }

    /// <summary>
    /// Remote sessions use a pipe instead of a plain channel. PipeOutputHandler turns the raw text
    /// into lines for the listener, and RemoteProcess exposes the pipe as a CommandChannel for
    /// interrupts, input and disposal. When local, this is identical to StartProcess.
    /// </summary>
    public CommandChannel StartSessionProcess(ILineListener listener, string command, string arguments, string workDir, ModifiedEnvirionment environment, CommandFlags flags = CommandFlags.None)
    {
        if (IsLocal)
            return StartProcess(listener, command, arguments, workDir, environment, flags);

        var handler = new PipeOutputHandler() { Listener = listener };
        IPipedProcess process = StartPipedProcess(handler, command, arguments, workDir, environment, flags);
        if (process == null)
            return null;
        return new RemoteProcess() { Pipe = process };
    }

    public CommandChannel StartSessionProcessFromAction(ILineListener listener, CommandLineAction action, CommandFlags flags = CommandFlags.None)
    {
        return StartSessionProcess(listener, action.Command, action.Arguments, action.WorkingDirectory, action.Environment, flags);
    }

    /// <summary>
    /// Blocks until the command ends or the timeout passes, then returns the stdout lines followed
    /// by the stderr lines. A failed start and a timeout both give exit code -1 with null lines,
    /// the same as each other in the result.
    /// </summary>
    public CommandResult2 RunCommand(string command, string arguments, string workDir = null, ModifiedEnvirionment environment = null, int timeout = -1, CommandFlags flags = CommandFlags.None, OutputLineHandler onLine = null)
    {
        // An empty working directory falls back to Path.GetTempPath(), the temp folder of the
        // machine running this code, and this holds for remote targets too.
        if (string.IsNullOrEmpty(workDir))
            workDir = Path.GetTempPath();

        // The action is built only to be stored in the CommandResult2, and the launch below uses
        // the raw parameters.
        var action = new CommandLineAction() { Command = command, Arguments = arguments, WorkingDirectory = workDir, Environment = environment };
        // Disposing the collector disposes the channel it holds, so the channel is released on
        // every return path, including the timeout path.
        using (var collector = new CommandOutputCollector(true))
        {
            collector.OutputHandler = onLine;
            CommandChannel channel = target.StartProcess(collector, command, arguments, workDir, ExpandEnvironment(environment), flags);
            if (channel == null)
                return new CommandResult2(HostSettings, action, -1, null);

            collector.Channel = channel;

            // A timeout of -1 waits without limit, and any other value is passed to WaitOne as
            // milliseconds. On a timeout the method returns at once, and the using block disposes
            // the channel.
            if (timeout == -1)
                collector.WaitForCompletion();
            else if (!collector.Accept(timeout))
                return new CommandResult2(HostSettings, action, -1, null);

            // The channel is notified after completion and before the output is read.
            // RemoteProcess implements this call as a no-op.
            channel.OnCommandFinished();
            int exitCode = collector.ExitCode;
            // Stdout lines are copied first and all stderr lines are appended after them, so the
            // streams are not interleaved: stdout [a, b] with stderr [e] gives [a, b, e].
            List<string> lines = new List<string>(collector.Lines);
            collector.AppendErrorLines(lines);
            return new CommandResult2(HostSettings, action, exitCode, lines);
        }
    }

    /// <summary>
    /// Runs RunCommand and then calls EnsureSuccess on the result before returning it.
    /// </summary>
    public CommandResult2 RunCommandChecked(string command, string arguments, string workDir = null, ModifiedEnvirionment environment = null, int timeout = -1, CommandFlags flags = CommandFlags.None, OutputLineHandler onLine = null)
    {
        var result = RunCommand(command, arguments, workDir, environment, timeout, flags, onLine);
        result.EnsureSuccess();
        return result;
    }

    /// <summary>
    /// The contents are encoded as ASCII, so each character outside 0–127 becomes '?'.
    /// UploadTextFile uses UTF-8 instead.
    /// </summary>
    public bool WriteTextFile(string targetDir, string fileName, string contents)
    {
        return target.RunCopyScript(targetDir, null, new List<MemoryUploadedFile>() { new MemoryUploadedFile(fileName, Encoding.ASCII.GetBytes(contents)) }, null, null, null);
    }

    /// <summary>
    /// Same as WriteTextFile, but with a null target directory, so fileName reaches RunCopyScript
    /// without a directory.
    /// </summary>
    public bool WriteAsciiFile(string fileName, string contents)
    {
        return target.RunCopyScript(null, null, new List<MemoryUploadedFile>() { new MemoryUploadedFile(fileName, Encoding.ASCII.GetBytes(contents)) }, null, null, null);
    }

    /// <summary>
    /// FileMapping takes the remote name first and the local path second, which is the same order
    /// CollectFiles uses.
    /// </summary>
    public bool UploadFile(string remoteFileName, string localFile, OutputLineHandler onLine = null)
    {
        return target.RunCopyScript(null, new FileMapping[] { new FileMapping(remoteFileName, localFile) }, null, onLine, null, null);
    }

    /// <summary>
    /// There are two routes. A FileSystemHost with a connection streams the file over SFTP straight
    /// into memory. Any other target downloads through TryDownloadFile into a local temp file,
    /// which is read and then deleted.
    /// </summary>
    public byte[] DownloadBytes(string remotePath)
    {
        SshConnectionInfo connection = (target as FileSystemHost)?.Connection;
        if (connection != null)
        {
            using (SourceStream source = connection.OpenSFTPStream(remotePath))
            using (var ms = new MemoryStream())
            {
                StreamCopier.CopyStream(source, ms, null, -1L);
                return ms.ToArray();
            }
        }

        string tempFile = AppHost.GetTempFileName();
        string errorMessage = null;
        try
        {
            // The thrown message includes the target's error text only when that text is
            // non-empty.
            if (!TryDownloadFile(remotePath, tempFile, out errorMessage, null))
            {
                if (!string.IsNullOrEmpty(errorMessage))
                    throw new Exception("Cannot download " + remotePath + ": " + errorMessage);
                throw new Exception("Cannot download " + remotePath);
            }
            return File.ReadAllBytes(tempFile);
        }
        finally
        {
            // Deletion failures are swallowed, so a leftover temp file never replaces the returned
            // bytes or the exception thrown in the try block.
            try
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The bytes are decoded as UTF-8. Encoding.GetString does not strip a byte order mark, so a
    /// leading BOM stays in the string as U+FEFF.
    /// </summary>
    public string DownloadText(string remotePath)
    {
        return Encoding.UTF8.GetString(DownloadBytes(remotePath));
    }

    /// <summary>
    /// Delegates to target.TryCopyFromLinux, and errorMessage is set by the target.
    /// </summary>
    public bool TryDownloadFile(string remoteFilePath, string localPath, out string errorMessage, SimpleProgressHandler onProgress = null)
    {
        return target.TryCopyFromLinux(remoteFilePath, localPath, out errorMessage, onProgress);
    }

    /// <summary>
    /// Throws when TryDownloadFile fails, and the exception text carries the target's message.
    /// </summary>
    public void DownloadFileChecked(string remoteFilePath, string localPath, SimpleProgressHandler onProgress = null)
    {
        string msg;
        if (!TryDownloadFile(remoteFilePath, localPath, out msg, onProgress))
            throw new Exception("Failed to downnload " + remoteFilePath + ": " + msg);
    }

    /// <summary>
    /// Writes the text as UTF-8 into the target's temp directory and returns the full path joined
    /// with '/', or null if the copy fails or anything throws. Exceptions are logged rather than
    /// passed on.
    /// </summary>
    public string UploadTextFile(string fileName, string contents, bool makeWritable = false)
    {
        try
        {
            // The directory is read once, so the upload location and the returned path use the
            // same value.
            string tempDir = target.TempDirectory;
            if (!target.RunCopyScript(tempDir, null, new MemoryUploadedFile[] { new MemoryUploadedFile(fileName, Encoding.UTF8.GetBytes(contents)) }, null, null, null))
                return null;

            string fullName = tempDir + "/" + fileName;
            // The chmod is skipped for local targets, and its result is not checked. The name is
            // wrapped in single quotes, with each ' turned into '\'' so that a'b becomes 'a'\''b'.
            if (makeWritable && !IsLocal)
                RunCommand("chmod", "a+w '" + fullName.Replace("'", "'\\''") + "'", null, null, -1, CommandFlags.None, null); //Using '+' instead of '=' to preserve the executable flags
            return fullName;
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to upload " + fileName);
            return null;
        }
    }

    /// <summary>
    /// Returns the collector, which keeps the channel so that Append can write input lines to the
    /// process. The caller owns it, and disposing it disposes the channel. Returns null when the
    /// start fails.
    /// </summary>
    public IRemoteFileSource StartInteractiveProcess(string command, string arguments, string workDir = null, ModifiedEnvirionment environment = null, CommandFlags flags = CommandFlags.None)
    {
        var collector = new CommandOutputCollector(true);
        CommandChannel channel = target.StartProcess(collector, command, arguments, workDir, ExpandEnvironment(environment), flags);
        if (channel == null)
            return null;
        collector.Channel = channel;
        return collector;
    }

    public IRemoteFileSource StartInteractiveProcessSimple(string command, string arguments)
    {
        return StartInteractiveProcess(command, arguments, null, null, CommandFlags.None);
    }

    /// <summary>
    /// Only the target is disposed. The controller and the cached environment values are left as
    /// they are.
    /// </summary>
    public void Dispose()
    {
        if (target != null)
            target.Dispose();
    }

    /// <summary>
    /// True only when target is a LocalFileSystem. Every other type, CommandRunnerBase included,
    /// counts as not local.
    /// </summary>
    public bool IsLocal
    {
        get { return target is LocalFileSystem; }
    }

    /// <summary>
    /// Whether commands run as native Windows programs (locally on Windows), where the Unix tools
    /// (cp, rm) are missing; false for remote, WSL and local Unix machines.
    /// </summary>
    public bool IsWindowsNative
    {
        get { return IsLocal && Platform2.IsPrimaryPlatform; }
    }

    /// <summary>
    /// For local targets, reads the current process environment with no caching. For remote
    /// targets, runs echo $NAME once per name and caches the reply: one output line is cached as it
    /// is, several lines are joined with \n, and empty output returns null without caching, so the
    /// command runs again next time.
    /// </summary>
    private string GetEnvironmentValue(string name)
    {
        if (IsLocal)
            return Environment.GetEnvironmentVariable(name);

        // The lock also covers the remote command, so concurrent lookups on one runner run one
        // after another, and a cached name is not fetched again.
        lock (envCache)
        {
            string val;
            if (envCache.TryGetValue(name, out val))
                return val;
            // Relies on the remote shell expanding $name in the echo arguments.
            var reply = RunCommand("echo", "$" + name, null, null, -1, CommandFlags.None, null);
            List<string> output = reply.OutputLines;
            if (output == null || output.Count == 0)
                return null;
            if (output.Count == 1)
                envCache[name] = val = output[0];
            else
                envCache[name] = val = string.Join("\n", output.ToArray());
            return val;
        }
    }

    /// <summary>
    /// Replaces each %NAME% in original. The USP style turns the reference into ${NAME}. Other
    /// styles, apart from KeepUnchanged, which returns the input, use the variable's value, or an
    /// empty string when it is unknown. Example: "%HOME%/bin" gives "${HOME}/bin" for USP, and
    /// "/home/u/bin" with HOME=/home/u otherwise.
    /// </summary>
    public string ExpandVariables(string original, ExpectedEnvironmentStyle destStyle)
    {
        // Returns early when there is no %, because no match is then possible, and the string
        // comes back as it is.
        if (destStyle == ExpectedEnvironmentStyle.KeepUnchanged || string.IsNullOrEmpty(original) || original.IndexOf('%') == -1)
            return original;

        int last = 0;
        StringBuilder result = new StringBuilder();
        foreach (Match m in envVarRegex.Matches(original))
        {
            string varName = m.Groups[1].ToString();
            string value;
            if (destStyle == ExpectedEnvironmentStyle.USP)
                value = "${" + varName + "}";
            else
                value = GetEnvironmentValue(varName) ?? "";
            // Copies the text between the previous match and this one, then the replacement, and
            // last then points past the match. For "%A%x%B%", the first match covers indices 0–2,
            // last becomes 3, and "x" is copied before B's value.
            int index = m.Groups[0].Index;
            result.Append(original.Substring(last, index - last));
            result.Append(value);
            last = index + m.Groups[0].Length;
        }
        // Appends the tail after the last match. With no match at all, last is 0 and the whole
        // input is copied.
        if (last < original.Length)
            result.Append(original.Substring(last));
        return result.ToString();
    }

    /// <summary>
    /// Builds a new ExpandedEnvironment in which each record value has gone through ExpandVariables
    /// for target.ExpectedStyle. Variable names are not expanded, setup file paths are copied into
    /// a new list unchanged, and null input gives null.
    /// </summary>
    private ExpandedEnvironment ExpandEnvironment(ModifiedEnvirionment env)
    {
        if (env == null)
            return null;
        var dst = new ExpandedEnvironment();
        ExpectedEnvironmentStyle destStyle = target.ExpectedStyle;
        if (env.Records != null)
        {
            foreach (var rec in env.Records)
                dst.Records.Add(new ModifiedEnvirionment.Record(rec.VariableName, ExpandVariables(rec.Value, destStyle)));
        }
        if (env.EnvironmentSetupFiles != null)
            dst.EnvironmentSetupFiles = new List<string>(env.EnvironmentSetupFiles);
        return dst;
    }

    /// <summary>
    /// Runs the script through controller and maps its two streams onto OutputLineType: the default
    /// SwitchState value is reported as Error and any other as Info. An exception is reported once
    /// as a Warning line and turns into false.
    /// </summary>
    public bool TryRunScriptFile(string path, OutputLineHandler onLine)
    {
        try
        {
            controller.RunScriptFile(path, (line, stream) => onLine?.Invoke(line, stream == default(SwitchState) ? OutputLineType.Error : OutputLineType.Info));
            return true;
        }
        catch (Exception ex)
        {
            onLine?.Invoke(ex.Message, OutputLineType.Warning);
            return false;
        }
    }

    /// <summary>
    /// Asks controller rather than target, so local runners query LocalHost.Instance.
    /// </summary>
    public bool FileExists(string path)
    {
        return controller.FileExists(path);
    }

    public bool DirectoryExists(string path)
    {
        return controller.DirectoryExists(path);
    }

    /// <summary>
    /// Returns false on any exception from controller.CreateDirectory, and the exception itself is
    /// discarded.
    /// </summary>
    public bool TryCreateDirectory(string path)
    {
        try
        {
            controller.CreateDirectory(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Follows the same pattern as TryCreateDirectory, but for controller.DeleteFile.
    /// </summary>
    public bool TryRemoveFile(string path)
    {
        try
        {
            controller.DeleteFile(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the directory with everything in it; a failure is swallowed like in TryRemoveFile.
    /// </summary>
    public bool DeleteDirectoryNow(string path)
    {
        try
        {
            // Local targets use Directory.Delete with recursion. Remote targets use rm -rf, with
            // the path quoted as in UploadTextFile, and the result comes from the command's
            // Success.
            if (IsLocal)
            {
                Directory.Delete(path, true);
                return true;
            }
            return RunCommand("rm", "-rf '" + path.Replace("'", "'\\''") + "'", null, null, -1, CommandFlags.None, null).Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Has three outcomes. It returns true when which finds fileName. It returns false when that
    /// fails but which can find itself, so the tool works and the command is missing. It returns
    /// null when even "which which" fails, so nothing can be concluded. fileName is passed
    /// unquoted.
    /// </summary>
    public bool? TryFindCommand(string fileName)
    {
        if (RunCommand("which", fileName, null, null, -1, CommandFlags.None, null).Success)
            return true;
        if (RunCommand("which", "which", null, null, -1, CommandFlags.None, null).Success)
            return false;
        return null;
    }

    /// <summary>
    /// Recursively adds the files of dir to dest as FileMapping(relative path, full path). Errors
    /// in listing files, in handling a single file or in listing subdirectories go to logger when
    /// one is given, and the walk goes on with whatever remains.
    /// </summary>
    public static void CollectFiles(
        string dir,
        KeyValuePair<Regex, bool>[] fileRegexToSyncMap,
        List<FileMapping> dest,
        string rootDir,
        bool includeSubdirs,
        IErrorSink logger,
        List<Regex> skippedDirs)
    {
        // Compares the directory's own name, including that of the starting directory. A match
        // skips the whole subtree and reports it as skipped.
        if (skippedDirs != null)
        {
            string fileName = Path.GetFileName(dir);
            foreach (var r in skippedDirs)
                if (r.IsMatch(fileName))
                {
                    if (logger != null)
                        logger.ReportSkippedDirectory(dir);
                    return;
                }
        }

        try
        {
            // This is the index where the relative part starts. Example: rootDir C:\src\ trims to
            // C:\src (6 chars), giving 7, so the file C:\src\sub\a.c maps to sub/a.c. dir has to
            // lie under rootDir for this offset to fit.
            int relativePathPos = rootDir.TrimEnd(new char[] { '\\', '/' }).Length + 1;

            foreach (string file in Directory.GetFiles(dir))
            {
                try
                {
                    string shortFileName = Path.GetFileName(file);
                    bool included = false;
                    // A null map includes every file. Otherwise each pattern that matches the
                    // short name sets included to its bool, so the last matching entry wins and a
                    // file that matches nothing is excluded. Example: [(\.c$, true), (^test,
                    // false)] includes a.c but not test.c.
                    if (fileRegexToSyncMap == null)
                        included = true;
                    else
                    {
                        foreach (var rx in fileRegexToSyncMap)
                            if (rx.Key != null && rx.Key.IsMatch(shortFileName))
                                included = rx.Value;
                    }

                    if (!included)
                        continue;
                    // Backslashes are replaced with '/', so relative names use forward slashes.
                    var newFile = new FileMapping(file.Substring(relativePathPos).Replace('\\', '/'), file);
                    dest.Add(newFile);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.ReportError(ex);
                }
            }
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.ReportError(ex);
        }

        try
        {
            // Subdirectories are walked only when includeSubdirs is set. The same rootDir is
            // passed down, so every relative path is measured from the top directory.
            if (includeSubdirs)
                foreach (var dir2 in Directory.GetDirectories(dir))
                    CollectFiles(dir2, fileRegexToSyncMap, dest, rootDir, includeSubdirs, logger, skippedDirs);
        }
        catch (Exception ex)
        {
            if (logger != null)
                logger.ReportError(ex);
        }
    }

    string IVisualGDBTarget.HostName
    {
        get { return HostName; }
    }

    /// <summary>
    /// Wraps the arguments in ProcessLaunchParameters and runs them with no timeout (-1).
    /// </summary>
    CommandOutput IVisualGDBTarget.RunCommandSynchronously(string executable, string arguments, string workDir, Dictionary<string, string> environment)
    {
        return ((IVisualGDBTarget)this).RunCommandSynchronously(new ProcessLaunchParameters(executable, arguments, workDir, environment), -1);
    }

    /// <summary>
    /// Unlike RunCommand, this throws when the process cannot start and throws TimeoutException
    /// when the timeout passes. It also keeps stdout and stderr in separate arrays. The dictionary
    /// is converted to a ModifiedEnvirionment and expanded like any other launch.
    /// </summary>
    CommandOutput IVisualGDBTarget.RunCommandSynchronously(ProcessLaunchParameters parameters, int timeout)
    {
        using (var collector = new CommandOutputCollector(true))
        {
            CommandChannel channel = target.StartProcess(collector, parameters.Executable, parameters.Arguments, parameters.WorkingDirectory, ExpandEnvironment(ModifiedEnvirionment.FromDictionary(parameters.EnvironmentVariables)), CommandFlags.None);
            if (channel == null)
                throw new Exception("Cannot run command: " + parameters.Executable + " " + parameters.Arguments);
            collector.Channel = channel;

            if (timeout == -1)
                collector.WaitForCompletion();
            else if (!collector.Accept(timeout))
                throw new TimeoutException();

            channel.OnCommandFinished();

            return new CommandOutput() { ExitCode = collector.ExitCode, Output = collector.OutputLines.ToArray(), ErrorOutput = collector.ErrorLines.ToArray() };
        }
    }

    IAsyncProcess IVisualGDBTarget.CreateAsynchronousProcess(string executable, string arguments, string workDir, Dictionary<string, string> environment)
    {
        return ((IVisualGDBTarget)this).CreateAsynchronousProcess(new ProcessLaunchParameters(executable, arguments, workDir, environment));
    }

    /// <summary>
    /// Returns an AsyncProcess that has not been started. Start must come before SendLine,
    /// SendBreak or Kill, which throw otherwise.
    /// </summary>
    IAsyncProcess IVisualGDBTarget.CreateAsynchronousProcess(ProcessLaunchParameters parameters)
    {
        return new AsyncProcess(this, parameters);
    }

    /// <summary>
    /// Builds a single request with Trigger Always and runs it through SyncDirectoriesWithProgress.
    /// id becomes the item name and mode becomes the progress title, with no cache session and no
    /// summary. It differs from UploadDirectoryWithGUI only in the Source value.
    /// </summary>
    void IVisualGDBTarget.DownloadDirectoryWithGUI(string remoteDirectory, string localDirectory, string mode, string id)
    {
        var request = new QuickSyncRequest()
        {
            Source = ProfileSource.a,
            Path = remoteDirectory,
            Name = localDirectory,
            Trigger = QuickSyncOverwriteTrigger.Always
        };
        SyncDirectoriesWithProgress(new QuickSyncRequest[] { request }, new string[] { id }, mode, null, false);
    }

    /// <summary>
    /// The local directory goes into Name and the remote one into Path, the same fields as in the
    /// download. Only Source tells SyncDirectory which way to copy.
    /// </summary>
    void IVisualGDBTarget.UploadDirectoryWithGUI(string localDirectory, string remoteDirectory, string mode, string id)
    {
        var request = new QuickSyncRequest()
        {
            Source = ProfileSource.c,
            Path = remoteDirectory,
            Name = localDirectory,
            Trigger = QuickSyncOverwriteTrigger.Always
        };
        SyncDirectoriesWithProgress(new QuickSyncRequest[] { request }, new string[] { id }, mode, null, false);
    }

    /// <summary>
    /// Throws with the target's message when TryDownloadFile fails.
    /// </summary>
    void IVisualGDBTarget.DownloadFile(string sourceRemotePath, string destination)
    {
        string msg;
        if (!TryDownloadFile(sourceRemotePath, destination, out msg, null))
            throw new Exception("Cannot download " + sourceRemotePath + ": " + msg);
    }

    /// <summary>
    /// Passes a null target directory, so destinationRemotePath is the full remote name.
    /// </summary>
    void IVisualGDBTarget.UploadFile(string localFile, string destinationRemotePath)
    {
        if (!UploadFiles(null, new FileMapping[] { new FileMapping(destinationRemotePath, localFile) }, null, null, null, null))
            throw new Exception("Cannot upload " + localFile);
    }

    /// <summary>
    /// Returns what target.ReadFileHeader gives for the path, with maxSize as the size limit.
    /// </summary>
    public byte[] ReadRemoteBytes(string path, int maxSize)
    {
        return target.ReadFileHeader(path, maxSize);
    }

    public override string ToString()
    {
        if (RemoteHostSettings.IsValid(HostSettings))
            return "Target controller for " + HostSettings.ToString();
        return "Local target controller";
    }

    /// <summary>
    /// Falls back to the local temp path when target is null. Otherwise returns the target's temp
    /// directory, which is the folder UploadTextFile writes to.
    /// </summary>
    public string WorkingDirectory
    {
        get
        {
            if (target == null)
                return Path.GetTempPath();
            return target.TempDirectory;
        }
    }

    ISshConnection IFileControllerOwner.Controller2
    {
        get { return controller; }
    }

    /// <summary>
    /// Dispatches on the target type. FileSystemHost targets go through the FileTransfer engine and
    /// return its totals. CommandRunnerBase targets copy a directory tree with Windows paths.
    /// CustomTarget delegates to a bulk transfer. Those two return default(SyncTotals), and any
    /// other target throws.
    /// </summary>
    public SyncTotals SyncDirectory(QuickSyncRequest request, ISyncReporter reporter, TransferSession session = null, ISyncFailureHandler errorHandler = null)
    {
        // request.Name is rewritten in place as an absolute path, so the caller's request object
        // changes.
        request.Name = Path.GetFullPath(request.Name);
        FileSystemHost sshHost = target as FileSystemHost;
        if (sshHost != null)
        {
            StreamWriter log = null;
            var filter = new TransferFilter(sshHost, errorHandler);
            // When transfer logging is on, the local directory is created first so that the log
            // can be opened inside it. The filter is then given that directory so the log is
            // skipped as a local file.
            bool logTransfers = AppHost.ActionRunner.Settings.Common.SSH.LogDravidorSyncTransfers;
            if (logTransfers)
            {
                Directory.CreateDirectory(request.Name);
                log = File.CreateText(Path.Combine(request.Name, SyncLogFileName));
                filter.SetLogDirectory(request.Name);
            }
            // A using statement over a null log is allowed. Otherwise the log is closed when
            // Synchronize returns or throws.
            using (log)
            {
                // Per-host settings shape the request. DisableDravidorSync ORs SyncPolicy.a into
                // the policy, and a new SyncContext holding the timestamp settings replaces any
                // existing context.
                HostConfiguration.HostSettings settings = sshHost.t1;
                if (settings.DisableDravidorSync)
                    request.Policy |= SyncPolicy.a;
                request.Context = new SyncContext() { DisableTimestamps = settings.DisableTarTimestamps, TimestampOffset = settings.TimestampDelta };
                SshConnectionInfo connection = sshHost.Connection;
                FileTransfer transfer = AppHost.ActionRunner.Connections.FileTransfer;
                // Options belong to the FileTransfer object taken from the connection registry, so
                // this assignment changes that shared object and not just this call.
                transfer.Options.LogCopiedFiles = logTransfers;
                return transfer.Synchronize(connection, request, reporter, session, filter, log);
            }
        }

        CommandRunnerBase wslRunner = target as CommandRunnerBase;
        if (wslRunner != null)
        {
            // The source is request.Name when Source equals ProfileSource.c, and otherwise the
            // Windows form of request.Path. A path the Distro cannot translate gives null and
            // throws.
            string source = request.Source == ProfileSource.c ? request.Name : wslRunner.Distro.LinuxToWindowsPath(request.Path);
            if (source == null)
                throw new Exception("Invalid LXSS path: " + request.Path);
            // The destination is request.Name when Source equals default(ProfileSource), and
            // otherwise the translated Path. The directory is created before the tree copy.
            string destination = request.Source == default(ProfileSource) ? request.Name : wslRunner.Distro.LinuxToWindowsPath(request.Path);
            if (destination == null)
                throw new Exception("Invalid LXSS path: " + request.Path);
            Directory.CreateDirectory(destination);
            Cleaner.CopyDirectoryTree(source, destination, null);
            return default(SyncTotals);
        }

        // Upload is set when Source equals ProfileSource.c. A null result from e() throws with the
        // message shown.
        CustomTarget customTarget = target as CustomTarget;
        if (customTarget != null)
        {
            (customTarget.e() ?? throw new Exception("Custom target transport does not implement IBulkTransferTarget")).TransferDirectory(new TransferRemoteDirectoryRequest()
            {
                Upload = request.Source == ProfileSource.c,
                LocalDirectory = request.Name,
                RemoteDirectory = request.Path
            }, null);
            return default(SyncTotals);
        }

        throw new Exception("This target type does not support running QuickSync requests");
    }

    /// <summary>
    /// Chooses what to pass to FileTransfer.l: a null connection with the path unchanged for
    /// LocalFileSystem targets, a null connection with the translated Windows path for
    /// CommandRunnerBase targets, or the SSH connection for FileSystemHost targets. Any other
    /// target throws.
    /// </summary>
    public DirectoryListing ListRemoteDirectory(string path, ISyncReporter reporter = null, SyncPolicy policy = SyncPolicy.h, FileEntry3[] entries = null)
    {
        FileTransfer transfer = AppHost.ActionRunner.Connections.FileTransfer;
        if (target is LocalFileSystem)
            return transfer.l(null, path, reporter, policy, entries);

        CommandRunnerBase wslRunner = target as CommandRunnerBase;
        if (wslRunner != null)
        {
            string translatedPath = wslRunner.Distro.LinuxToWindowsPath(path) ?? throw new Exception("Invalid LXSS path: " + path);
            return transfer.l(null, translatedPath, reporter, policy, entries);
        }

        FileSystemHost sshHost = target as FileSystemHost;
        if (sshHost != null)
            return transfer.l(sshHost.Connection, path, reporter, policy, entries);

        throw new Exception("This target type does not support running QuickSync-based directory queries");
    }

    /// <summary>
    /// Adapts a reporter, which may be null, to ISyncReporter. No warning list is passed, so
    /// warnings are not gathered.
    /// </summary>
    public SyncTotals SyncDirectoryWithProgress(QuickSyncRequest request, IItemizedProgressReporter reporter = null, TransferSession session = null, ISyncFailureHandler errorHandler = null)
    {
        return SyncDirectory(request, new ProgressReporterAdapter(reporter, null), session, errorHandler);
    }

    /// <summary>
    /// Wraps the single options object in a one-element array, and SyncDirectoriesWithProgress
    /// applies that entry to every request.
    /// </summary>
    internal SyncTotals SyncDirectories(QuickSyncRequest[] requests, string[] names, string title, DownloadOptions options, bool showSummary = false)
    {
        return SyncDirectoriesWithProgress(requests, names, title, new DownloadOptions[] { options }, showSummary);
    }

    /// <summary>
    /// Runs all requests inside one itemized progress action, with one item per request. A cache
    /// session is opened per request when GetCacheForRequest allows one and is disposed after that
    /// request. Warnings from all requests go into one shared list that feeds the optional summary.
    /// The folded totals are returned and logged together with the folder count.
    /// </summary>
    internal SyncTotals SyncDirectoriesWithProgress(QuickSyncRequest[] requests, string[] names, string title, DownloadOptions[] options = null, bool showSummary = false)
    {
        // Names must pair one-to-one with requests. Otherwise each request's Path is used as its
        // name.
        if (names == null || names.Length != requests.Length)
            names = DataExtensions.ArraySelect<QuickSyncRequest, string>(requests, r => r.Path);

        List<string> warnings = new List<string>();

        SyncTotals totals = AppHost.ActionRunner.RunItemized<SyncTotals>(new ItemizedAction<SyncTotals>(reporter =>
        {
            SyncTotals result = default(SyncTotals);
            for (int i = 0; i < requests.Length; i++)
            {
                DownloadOptions cacheOptions = null;
                QuickSyncRequest request = requests[i];
                // A single options entry applies to all requests. Otherwise entry i goes with
                // request i, and requests beyond the array get none. Example: two options for
                // three requests leave the third with null, and therefore no cache session.
                if (options != null)
                {
                    if (options.Length == 1)
                        cacheOptions = options[0];
                    else if (i < options.Length)
                        cacheOptions = options[i];
                }

                // The results are folded across requests with SyncTotals.k, starting from
                // default(SyncTotals).
                using (TransferSession session = GetCacheForRequest(cacheOptions, request, DownloadOptions.g.c))
                    result = SyncTotals.k(result, SyncDirectory(request, new ProgressReporterAdapter(reporter, warnings), session, null));

                // Marks the item as done after its request. An exception from SyncDirectory skips
                // this call and leaves the loop.
                reporter.ReportTaskCompletion(true);
            }
            return result;
        }), title, default(ErrorHandler), names);

        // The message appends the text from totals.f(). The warnings button appears only when at
        // least one warning was collected, and it shows them joined by newlines.
        if (showSummary)
        {
            var box = new AdvancedMessageBox(AppHost.GUIService, "Synchronization complete. " + totals.f(), "VisualGDB", CommonMessageBoxImageType.Info, null, new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)CommonDialogResult.OK });
            if (warnings.Count > 0)
                box.SetDetailProvider(string.Format("View {0} warnings", warnings.Count), () => string.Join("\n", warnings.ToArray()), false);
            AppHost.GUIService.ShowModalWindowSync(box);
        }

        Diagnostics2.Log.Info(string.Format("Synchronized {0} folders. ", requests.Length) + totals.ToString());
        return totals;
    }

    /// <summary>
    /// A session is created only when Source equals ProfileSource.c, Trigger is LocalCache and
    /// options is not null. Every other case gives null, which the callers' using blocks accept.
    /// </summary>
    private static TransferSession GetCacheForRequest(DownloadOptions options, QuickSyncRequest request, DownloadOptions.g mode)
    {
        if (request.Source == ProfileSource.c && request.Trigger == QuickSyncOverwriteTrigger.LocalCache)
            return options?.a(request.Name, request.Path, mode);
        return null;
    }

    /// <summary>
    /// Runs the requests in order with a ProgressCancelTracker instead of a progress window, so a
    /// stop from runner aborts the sync at the next progress update. A null requests array is
    /// treated as empty. Returns the totals together with the count of warnings that are not about
    /// clock skew.
    /// </summary>
    internal SyncResult SyncDirectoriesReported(QuickSyncRequest[] requests, ActionRunnerBase runner, DownloadOptions options, DownloadOptions.g mode = DownloadOptions.g.c, Action<ProgressEventArgs> onProgress = null)
    {
        SyncTotals totals = default(SyncTotals);
        var tracker = new ProgressCancelTracker(runner, onProgress);
        foreach (QuickSyncRequest request in DataExtensions.EnsureNotNull<QuickSyncRequest>(requests))
        {
            using (TransferSession session = GetCacheForRequest(options, request, mode))
                totals = SyncTotals.k(totals, SyncDirectory(request, tracker, session, null));
        }

        // Clock-skew warnings trigger advice, and for SSH hosts the current timestamp offset and
        // settings generation are logged too. Without a runner, none of these messages is written.
        if (tracker.ClockSkewDetected)
        {
            if (runner != null)
                runner.LogMessage("The target's clock might be out-of-sync with this computer's clock. Use the Tools->VisualGDB->SSH Host Manager->Host-wide Settings to configure the timestamp offset.", OutputLineType.Warning, null);

            FileSystemHost sshHost = target as FileSystemHost;
            if (sshHost != null)
            {
                HostConfiguration.HostSettings settings = sshHost.t1;
                if (runner != null)
                    runner.LogMessage(string.Format("Current timestamp offset for {0} is {1} (generation={2}).", sshHost.Connection.HostName, settings.TimestampDelta, settings.SettingsGeneration), OutputLineType.Warning, null);
            }
        }
        return new SyncResult(totals, tracker.WarningCount);
    }

    /// <summary>
    /// Existence is checked first, so a missing file gives null instead of an exception. The
    /// content is read as UTF-8.
    /// </summary>
    public string ReadRemoteText(string path)
    {
        if (!FileExists(path))
            return null;
        return DownloadText(path);
    }

    /// <summary>
    /// Returns an AsyncCommandProcess that does nothing until its Start is called.
    /// </summary>
    public CMakeSession CreateAsyncProcess(CommandLineAction action, DisplayFlags flags = DisplayFlags.None)
    {
        return new AsyncCommandProcess(this, action, flags);
    }

    /// <summary>
    /// Turns raw pipe text into whole lines per stream and forwards them, along with the exit, to
    /// Listener. A partial line is held in a buffer until its newline arrives.
    /// </summary>
    private class PipeOutputHandler : DeviceTarget
    {
        public ILineListener Listener;
        private RemoteProcess process;
        /// <summary>
        /// Holds pending text per stream: index 0 for SwitchState.On and index 1 for any other
        /// value.
        /// </summary>
        private string[] buffers = new string[] { "", "" };

        /// <summary>
        /// The RemoteProcess created here is the sender passed to Listener for every line and for
        /// the termination.
        /// </summary>
        public void PipeCreated(IPipedProcess pipe)
        {
            process = new RemoteProcess() { Pipe = pipe };
        }

        /// <summary>
        /// Appends the chunk to its stream's buffer, sends every complete line with any trailing \r
        /// removed, and keeps the rest. Example: the buffer "ab\r\ncd" sends "ab" and keeps "cd",
        /// and a later "e\n" then sends "cde".
        /// </summary>
        public void TextReceived(string text, SwitchState stream)
        {
            int index = stream == SwitchState.On ? 0 : 1;
            buffers[index] += text;
            int start = 0;
            int end = buffers[index].IndexOf('\n');
            while (end != -1)
            {
                string line = buffers[index].Substring(start, end - start).TrimEnd(new char[] { '\r' });
                Listener.LineReceived(process, stream, line);
                start = end + 1;
                end = buffers[index].IndexOf('\n', end + 1);
            }
            // The buffer is cleared when the text ended exactly on a newline. Otherwise only the
            // unfinished tail is kept.
            if (start >= buffers[index].Length)
                buffers[index] = "";
            else
                buffers[index] = buffers[index].Substring(start);
        }

        /// <summary>
        /// The exit code is passed through as it is, null included.
        /// </summary>
        public void PipeClosed(int? exitCode)
        {
            Listener.SessionTerminated(process, exitCode);
        }
    }

    /// <summary>
    /// Adapts an IPipedProcess to CommandChannel. Interrupts and input go to the pipe, IsAttached
    /// follows Pipe.IsRunning, and SendLine adds a single \n. OnCommandFinished and ReportProgress
    /// do nothing.
    /// </summary>
    private class RemoteProcess : CommandChannel, IDisposable
    {
        public IPipedProcess Pipe;

        public bool Interrupt()
        {
            return Pipe.SendInterrupt();
        }

        public void SendLine(string line)
        {
            Pipe.WriteText(line + "\n");
        }

        public void Dispose()
        {
            Pipe.Dispose();
        }

        public bool IsAttached
        {
            get { return Pipe.IsRunning; }
        }

        public void OnCommandFinished()
        {
        }

        public void ReportProgress(string text)
        {
        }
    }

    /// <summary>
    /// A listener that sorts lines by stream, hands each line to an optional handler, records the
    /// exit code and sets CompletionEvent when the session ends. RunCommand uses it for blocking
    /// waits, and StartInteractiveProcess returns it as the handle.
    /// </summary>
    public class CommandOutputCollector : IRemoteFileSource, IDisposable, ILineListener
    {
        public OutputLineHandler OutputHandler;
        public CommandChannel Channel;
        /// <summary>
        /// When false, lines are only handed to OutputHandler and are not stored.
        /// </summary>
        private bool collectOutput;
        private int exitCode;
        /// <summary>
        /// This is a manual-reset event, so once SessionTerminated sets it, it stays set and later
        /// waits return at once.
        /// </summary>
        public readonly EventWaitHandle CompletionEvent = new ManualResetEvent(false);
        public List<string> OutputLines = new List<string>();
        public List<string> ErrorLines = new List<string>();

        public CommandOutputCollector(bool collectOutput = true)
        {
            OutputLines = new List<string>();
            this.collectOutput = collectOutput;
        }

        public int ExitCode
        {
            get { return exitCode; }
            set { exitCode = value; }
        }

        /// <summary>
        /// Lines carrying the default SwitchState value are stored as errors and all others as
        /// output. OutputHandler sees every line tagged Raw, whatever its stream. Exceptions from
        /// the handler are swallowed, so a handler that throws does not stop collection.
        /// </summary>
        public void LineReceived(CommandChannel sender, SwitchState stream, string line)
        {
            if (line == null)
                return;
            try
            {
                OutputHandler?.Invoke(line, OutputLineType.Raw);
            }
            catch
            {
            }
            if (collectOutput)
            {
                if (stream == default(SwitchState))
                {
                    ErrorLines.Add(line);
                    return;
                }
                OutputLines.Add(line);
            }
        }

        /// <summary>
        /// A missing code becomes -1. The event is set after ExitCode is written, so a caller that
        /// reads ExitCode after the wait sees the new value.
        /// </summary>
        public void SessionTerminated(CommandChannel sender, int? code)
        {
            if (code.HasValue)
                ExitCode = code.Value;
            else
                ExitCode = -1;
            CompletionEvent.Set();
        }

        /// <summary>
        /// Waits up to timeout milliseconds, and false means the session had not ended yet.
        /// </summary>
        public bool Accept(int timeout)
        {
            return CompletionEvent.WaitOne(timeout, false);
        }

        public bool WaitForCompletion()
        {
            return CompletionEvent.WaitOne();
        }

        public List<string> Lines
        {
            get { return OutputLines; }
        }

        public string Output
        {
            get { return string.Join("\n", ErrorLines.ToArray()); }
        }

        /// <summary>
        /// Disposes and clears the channel, so a second Dispose does nothing and Append becomes a
        /// no-op.
        /// </summary>
        public void Dispose()
        {
            if (Channel != null)
            {
                Channel.Dispose();
                Channel = null;
            }
        }

        internal void AppendErrorLines(List<string> lines)
        {
            lines.AddRange(ErrorLines);
        }

        /// <summary>
        /// Sends one input line to the running process, and the line is dropped when no channel is
        /// attached.
        /// </summary>
        public void Append(string line)
        {
            if (Channel != null)
                Channel.SendLine(line);
        }
    }

    /// <summary>
    /// An IAsyncProcess backed by a target channel. Start launches it only once. Output lines are
    /// raised as OutputReceived, with the stream mapped to standard error or standard output. The
    /// exit is recorded and signalled through exitEvent, and Dispose counts as an exit as well.
    /// </summary>
    private class AsyncProcess : ILineListener, IAsyncProcess, IDisposable
    {
        private CommandRunner2 runner;
        private ProcessLaunchParameters parameters;
        private CommandChannel channel;
        private bool hasExited;
        private bool disposed;
        private ManualResetEvent exitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Stays at -1 until a termination with a code arrives, and remains -1 when the session
        /// ends without one.
        /// </summary>
        private int exitCode = -1;

        public AsyncProcess(CommandRunner2 runner, ProcessLaunchParameters parameters)
        {
            this.runner = runner;
            this.parameters = parameters;
        }

        public void LineReceived(CommandChannel sender, SwitchState stream, string line)
        {
            OutputReceived?.Invoke(this, stream == default(SwitchState) ? StandardStreamType.StandardError : StandardStreamType.StandardOutput, line);
        }

        /// <summary>
        /// ProcessExited handlers run before hasExited and exitCode are updated, and they receive
        /// the code as their argument.
        /// </summary>
        public void SessionTerminated(CommandChannel sender, int? code)
        {
            ProcessExited?.Invoke(this, code);
            hasExited = true;
            if (code.HasValue)
                exitCode = code.Value;
            else
                exitCode = -1;
            exitEvent.Set();
        }

        /// <summary>
        /// Throws when called a second time. If the target returns null, this throws and channel
        /// stays null, so Start can be called again.
        /// </summary>
        public void Start()
        {
            if (channel != null)
                throw new Exception("The process has already been started");
            channel = runner.target.StartProcess(this, parameters.Executable, parameters.Arguments, parameters.WorkingDirectory, runner.ExpandEnvironment(ModifiedEnvirionment.FromDictionary(parameters.EnvironmentVariables)), CommandFlags.None);
            if (channel == null)
                throw new Exception("Failed to start " + parameters.Executable + " " + parameters.Arguments);
        }

        /// <summary>
        /// SendBreak, SendLine and Kill share the same guards: each throws if the process has not
        /// been started or has already been disposed.
        /// </summary>
        public void SendBreak()
        {
            if (channel == null)
                throw new Exception("Asynchronous process has not been started");
            if (disposed)
                throw new Exception("The process has been killed/disposed");
            channel.Interrupt();
        }

        public void SendLine(string line)
        {
            if (channel == null)
                throw new Exception("Asynchronous process has not been started");
            if (disposed)
                throw new Exception("The process has been killed/disposed");
            channel.SendLine(line);
        }

        /// <summary>
        /// Kill is Dispose behind the started and not-disposed checks. It marks the process as
        /// exited and releases WaitForExit even when no termination has arrived.
        /// </summary>
        public void Kill()
        {
            if (channel == null)
                throw new Exception("Asynchronous process has not been started");
            if (disposed)
                throw new Exception("The process has been killed/disposed");
            Dispose();
        }

        public event LineReceivedHandler OutputReceived;

        /// <summary>
        /// The explicit interface event forwards to OutputReceived, so subscribers under either
        /// name share one list of handlers.
        /// </summary>
        event LineReceivedHandler IAsyncProcess.LineReceived
        {
            add { OutputReceived += value; }
            remove { OutputReceived -= value; }
        }

        public event ProcessExitedHandler ProcessExited;

        /// <summary>
        /// Only the first call disposes the channel and sets the exit event. ExitCode keeps its
        /// current value, which is -1 when no termination has arrived.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                channel?.Dispose();
                disposed = true;
                hasExited = true;
                exitEvent.Set();
            }
        }

        public bool HasExited
        {
            get { return hasExited; }
        }

        /// <summary>
        /// A timeout of -1 waits without limit, and other values are milliseconds. Returns false
        /// when the time runs out.
        /// </summary>
        public bool WaitForExit(int timeout = -1)
        {
            if (timeout == -1)
                return exitEvent.WaitOne();
            return exitEvent.WaitOne(timeout, false);
        }

        public int ExitCode
        {
            get { return exitCode; }
        }
    }

    /// <summary>
    /// A sync filter for SSH transfers. It never skips remote files and on the local side skips
    /// only the sync log. It exposes the failure handler, and its record sinks come from host.z.
    /// </summary>
    private class TransferFilter : ITransferFilter
    {
        private PathUtilities logDirectory;
        private FileSystemHost host;
        private readonly ISyncFailureHandler errorHandler;

        public TransferFilter(FileSystemHost host, ISyncFailureHandler errorHandler)
        {
            this.host = host;
            this.errorHandler = errorHandler;
        }

        public ISyncFailureHandler FailureHandler
        {
            get { return errorHandler; }
        }

        public IRecordSink CreateRecordSink(string path)
        {
            return host.z(path);
        }

        public bool SkipsRemoteFile(PathUtilities path, string name)
        {
            return false;
        }

        /// <summary>
        /// Returns true only for a file named exactly DravidorSync.log, matched with case, inside
        /// the log directory, where the directory is compared without regard to case.
        /// </summary>
        public bool SkipsLocalFile(PathUtilities path, string name)
        {
            return logDirectory.Directory != null && name == SyncLogFileName && StringComparer.InvariantCultureIgnoreCase.Compare(path.Directory, logDirectory.Directory) == 0;
        }

        internal void SetLogDirectory(string dir)
        {
            logDirectory = PathUtilities.FromDirectory(dir);
        }
    }

    /// <summary>
    /// Gives Unix permission bits for uploaded files. Extensions listed in the SSH
    /// ExecutableExtensions setting, which is split on ';' and compared without the dot and without
    /// regard to case, get 0755, and all other files get 0644. The setting is read once per
    /// instance.
    /// </summary>
    public class FileModeProvider : IFileModeProvider
    {
        private HashSet<string> executableExtensions = new HashSet<string>(AppHost.ActionRunner.Settings.Common.SSH.ExecutableExtensions?.Split(new char[] { ';' }) ?? new string[0], StringComparer.InvariantCultureIgnoreCase);

        public int GetFileMode(PathUtilities path)
        {
            // Convert.ToInt32 with base 8 gives 493 for "755" and 420 for "644". Example: run.SH
            // matches a listed "sh". A file with no extension gives an empty string, which matches
            // only when the setting has an empty entry, such as one left by a trailing ';'.
            if (executableExtensions.Contains(Path.GetExtension(path.FullPath).TrimStart(new char[] { '.' })))
                return Convert.ToInt32("755", 8);
            return Convert.ToInt32("644", 8);
        }
    }

    /// <summary>
    /// Passes sync progress to an itemized reporter and can also gather warnings in a shared list.
    /// With a null reporter, progress calls do nothing.
    /// </summary>
    private class ProgressReporterAdapter : ISyncReporter
    {
        private IItemizedProgressReporter reporter;
        private List<string> warnings;
        private readonly IFileModeProvider fileModeManager = new FileModeProvider();

        public IFileModeProvider FileModeManager
        {
            get { return fileModeManager; }
        }

        public ProgressReporterAdapter(IItemizedProgressReporter reporter, List<string> warnings = null)
        {
            this.reporter = reporter;
            this.warnings = warnings;
        }

        public void LogInternalEvent(SyncInternalEvent e)
        {
            Diagnostics2.Log.Info(e.ToString());
        }

        /// <summary>
        /// A negative Fraction reports only the action text. Otherwise the done and total counts
        /// are passed as well.
        /// </summary>
        public void OnProgressUpdated(ProgressEventArgs e)
        {
            if (e.Fraction < 0d)
            {
                reporter?.ReportTaskProgress(e.Action);
                return;
            }
            reporter?.ReportTaskProgress(e.Done, e.Total, e.Action);
        }

        /// <summary>
        /// Each warning goes both to the reporter's log and to the warnings list, which
        /// SyncDirectoriesWithProgress shows in its summary.
        /// </summary>
        public void OnWarning(SyncWarningEventArgs e)
        {
            reporter?.AppendLogLine(e.ToString());
            warnings?.Add(e.ToString());
        }
    }

    /// <summary>
    /// The sync reporter used by SyncDirectoriesReported. It polls the runner's stop event on every
    /// progress update, counts warnings and flags clock skew.
    /// </summary>
    private class ProgressCancelTracker : ISyncReporter
    {
        private ActionRunnerBase runner;
        private readonly EventWaitHandle cancelEvent;
        private readonly Action<ProgressEventArgs> onProgress;
        private readonly IFileModeProvider fileModeManager = new FileModeProvider();

        public IFileModeProvider FileModeManager
        {
            get { return fileModeManager; }
        }

        public int WarningCount { get; private set; }

        public bool ClockSkewDetected { get; private set; }

        public ProgressCancelTracker(ActionRunnerBase runner, Action<ProgressEventArgs> onProgress)
        {
            this.runner = runner;
            // With no runner there is no stop event, so the sync cannot be cancelled through this
            // tracker.
            cancelEvent = this.runner?.GetStopEvent();
            this.onProgress = onProgress;
        }

        public void LogInternalEvent(SyncInternalEvent e)
        {
            Diagnostics2.Log.Info(e.ToString());
        }

        public void OnProgressUpdated(ProgressEventArgs e)
        {
            // WaitOne(0) tests the event without blocking. If the event is set,
            // OperationCanceledException is thrown out of the sync.
            if (cancelEvent?.WaitOne(0) ?? false)
                throw new OperationCanceledException();
            onProgress?.Invoke(e);
        }

        public void OnWarning(SyncWarningEventArgs e)
        {
            bool isClockWarning = false;
            // A stderr warning whose text contains both "stamp" and "in the future" counts as
            // clock skew. Such warnings set the flag and are not counted, but they are still
            // logged like the rest.
            if (e.Warning.b == QuickSyncWarningType.StderrLine && e.Warning.e != null && e.Warning.e.Contains("stamp") && e.Warning.e.Contains("in the future"))
            {
                ClockSkewDetected = true;
                isClockWarning = true;
            }
            if (!isClockWarning)
                WarningCount++;
            runner?.LogMessage(e.Warning.ToString(), OutputLineType.Warning, null);
        }
    }

    /// <summary>
    /// A CMakeSession over a target process started from a CommandLineAction. Output lines and the
    /// exit are raised as NotificationReceived, and exitEvent lets callers wait for the end.
    /// </summary>
    private class AsyncCommandProcess : CMakeSession, IProcessControl, IDisposable, ILineListener
    {
        private CommandRunner2 runner;
        private DisplayFlags displayFlags;
        private CommandChannel channel;
        private int? exitCode;
        private readonly CommandLineAction action;
        private ManualResetEvent exitEvent = new ManualResetEvent(false);

        public AsyncCommandProcess(CommandRunner2 runner, CommandLineAction action, DisplayFlags displayFlags)
        {
            this.runner = runner;
            this.displayFlags = displayFlags;
            this.action = action;
        }

        public CommandLineAction Action
        {
            get { return action; }
        }

        /// <summary>
        /// Returns -1 until an exit code has been recorded, and also when the session ended without
        /// one.
        /// </summary>
        public int ExitCode
        {
            get { return exitCode.GetValueOrDefault(-1); }
        }

        public event ArgsEventHandler<CMakeSession, DebugNotification> NotificationReceived;

        public void Dispose()
        {
            channel?.Dispose();
        }

        /// <summary>
        /// Stop only disposes the channel. exitEvent is set only in SessionTerminated, so waiters
        /// wake when the channel reports that the session ended.
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        public bool Interrupt()
        {
            return channel?.Interrupt() ?? false;
        }

        public void SendLine(string line)
        {
            channel?.SendLine(line);
        }

        /// <summary>
        /// Starts through runner.StartProcessFromAction with this object as the listener, so the
        /// environment is expanded. A failed start leaves channel null.
        /// </summary>
        public void Start()
        {
            if (channel != null)
                throw new Exception("The process is already running");
            channel = runner.StartProcessFromAction(this, Action, CommandFlags.None);
        }

        /// <summary>
        /// Throws before Start. Otherwise waits with WaitOne semantics, where -1 waits without
        /// limit.
        /// </summary>
        public bool WaitForExit(int timeout)
        {
            if (channel == null)
                throw new Exception("The process has not been started yet");
            return exitEvent.WaitOne(timeout);
        }

        void ILineListener.LineReceived(CommandChannel sender, SwitchState stream, string line)
        {
            NotificationReceived?.Invoke(this, new DebugNotification.OutputNotification(line, stream));
        }

        /// <summary>
        /// exitCode is stored and the event set before the notification, so a handler that reads
        /// ExitCode or waits already sees the exit.
        /// </summary>
        void ILineListener.SessionTerminated(CommandChannel sender, int? code)
        {
            exitCode = code;
            exitEvent.Set();
            NotificationReceived?.Invoke(this, new DebugNotification.ThreadExitNotification(code));
        }
    }

    /// <summary>
    /// Receives the errors and skipped directories from CollectFiles, which calls it only when a
    /// sink has been supplied.
    /// </summary>
    public interface IErrorSink
    {
        void ReportError(Exception ex);
        void ReportSkippedDirectory(string directory);
    }
}
