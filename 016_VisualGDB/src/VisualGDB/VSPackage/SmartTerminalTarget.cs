/*
 * Connects the terminal component to the Visual Studio package by routing each request on the
 * TargetID of a DocumentPath. A null TargetID means the local Windows machine, and any other value
 * must parse as a "vgdb" remote host URL. Remote completions come from an SFTP directory listing.
 * Remote commands run either in a pseudo-terminal on a file-system host or as a generated
 * environment script started locally through the host's distro command line. The nested
 * AdvancedProjectFactory picks a project model from a project file's stored settings and hands
 * Visual Studio a COM pointer to a ProjectNode that wraps it.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor.GUI.Portable.Services;
using GardaTec.Terminal;
using GardaTec.Terminal.Tools;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;
using VisualGDBExtensibility;

public class PackageTerminalTarget : ISmartTerminalTarget
{
	private VisualGDBPackageCommon _Package;
	private GlobalPreferencesProvider _Preferences;
	private readonly AddIn _AddIn;

	/// <summary>
	/// The order matters: the package instance must exist before its add-in is initialized, and the
	/// add-in must be initialized before its solutionEventSink is subscribed to. From then on,
	/// project changes raise terminal events and package disposal saves preferences.
	/// </summary>
	public PackageTerminalTarget()
	{
		_Package = VisualGDBPackageCommon.ProvideActiveInstance(false, null);
		_Package.Disposing += OnPackageDisposing;
		_AddIn = _Package.EnsureAddInIsInitialized(true);
		_AddIn.solutionEventSink.ProjectsChanged += OnProjectsChanged;
		_Preferences = new GlobalPreferencesProvider();
	}

	/// <summary>
	/// Settings are written only if BeginEditing was called and no CancelEditing or earlier save
	/// has cleared the flag since.
	/// </summary>
	private void OnPackageDisposing(object sender, EventArgs e)
	{
		_Preferences.SaveIfModified();
	}

	/// <summary>
	/// Re-raises the solution's project-change notification as a terminal event; if nothing is
	/// subscribed, the null-conditional makes this a no-op.
	/// </summary>
	private void OnProjectsChanged(object sender, EventArgs e)
	{
		TerminalEvent?.Invoke(this, new SmartTerminalEvent.TerminalProjectsChanged());
	}

	public PreferencesBase<GlobalSmartTerminalPreferences> GlobalPreferences
	{
		get { return _Preferences; }
	}

	/// <summary>
	/// A null TargetID selects the local lookup. Any other ID must parse as a vgdb URL, and one
	/// that does not throws NotSupportedException instead of falling back to the local lookup.
	/// </summary>
	public ISmartTerminalLookup GetLookup(DocumentPath path)
	{
		if (path.TargetID == null)
			return new LocalTerminalLookup();

		string unused;
		RemoteHostSettings host = RemoteHostSettings.TryParseURL("vgdb", path.TargetID, out unused);
		if (host != null)
			return new RemoteTerminalLookup(host);

		throw new NotSupportedException("Invalid target ID: " + path.TargetID);
	}

	public DocumentPath ActiveDocumentPath
	{
		get { return DocumentPathHelper.ToDocumentPath(_Package.DTE.ActiveDocument?.FullName); }
	}

	public ISmartTerminalProject[] Projects
	{
		get { return _AddIn.solutionEventSink.GetTerminalProjects(); }
	}

	public event SenderEventHandler<ISmartTerminalTarget, SmartTerminalEvent> TerminalEvent;

	public BuildLogParser CreateBuildLogParser(TerminalProcessRequest request, BuildLogContext options)
	{
		return null;
	}

	public void InsertCommandExportingCommands(TerminalSessionSetup summary, List<ZalmeZa.Commands.CommandLineAction> commands)
	{
	}

	/// <summary>
	/// Any path carrying a TargetID counts as non-Windows, so every remote host is handled with
	/// Unix-style paths.
	/// </summary>
	public bool IsWindows(DocumentPath path)
	{
		return path.TargetID == null;
	}

	/// <summary>
	/// A local directory must exist and is made absolute through Path.GetFullPath. A remote path is
	/// only normalized with Unix rules and is not checked on the host.
	/// </summary>
	public DocumentPath ValidateDirectory(DocumentPath path)
	{
		if (path.TargetID == null)
		{
			if (!Directory.Exists(path.FullPath))
				throw new Exception(path.FullPath + " is not a valid directory path");
			return new DocumentPath(Path.GetFullPath(path.FullPath), path.TargetID, null);
		}

		return new DocumentPath(UnixPath.NormalizePath(path.FullPath), path.TargetID, null);
	}

	public void OpenFileInEditor(DocumentPath path, SourceCoordinates? coordinates = null)
	{
		// When no coordinates are given, -1 is passed for both the line and the character offset.
		AppHost.Instance.OpenDocument(DocumentPathHelper.GetFullPath(path),
			coordinates.HasValue ? coordinates.Value.Line : -1,
			coordinates.HasValue ? coordinates.Value.CharOffset : -1,
			OpenDocumentFlags.None);
	}

	public void PublishBuildErrors(BuildCommandException report, Action<BuildErrorEntry> callback)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// A null TargetID runs the command locally. Otherwise the method opens a Terminal-mode
	/// connection and branches on the type of connection.target. Each path either hands the
	/// connection to the session it returns or disposes it before returning or throwing.
	/// </summary>
	public IPresentableTerminalSession StartCommand(TerminalCommandRequest request)
	{
		string targetID = request.ProcessRequest.TargetID;
		if (targetID != null)
		{
			string unused;
			RemoteHostSettings host = RemoteHostSettings.TryParseURL("vgdb", targetID, out unused) ?? throw new Exception("Unknown target: " + targetID);
			CommandRunner2 connection = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Terminal, null);

			// The pseudo-terminal branch passes the connection to TerminalSession, whose Dispose
			// closes it, so the connection is not disposed here.
			if (connection.target is FileSystemHost shellTarget)
			{
				ExpandedEnvironment environment = new ExpandedEnvironment();
				// Records stays null when the request carries no environment.
				environment.Records = request.ProcessRequest.Environment?.Records;
				PseudoTerminal terminal = shellTarget.StartPseudoTerminal(null, request.ProcessRequest.CommandLine, request.ProcessRequest.WorkingDirectory, environment, CommandFlags.RunInTerminal);
				return new TerminalSession(this, connection, shellTarget.GetTerminalSettings(), request, terminal);
			}

			// A provider whose Distro is null falls through to the dispose-and-throw path below.
			if (connection.target is ShellCommandProvider commandTarget)
			{
				var commandEnvironment = commandTarget.Distro;
				if (commandEnvironment != null)
				{
					// The script receives the command line, the working directory and the
					// environment. The command line produced from the distro and that script's
					// path then runs locally from the current process directory, with the
					// request's environment not passed again.
					PathHolder holder = new PathHolder();
					holder.path = AppHost.GetTempFileName();
					ShellCommandProvider.WriteEnvironmentScript(request.ProcessRequest.CommandLine, request.ProcessRequest.WorkingDirectory.FullPath, request.ProcessRequest.Environment, CommandFlags.None, holder.path, out unused);
					IPresentableTerminalSession localSession = LocalTerminalSession.Start(
						new TerminalCommandRequest(new TerminalProcessRequest(commandEnvironment.BuildCommandLine(holder.path), new DocumentPath(Environment.CurrentDirectory, null, null), null), request.TerminalSize),
						holder.OpenPath,
						request.ProcessRequest);
					// The local session is never given this connection, so it is closed at once.
					connection.Dispose();
					return localSession;
				}
			}

			connection.Dispose();
			throw new Exception("This target type does not support terminal commands");
		}

		return LocalTerminalSession.Start(request, null, null);
	}

	/// <summary>
	/// The text is written to a fresh temporary file so the editor can open it as an ordinary
	/// document.
	/// </summary>
	public void ViewTextAsDocument(string text, string title)
	{
		string tempFile = AppHost.GetTempFileName();
		File.WriteAllText(tempFile, text);
		AppHost.Instance.OpenDocument(tempFile, -1, -1, OpenDocumentFlags.None);
	}

	/// <summary>
	/// A local path opens the common open-file dialog in path.FullPath. A remote path holds a
	/// Default-mode connection only while the remote dialog is shown, and the using block closes it
	/// after the result is built.
	/// </summary>
	public DocumentPath ShowFileDialog(DocumentPath path, string title, PortableGUIService guiService)
	{
		if (IsWindows(path))
		{
			string result = guiService.CommonDialogs.ShowFileDialog(new FileBrowseRequest { Type = FileDialogType.Open, Title = title, InitialDir = path.FullPath });
			return new DocumentPath(result, path.TargetID, null);
		}

		string unused;
		RemoteHostSettings host = RemoteHostSettings.TryParseURL("vgdb", path.TargetID, out unused);
		if (host == null)
			throw new Exception("Invalid remote host: " + path.TargetID);

		using (CommandRunner2 connection = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Default, null))
		{
			return new DocumentPath(AppHost.ShowRemoteFileDialog(connection, null, path.FullPath, host.HostName, FileDialogType.Open), path.TargetID, null);
		}
	}

	/// <summary>
	/// Exposes the shared SmartTerminal settings as a preference source. BeginEditing returns
	/// whatever CurrentPreferences yields, and the _IsEditing flag only decides whether
	/// SaveIfModified writes the settings.
	/// </summary>
	private class GlobalPreferencesProvider : PreferencesBase<GlobalSmartTerminalPreferences>, IPreferencesSource<GlobalSmartTerminalPreferences>
	{
		private bool _IsEditing;

		public GlobalSmartTerminalPreferences CurrentPreferences
		{
			get { return AppHost.ActionRunner.Settings.SmartTerminal; }
		}

		public int Priority
		{
			get { return 0; }
		}

		public event SenderEventHandler<IPreferencesSource<GlobalSmartTerminalPreferences>, PreferencesChangedArgs<GlobalSmartTerminalPreferences>> PreferencesChanged;

		public GlobalSmartTerminalPreferences BeginEditing()
		{
			_IsEditing = true;
			return CurrentPreferences;
		}

		public void CancelEditing()
		{
			_IsEditing = false;
		}

		/// <summary>
		/// The flag is cleared whether or not a save happened, so a second call without a new
		/// BeginEditing writes nothing.
		/// </summary>
		public void SaveIfModified()
		{
			if (_IsEditing)
				AppHost.ActionRunner.Settings.Save();
			_IsEditing = false;
		}
	}

	/// <summary>
	/// Each RunLookup call opens its own connection to the stored host and closes it before
	/// returning.
	/// </summary>
	private class RemoteTerminalLookup : ISmartTerminalLookup
	{
		private RemoteHostSettings _Host;

		public RemoteTerminalLookup(RemoteHostSettings host)
		{
			_Host = host;
		}

		public bool IsCaseSensitive
		{
			get { return true; }
		}

		public bool SupportsEscapedSlashes
		{
			get { return true; }
		}

		/// <summary>
		/// The method gathers the request directory first, followed by the PATH entries when asked
		/// for them. It then lists each directory over SFTP, filters entries by the request flags,
		/// drops duplicate names and returns the result sorted.
		/// </summary>
		public SmartTerminalSuggestion[] RunLookup(TerminalLookupRequest request)
		{
			using (CommandRunner2 connection = AppHost.ActionRunner.Connections.Connect(_Host, ConnectionMode.Default, null))
			{
				SuggestionComparer sorter = new SuggestionComparer();
				List<SmartTerminalSuggestion> suggestions = new List<SmartTerminalSuggestion>();
				List<LookupDirectory> directories = new List<LookupDirectory>();
				directories.Add(new LookupDirectory(request.Directory, false));

				if ((request.Flags & TerminalLookupFlags.SearchInPATH) != 0)
				{
					// The expansion happens in the remote shell. If no single meaningful stdout
					// line comes back, pathVariable is null and no PATH directories are added.
					CommandResult2 result = connection.RunCommand("echo", "${PATH}", null, null, -1, CommandFlags.None, null);
					string pathVariable = result.OnlyMeaningfullStdOutLine;
					if (pathVariable != null)
					{
						// For example, "/usr/bin::/bin" splits into "/usr/bin", "" and "/bin"; the
						// empty part is skipped, leaving two PATH entries.
						foreach (string entry in pathVariable.Split(':'))
						{
							if (entry != "")
								directories.Add(new LookupDirectory(new DocumentPath(entry, null, null), true));
						}
					}
				}

				bool executablesOnly = (request.Flags & TerminalLookupFlags.ExecutableOnly) != 0;
				bool filesExcluded = (request.Flags & TerminalLookupFlags.DirectoriesOnly) != 0;
				// Listing errors are swallowed unless the request sets ReportErrors.
				bool ignoreErrors = (request.Flags & TerminalLookupFlags.ReportErrors) == 0;
				HashSet<string> seenNames = new HashSet<string>();

				// Distinct applies the struct's default value equality to both fields. A directory
				// that is both the request directory and a PATH entry therefore stays as two
				// items, and seenNames later drops the repeated names.
				foreach (LookupDirectory directory in directories.Distinct())
				{
					try
					{
						foreach (Renci.SshNet.Sftp.ISftpFile entry in ((FileSystemHost)connection.target).Connection.ListDirectory(directory.Location.FullPath))
						{
							// Cancellation is checked once per entry. The catch filter below
							// excludes OperationCanceledException, so a cancellation escapes even
							// when errors are ignored.
							if (((ErrorReportingContext)request.Cancellation)?.IsCancellationRequested() ?? false)
								throw new OperationCanceledException();

							// Only "." is skipped; ".." is still offered as a directory
							// suggestion.
							if (entry.Name == ".")
								continue;

							SmartTerminalSuggestionKind kind;
							if (entry.IsDirectory)
							{
								// Subdirectories of PATH entries are not suggested, so only the
								// request directory contributes directory suggestions.
								if (directory.IsPathEntry)
									continue;
								kind = SmartTerminalSuggestionKind.Directory;
							}
							else
							{
								if (filesExcluded)
									continue;
								if (executablesOnly)
								{
									// Any of the three execute bits (mask 73, octal 111) makes
									// the entry a command.
									if (!entry.OwnerCanExecute && !entry.GroupCanExecute && !entry.OthersCanExecute)
										continue;
									kind = SmartTerminalSuggestionKind.Command;
								}
								else
									kind = SmartTerminalSuggestionKind.File;
							}

							// Duplicates are found by the escaped name and the first occurrence
							// wins. Entries from the request directory therefore beat PATH
							// entries, and earlier PATH entries beat later ones.
							string text = FileExtensionHelper.EscapeFileName(entry.Name);
							if (!seenNames.Contains(text))
							{
								seenNames.Add(text);
								suggestions.Add(new SmartTerminalSuggestion(text, kind, entry.Name));
							}
						}
					}
					catch (Exception ex) when (ignoreErrors && !(ex is OperationCanceledException))
					{
					}
				}

				// Sorting happens once, after all directories are merged, using ordinal comparison
				// consistent with IsCaseSensitive returning true.
				sorter.comparer = new NaturalStringComparer(StringComparer.Ordinal);
				suggestions.Sort(sorter.CompareSuggestions);
				return suggestions.ToArray();
			}
		}

		/// <summary>
		/// IsPathEntry marks directories that came from the remote PATH rather than from the
		/// request.
		/// </summary>
		private struct LookupDirectory
		{
			public readonly DocumentPath Location;
			public readonly bool IsPathEntry;

			public LookupDirectory(DocumentPath location, bool isPathEntry)
			{
				Location = location;
				IsPathEntry = isPathEntry;
			}
		}

		/// <summary>
		/// Orders suggestions by their escaped Text, not by the raw entry name.
		/// </summary>
		private sealed class SuggestionComparer
		{
			public NaturalStringComparer comparer;

			internal int CompareSuggestions(SmartTerminalSuggestion left, SmartTerminalSuggestion right)
			{
				return comparer.Compare(left.Text, right.Text);
			}
		}

		[Flags]
		public enum LookupFlags
		{
			SearchPathEntries = 1,
			Extended = 8,
			Special = 64,
		}
	}

	/// <summary>
	/// Owns both the remote connection and the pseudo-terminal for a command started on a
	/// file-system host. Dispose terminates the process, then releases the handle, then closes the
	/// connection.
	/// </summary>
	private class TerminalSession : IPresentableTerminalSession, IDisposable
	{
		private readonly PackageTerminalTarget _Target;
		private readonly CommandRunner2 _Connection;
		private ProcessTerminalSettings _Settings;
		private TerminalCommandRequest _Request;
		private readonly PseudoTerminal _Terminal;

		public TerminalSession(PackageTerminalTarget target, CommandRunner2 connection, ProcessTerminalSettings settings, TerminalCommandRequest request, PseudoTerminal terminal)
		{
			_Target = target;
			_Connection = connection;
			_Settings = settings;
			_Request = request;
			_Terminal = terminal;
			// The initial size is applied at once, so the remote side starts at the dimensions in
			// the request.
			_Terminal.Resize(request.TerminalSize.Columns, request.TerminalSize.Rows, 0, 0);
		}

		public TerminalSessionSetup Setup
		{
			get
			{
				// The summary text joins the working directory, the target's directory suffix from
				// GetDirectorySuffix and the command line.
				return new TerminalSessionSetup(_Request.ProcessRequest,
					_Request.ProcessRequest.WorkingDirectory
					+ TerminalTargetExtensions.GetDirectorySuffix(_Target, new DocumentPath(null, _Request.ProcessRequest.TargetID, null))
					+ _Request.ProcessRequest.CommandLine);
			}
		}

		public Stream OutputStream
		{
			get { return _Terminal.OutputStream; }
		}

		public Stream InputStream
		{
			get { return _Terminal.InputStream; }
		}

		public void Dispose()
		{
			((IProcessHandle)_Terminal).Terminate();
			((IProcessHandle)_Terminal).Dispose();
			_Connection.Dispose();
		}

		public void SendTerminalSize(TerminalDimensions size)
		{
			_Terminal.Resize(size.Columns, size.Rows, 0, 0);
		}

		/// <summary>
		/// Returns null when the process has not exited within the timeout or when waiting or
		/// flushing throws. Output is flushed before the exit code is read.
		/// </summary>
		public int? TryWait(int timeout)
		{
			try
			{
				if (!((IProcessHandle)_Terminal).WaitForExit(timeout))
					return null;
			}
			catch
			{
				return null;
			}

			try
			{
				((IProcessHandle)_Terminal).FlushOutput();
			}
			catch
			{
				return null;
			}

			return _Terminal.GetExitCode();
		}
	}

	/// <summary>
	/// Carries the temporary script path so that OpenPath can be passed as a callback that deletes
	/// that file if it exists.
	/// </summary>
	private sealed class PathHolder
	{
		public string path;

		internal void OpenPath()
		{
			Cleaner.DeleteFileIfExists(path);
		}
	}
}

namespace VisualGDB.VSPackage
{
    /// <summary>
    /// The class GUID doubles as the project type GUID passed to every ProjectNode it creates.
    /// </summary>
    [Guid("803FD0C6-D64E-4E16-9DC3-1DAEC859A3D2")]
    internal class AdvancedProjectFactory : IVsProjectFactory
    {
        private readonly VisualGDBPackageCommon _Package;
        private CMakeProjectService _CmakeService;
        private ExternalProjectImages _CodeModelProjectService;

        public AdvancedProjectFactory(VisualGDBPackageCommon package)
        {
            _Package = package;
        }

        public int CanCreateProject(string pszFilename, uint grfCreateFlags, out int pfCanCreate)
        {
            // Every file is accepted: pfCanCreate is set to 1 and S_OK (0) is returned.
            pfCanCreate = 1;
            return 0;
        }

        /// <summary>
        /// The add-in is initialized before the settings are loaded. An external embedded subsystem
        /// without a CMake build maps to one model per settings type, and everything else goes
        /// through the CMake loaders. Each service is created lazily once and reused by later
        /// projects from this factory.
        /// </summary>
        public int CreateProject(string pszFilename, string pszLocation, string pszName, uint grfCreateFlags,
                                 ref Guid iidProject, out IntPtr ppvProject, out int pfCanceled)
        {
            pfCanceled = 0;
            _Package.EnsureAddInIsInitialized(false);

            var settings = ProjectFileHelper.LoadSettings(new ProjectSettingsFileInfo(pszFilename));
            CMakeProjectModel factory;
            // An embedded project that uses the CMake build subsystem skips this branch and is
            // loaded as a CMake project.
            if ((settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ExternalEmbeddedProjectSubsystemSettings) &&
                !(settings.Build is VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings))
            {
                if (_CodeModelProjectService == null)
                    _CodeModelProjectService = new ExternalProjectImages(new ExternalProjectImages.Settings
                    {
                        DesignerFactoryType = typeof (LinuxKernelProjectDesignerFactory),
                        SettingsPageType = typeof (ExportedSettingsPage),
                        DebugPageType = typeof (DebugPage),
                        PageRegistry = global::PageRegistry.PageTypesByName,
                    });

                if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.ESPIDFProjectSubsystemSettings)
                    factory = new EspIdfProject(_CodeModelProjectService, settings);
                else if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings)
                    factory = new ArduinoProject(_CodeModelProjectService, settings);
                else if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.mbed.MbedProjectSubsystemSettings)
                    factory = new MbedProjectSubsystem(_CodeModelProjectService, settings);
                else if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.WICED.WICEDProjectSubsystemSettings)
                    factory = new WicedProject(_CodeModelProjectService, settings);
                else if (settings.Project is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectSubsystemSettings)
                    factory = new XilinxVitisProject(_CodeModelProjectService, settings);
                else
                    throw new Exception("Unknown project settings type: " + settings.Project?.GetType());
            }
            else
            {
                if (_CmakeService == null)
                    _CmakeService = new CMakeProjectService(new CMakeProjectService.Settings
                    {
                        ItemsPageType = typeof (ProjectItemsPage),
                        DebugPageType = typeof (DebugPage),
                        HeadersPageType = typeof (HeadersExplorerPage),
                        AdvancedPageType = typeof (AdvancedPage),
                        DeploymentPageType = typeof (DeploymentPage),
                        PageRegistry = global::PageRegistry.PageTypesByName,
                    });
                // When TryLoad returns null, the MSBuild-based CMake loader is used as the
                // fallback.
                factory = CMakeProjectLoader.TryLoad(_CmakeService, settings, null) ?? CMakeMSBuildProjectLoader.Load(_CmakeService, settings, null);
            }

            var project = new ProjectNode(
                factory, typeof (AdvancedProjectFactory).GUID, _Package);
            // Marshal.GetIUnknownForObject adds a COM reference, and the caller owns that
            // reference through ppvProject.
            ppvProject = Marshal.GetIUnknownForObject(project);
            return 0;
        }

        /// <summary>
        /// Site and close requests need no work here and simply return S_OK.
        /// </summary>
        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }
    }
}
