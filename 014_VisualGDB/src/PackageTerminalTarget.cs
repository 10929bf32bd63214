/*
 * Connects a smart terminal to the Visual Studio package for the local Windows machine and for
 * remote hosts. A DocumentPath whose TargetID is null means local; any other TargetID is parsed as
 * a "vgdb" URL into RemoteHostSettings, and each remote operation opens its own connection.
 * Completion lookups list remote directories, and optionally every PATH entry, over that
 * connection. StartCommand either runs a remote PTY process, runs a generated script locally
 * through a GDB backend's launcher, or runs the command locally. The constructor subscribes to
 * package disposal and debug-session configuration changes, so acquired preferences are saved on
 * disposal and listeners learn when projects change.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using VisualGDB.VSPackage;
using GardaTec.Terminal;
using ZalmeZa.Commands;
using GardaTec.Terminal.Tools;
using ZalmeZa.Documents;
using System.IO;
using Dravidor;
using ZalmeZa.Editor.Coordinates;
using Dravidor.GUI.Portable.Services;
using VisualGDBExtensibility;

public class PackageTerminalTarget : ISmartTerminalTarget
{
    public PackageTerminalTarget()
    {
        // The _Package field initializer runs before this body, so the package is already resolved
        // here; _Root must be assigned before its DebugSessionHub can be subscribed to.
        _Package.Disposing += OnDisposing;
        _Root = _Package.EnsureAddInIsInitialized(true);
        _Root.DebugSessionHub.ConfigurationChanged += OnConfigurationChanged;
        _GlobalPreferences = new GlobalPreferencesProvider();
    }

    void OnDisposing(object sender, EventArgs e)
    {
        // Writes the user options only if GlobalPreferences was acquired and not released since
        // the last save.
        _GlobalPreferences.SaveIfAcquired();
    }

    void OnConfigurationChanged(object sender, EventArgs e)
    {
        // Every configuration change is reported as a project-list change; the null check covers
        // the case of no subscribers.
        if (TerminalEvent != null)
            TerminalEvent(this, new SmartTerminalEvent.TerminalProjectsChanged());
    }

    public IEditableSettings<GlobalSmartTerminalPreferences> GlobalPreferences { get { return _GlobalPreferences; } }

    /// <summary>
    /// Exposes the SmartTerminal section of the shared user options. Acquire marks it dirty so the
    /// next SaveIfAcquired persists all user options; Release clears the flag, so changes made
    /// between Acquire and Release are not saved by SaveIfAcquired.
    /// </summary>
    class GlobalPreferencesProvider : IEditableSettings<GlobalSmartTerminalPreferences>, ISettingsSource<GlobalSmartTerminalPreferences>
    {
        bool _Dirty;
        /// <summary>
        /// Not cached: each read fetches the current user options from the service locator.
        /// </summary>
        public GlobalSmartTerminalPreferences SmartTerminalPreferences { get { return ExtensionHost.ServiceLocator.GetUserOptions().SmartTerminal; } }
        public GlobalSmartTerminalPreferences Acquire()
        {
            _Dirty = true;
            return SmartTerminalPreferences;
        }
        public void Release() { _Dirty = false; }
        public void SaveIfAcquired()
        {
            if (_Dirty)
                ExtensionHost.ServiceLocator.GetUserOptions().Save();
            // Cleared in both branches, so one Acquire leads to at most one save.
            _Dirty = false;
        }

        public int Order { get { return 0; } }
        public event ChangeEventHandler<ISettingsSource<GlobalSmartTerminalPreferences>, SettingsChange<GlobalSmartTerminalPreferences>> PreferencesChanged;
    }

    /// <summary>
    /// Local paths get a local lookup; a remote TargetID that does not parse is rejected, and the
    /// parse error text is discarded.
    /// </summary>
    public ISmartTerminalLookup GetLookup(DocumentPath path)
    {
        if (path.TargetID == null)
            return new LocalTerminalLookup();
        string err;
        var settings = RemoteHostSettings.TryParseURL("vgdb", path.TargetID, out err);
        if (settings != null)
            return new RemoteTerminalLookup(settings);
        else
            throw new NotSupportedException("Invalid target ID: " + path.TargetID);
    }

    /// <summary>
    /// Lists candidate names on a remote host for terminal completion, treating names as
    /// case-sensitive.
    /// </summary>
    class RemoteTerminalLookup : ISmartTerminalLookup
    {
        RemoteHostSettings _ServerSettings;
        public RemoteTerminalLookup(RemoteHostSettings hostSettings)
        {
            _ServerSettings = hostSettings;
        }
        public bool IsCaseSensitive { get { return true; } }
        public bool SupportsEscapedSlashes { get { return true; } }
        [Flags]
        public enum SearchFlags
        {
            System = 1,
            Executable = 0x8,
            Hidden = 0x40,
        }
        /// <summary>
        /// FromPath marks directories taken from PATH, whose subdirectories are not offered as
        /// suggestions.
        /// </summary>
        struct LookupEntry
        {
            public readonly DocumentPath Location;
            public readonly bool FromPath;
            public LookupEntry(DocumentPath location, bool fromPath)
            {
                Location = location;
                FromPath = fromPath;
            }
        }
        /// <summary>
        /// Opens one connection for the whole lookup and disposes it on return, including when
        /// cancellation or a reported error escapes.
        /// </summary>
        public SmartTerminalSuggestion[] RunLookup(TerminalLookupRequest request)
        {
            using (var server = ExtensionHost.ServiceLocator.GetRemoteCommandService().Connect(_ServerSettings, RemoteCommandConnectionFlags.None, null))
            {
                var result = new List<SmartTerminalSuggestion>();

                List<LookupEntry> pending = new List<LookupEntry>();
                // The request directory goes first, so its names win over same-named PATH entries
                // when names are deduplicated below.
                pending.Add(new LookupEntry(request.Directory, false));

                if ((request.Flags & TerminalLookupFlags.SearchInPATH) != 0)
                {
                    // ${PATH} is expanded by the remote shell. The output is split on ':' and
                    // empty segments are dropped, so "/usr/bin::/bin" yields /usr/bin and /bin.
                    string val = server.ExecuteCommand("echo", "${PATH}", null, null, -1, CommandFlags.None, null).ReadOutput();
                    if (val != null)
                    {
                        foreach (var p in val.Split(':'))
                            if (p != "")
                                pending.Add(new LookupEntry(new DocumentPath(p), true));
                    }
                }

                bool executablesOnly = (request.Flags & TerminalLookupFlags.ExecutableOnly) != 0;
                bool directoriesOnly = (request.Flags & TerminalLookupFlags.DirectoriesOnly) != 0;
                // Without ReportErrors, a listing failure in one directory is swallowed and the
                // remaining directories are still searched. Cancellation is not swallowed.
                bool ignoreErrors = (request.Flags & TerminalLookupFlags.ReportErrors) == 0;

                // Deduplicates by suggestion text and keeps the first occurrence only.
                var returnedPaths = new HashSet<string>();
                // Distinct uses the struct's field equality, so a directory that appears both as
                // the request directory and in PATH differs in FromPath and is listed twice; the
                // name set absorbs the repeats.
                foreach (var cur in pending.Distinct())
                {
                    try
                    {
                        foreach (var file in server.FileSystem.ListFiles(cur.Location.FullPath, RemoteFileSystem.ListFlags.None))
                        {
                            // Checked once per entry. The thrown exception is excluded from the
                            // error filter below, so it always reaches the caller.
                            if (request.Cancellation?.IsCancellationRequested() == true)
                                throw new OperationCanceledException();

                            // Only "." is skipped; ".." is still offered as a directory.
                            if (file.Name == ".")
                                continue;

                            SmartTerminalSuggestionKind kind;

                            if (file.Kind == RemoteFileSystem.EntryKind.Directory)
                            {
                                if (cur.FromPath)
                                    continue;
                                kind = SmartTerminalSuggestionKind.Directory;
                            }
                            else
                            {
                                if (directoriesOnly)
                                    continue;

                                // When permissions are unknown, GetValueOrDefault(-1) sets every
                                // bit, so the file passes the execute-bit test and is kept as a
                                // command.
                                if (executablesOnly)
                                {
                                    // Owner, group or others execute bit (octal 111)
                                    if ((file.Permissions.GetValueOrDefault(-1) & 0x49) == 0)
                                        continue;
                                    kind = SmartTerminalSuggestionKind.Command;
                                }
                                else
                                    kind = SmartTerminalSuggestionKind.File;
                            }
                            string name = PathUtils.MakeSuggestionText(file.Name);

                            if (returnedPaths.Contains(name))
                                continue;

                            returnedPaths.Add(name);
                            // The suggestion text is used for matching, and the raw file name is
                            // kept alongside it.
                            result.Add(new SmartTerminalSuggestion(name, kind, file.Name));
                        }
                    }
                    catch (Exception ex) when (ignoreErrors && !(ex is OperationCanceledException))
                    {
                    }
                }
                var comparer = new StringSortComparer(StringComparer.Ordinal);
                // Sorted once all directories are read, so the result order does not depend on the
                // server's listing order.
                result.Sort((a, b) => comparer.Compare(a.Text, b.Text));

                return result.ToArray();
            }
        }
    }

    public DocumentPath ActiveDocumentPath
    {
        get { return DirectoryPaths.ToDocumentPath(((_DTE)_Package.DTE).ActiveDocument?.FullName); }
    }

    public ISmartTerminalProject[] Projects { get { return _Root.DebugSessionHub.GetProjects(); } }

    VisualGDBPackageCommon _Package = VisualGDBPackageCommon.ProvideActiveInstance(false);
    GlobalPreferencesProvider _GlobalPreferences;

    readonly IdeCommandSet _Root;

    public event ChangeEventHandler<ISmartTerminalTarget, SmartTerminalEvent> TerminalEvent;

    public IBuildLogParser CreateBuildLogParser(StartCommandRequest command, ProjectBuildTaskConfiguration config)
    {
        return null;
    }

    public void InsertCommandExportingCommands(ITerminalCommandRunSummary summary, List<CommandExportedCommand> commands)
    {
    }

    /// <summary>
    /// Only local paths are treated as Windows; every remote target counts as non-Windows.
    /// </summary>
    public bool IsWindows(DocumentPath path)
    {
        return path.TargetID == null;
    }

    /// <summary>
    /// A local directory must exist and is made absolute with Path.GetFullPath, resolved against
    /// the process's current directory. A remote path is not checked and only has its delimiters
    /// normalized.
    /// </summary>
    public DocumentPath ValidateDirectory(DocumentPath path)
    {
        if (path.TargetID == null)
        {
            if (!Directory.Exists(path.FullPath))
                throw new Exception(path.FullPath + " is not a valid directory path");
            return new DocumentPath(Path.GetFullPath(path.FullPath), path.TargetID);
        }
        else
            return new DocumentPath(PathUtils.NormalizePathDelimeters(path.FullPath), path.TargetID);
    }

    public void OpenFileInEditor(DocumentPath path, SourceCoordinates? coordinates = null)
    {
        // A missing line or character offset is passed on as -1.
        ExtensionHost.ServiceLocator.GetWindowManager().TryOpenFile(DirectoryPaths.ToFilePath(path), coordinates?.Line ?? -1, coordinates?.CharOffset ?? -1, OpenDocumentFlags.None);
    }

    public void PublishBuildErrors(BuildSummary summary, Action<BuildLogSnippet> showSnippet)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Commands whose working directory has a null TargetID run locally; otherwise the connection's
    /// backend type picks how the command runs.
    /// </summary>
    public IPresentableTerminalSession StartCommand(TerminalCommandRequest request)
    {
        string targetPath = request.ProcessRequest.WorkingDirectoryTargetID;
        if (targetPath == null)
            return RegularTerminalCommandFactory.RunLocalCommand(request, null, null);
        else
        {
            string err;
            var settings = RemoteHostSettings.TryParseURL("vgdb", targetPath, out err) ?? throw new Exception("Unknown target: " + targetPath);

            // NoAuthenticationPrompt keeps this connection from prompting for credentials.
            var proc = ExtensionHost.ServiceLocator.GetRemoteCommandService().Connect(settings, RemoteCommandConnectionFlags.NoAuthenticationPrompt, null);
            // On the PTY path the returned session takes ownership of the connection and disposes
            // it.
            if (proc.Backend is PtyCommandRunner p)
            {
                var environment = new ExpandedEnvironment();
                environment.Records = request.ProcessRequest.Environment?.Records;
                // The request's environment records are passed on and may be null when the request
                // has no environment.
                var tr = p.StartProcess(null, request.ProcessRequest.CommandLine, request.ProcessRequest.WorkingDirectory, environment, CommandFlags.RunPty);

                return new TerminalSession(this, proc, p.GetChannelInfo(), request, tr);
            }

            if (proc.Backend is GdbCommandRunner gdbRunner)
            {
                var launcher = gdbRunner.Launcher;
                if (launcher != null)
                {
                    string tempFile = ExtensionHost.GetTempFileName();
                    // Writes the command, working directory and environment into a script in the
                    // temp file; the launch command built from it is then run locally from the
                    // process's current directory.
                    GdbCommandRunner.PrepareCommandScript(request.ProcessRequest.CommandLine, request.ProcessRequest.WorkingDirectory, request.ProcessRequest.Environment, CommandFlags.None, tempFile, ref err);
                    var localRequest = new TerminalCommandRequest(new StartCommandRequest(launcher.BuildLaunchCommand(tempFile), new DocumentPath(Environment.CurrentDirectory, null), null), request.TerminalSize);
                    return RegularTerminalCommandFactory.RunLocalCommand(localRequest, () => { TemporaryFiles.Release(tempFile); proc.Dispose(); }, request.ProcessRequest);
                }
            }

            // The connection is only closed here when no backend handled the request. On the two
            // success paths above it is closed by the session or by the completion callback.
            proc.Dispose();
            throw new Exception("This target type does not support terminal commands");
        }
    }

    /// <summary>
    /// Presents a remote PTY process as a terminal session. It owns the connection, and Dispose
    /// cancels and disposes the process before it closes the connection.
    /// </summary>
    class TerminalSession : IPresentableTerminalSession, IDisposable
    {
        readonly PackageTerminalTarget _owner;
        readonly RemoteHostConnection _Connection;
        PtyChannelInfo _ChannelInfo;
        TerminalCommandRequest _Request;
        readonly PtyProcess _Process;

        public TerminalSession(PackageTerminalTarget owner, RemoteHostConnection connection, PtyChannelInfo channelInfo, TerminalCommandRequest request, PtyProcess process)
        {
            _owner = owner;
            _Connection = connection;
            _ChannelInfo = channelInfo;
            _Request = request;
            _Process = process;
            // The initial size is sent at construction, so the remote PTY starts with the
            // terminal's dimensions; both pixel sizes are passed as zero.
            _Process.SignalTerminalSizeChange(request.TerminalSize.Width, request.TerminalSize.Height, 0, 0);
        }

        public TerminalSessionSetup Setup
        {
            get
            {
                // The title is built as working directory, then the owner's directory suffix for
                // the remote target, then the command line.
                return new TerminalSessionSetup(_Request.ProcessRequest, $"{_Request.ProcessRequest.WorkingDirectory}{_owner.GetDirectorySuffix(new DocumentPath(null, _Request.ProcessRequest.WorkingDirectoryTargetID))}{_Request.ProcessRequest.CommandLine}");
            }
        }

        public Stream OutputStream => _Process.OutputStream;
        public Stream InputStream => _Process.InputStream;

        public void Dispose()
        {
            _Process.Cancel();
            _Process.Dispose();
            _Connection.Dispose();
        }

        public void SendTerminalSize(TerminalSize a)
        {
            _Process.SignalTerminalSizeChange(a.Width, a.Height, 0, 0);
        }

        /// <summary>
        /// Returns null while the process is still running or when waiting fails; otherwise the
        /// exit code is read after Complete.
        /// </summary>
        public int? TryWait(int msecs)
        {
            try
            {
                if (!_Process.WaitForExit(msecs))
                    return null;
                _Process.Complete();
            }
            catch { return null; }
            return _Process.GetExitCode();
        }
    }

    public void ViewTextAsDocument(string text, string language)
    {
        // The text goes to a temporary file, which is then opened in the editor.
        string file = ExtensionHost.GetTempFileName();
        File.WriteAllText(file, text);

        var fileName = file;
        ExtensionHost.ServiceLocator.GetWindowManager().TryOpenFile(fileName, -1, -1, OpenDocumentFlags.None);
    }

    /// <summary>
    /// Local paths use the common open-file dialog. Remote paths are browsed over a connection that
    /// is disposed once the selection returns, and the result keeps the initial TargetID.
    /// </summary>
    public DocumentPath ShowFileDialog(DocumentPath initialPath, string title, PortableGUIService owner)
    {
        if (IsWindows(initialPath))
        {
            var path = owner.CommonDialogs.ShowFileDialog(new FileBrowseRequest()
            {
                Type = FileDialogType.Open,
                Title = title,
                InitialDir = initialPath.FullPath,
            });
            return new DocumentPath(path, initialPath.TargetID);
        }
        else
        {
            string err;
            var settings = RemoteHostSettings.TryParseURL("vgdb", initialPath.TargetID, out err);
            if (settings != null)
            {
                using (var server = ExtensionHost.ServiceLocator.GetRemoteCommandService().Connect(settings, RemoteCommandConnectionFlags.None, null))
                {
                    // The host name is passed to the remote browser alongside the starting path.
                    return new DocumentPath(ExtensionHost.SelectRemotePath(new RemoteFileBrowser(server.FileService), null, initialPath.FullPath, settings.HostName, FileDialogType.Open, false), initialPath.TargetID);
                }
            }
            else
                throw new Exception("Invalid remote host: " + initialPath.TargetID);
        }
    }
}
