/// <summary>
/// The solution that the IDE has open, as an action runner hands it to the actions (its
/// projects, output panes and status bar). The IDE package provides it; hosts outside the IDE
/// have none.
/// </summary>
public interface SettingsFileFilter
{
	/// <summary>
	/// Runs the work that the IDE has queued for the open solution.
	/// </summary>
	void Run();

	/// <summary>
	/// An output pane of the IDE for the lines of an operation, shown (brought to the front when
	/// activate is set) with its nodes expanded or collapsed as given.
	/// </summary>
	ILineSink CreateOutputSink(NodeExpansionMode expansion, bool activate);

	/// <summary>
	/// Opens the build log of a configure step (a project loading its structure) in the IDE's
	/// build-log window, its lines also going to the output pane; the step counts as failed
	/// unless it is completed before it is disposed.
	/// </summary>
	BuildEnvironment2 OpenBuildLog(BuildLogContext context);

	/// <summary>
	/// The host of the session's tool window that is in front (for example the memory explorer);
	/// null when none is.
	/// </summary>
	ToolWindowHostBase ActiveHost { get; }

	/// <summary>
	/// Whether the IDE is building now: a project's own build commands wait until it is done.
	/// </summary>
	bool IsBusy { get; }

	/// <summary>
	/// Whether a debug session runs now: starting a program (with or without the debugger) waits
	/// until it ends.
	/// </summary>
	bool RuntimeLocked { get; }

	/// <summary>
	/// Called before the program rewrites a file on disk (a settings profile, a makefile, a
	/// generated header), so that the IDE does not take the change for an outside edit.
	/// </summary>
	void OnBeforeSavingProfile(string path);

	/// <summary>
	/// Asks the IDE whether a file of the solution may be changed (a file under source control is
	/// checked out first); Cancel when the user refuses, and the caller gives up the change.
	/// </summary>
	System.Windows.Forms.DialogResult QueryEditFile(string path, System.Windows.Forms.IWin32Window owner);

	/// <summary>
	/// Starts a GDB session from the given settings in the IDE; debugging is false for a launch
	/// without the debugger.
	/// </summary>
	void OpenGDBSession(VisualGDB.GDBSessionLaunchOptions options, bool debugging);

	/// <summary>
	/// The settings of the open solution; null when the IDE has none for it.
	/// </summary>
	ISolutionSettings SolutionSettings { get; }

    /// <summary>
    /// Shows the text in the host's status bar; null clears it.
    /// </summary>
    void SetStatus(string text);

	/// <summary>
	/// Shows the text with a progress bar (current of total) in the host's status bar; a null
	/// text or a total of 0 or less clears it.
	/// </summary>
	void ReportProgress(string text, int current, int total);

	/// <summary>
	/// Shows the results of the search (a CMake target's backtrace) in the IDE's symbol results
	/// window.
	/// </summary>
	void PresentSymbolResults(ISearchProvider result);

	/// <summary>
	/// Shows the console of an XSCT session in the IDE's session window (in front if activate
	/// is set).
	/// </summary>
	void ShowXsctSession(XsctSession session, bool activate);

	/// <summary>
	/// The open project that keeps its settings in the given file (a project file of its own, not
	/// a .vgdbsettings file), to reload them after they were changed there; null when none does.
	/// </summary>
	ISettingsConnection TryGetConnection(string settingsFile);

	/// <summary>
	/// The open project whose settings are kept in the given file (a project that the package
	/// loads itself keeps them in its project file); null when the solution has none.
	/// </summary>
	BuildTarget3 FindProject(string settingsFile);

	/// <summary>
	/// Has the IDE open the project file (a new .vgdbcmake project) in the open solution, so that
	/// it starts loading it; false when the IDE could not open it.
	/// </summary>
	bool TryStartOpening(string projectFile);
	/// <summary>
	/// Tells the IDE's language service that the configuration of the project (by its project
	/// file) changed (for example, a build generated headers that it includes), so that it reads
	/// it again.
	/// </summary>
	void InvalidateProjectConfiguration2(string project);
	/// <summary>
	/// The IDE's C/C++ language service (with its code-sense settings, such as the folder of the
	/// code database); null when none is loaded.
	/// </summary>
	CppProjectEngine.Interfaces.ICppLanguageService GetCppLanguageService();

	/// <summary>
	/// The projects of the open solution.
	/// </summary>
	ISolutionManager ProjectManager { get; }

	/// <summary>
	/// The configurations of the open solution (their configuration and platform names).
	/// </summary>
	DeviceInfo[] SolutionConfigurations { get; }

	/// <summary>
	/// The configuration of the open solution with the name and platform (a null platform: any;
	/// the default identifier: the active one); null when the solution has none.
	/// </summary>
	SolutionConfigItem FindSolutionConfiguration(ConfigurationIdentifier key);

	/// <summary>
	/// Adds platforms and configurations to the open solution and removes others (after a project
	/// changed its own list); null stands for none.
	/// </summary>
	void UpdateSolutionConfigurations(string[] addedPlatforms, string[] addedConfigurations, string[] removedPlatforms, string[] removedConfigurations);

	/// <summary>
	/// Adds the platform to the open solution (after a project added configurations on it), with
	/// the configurations given (null: none beyond those the solution has); false when the
	/// solution already has the platform.
	/// </summary>
	bool AddSolutionPlatform(string platform, System.Collections.Generic.IEnumerable<string> configurations, bool replaceExisting);

	/// <summary>
	/// Removes from the open solution the platforms that shouldRemove picks (after a project
	/// removed its configurations on them).
	/// </summary>
	void PurgeConfigurations(System.Predicate<string> shouldRemove);

	/// <summary>
	/// Starts the build of the open solution; onBuildFinished runs when it ends (a device is
	/// programmed after the build that the user asked for first).
	/// </summary>
	void BuildSolution(System.Action onBuildFinished);

	/// <summary>
	/// Saves every document open in the IDE (edits that a command made through its editors, such
	/// as a partition table's CSV and a CMakeLists.txt); CloseAll also closes them.
	/// </summary>
	void SaveAllDocuments(SaveOptions options = SaveOptions.None);

	/// <summary>
	/// Called before a report file is deleted or rewritten, so that the IDE closes its view of the
	/// report (and reopens it when reopen is set).
	/// </summary>
	void InvalidateProjectReports(string reportFile, bool reopen);

	/// <summary>
	/// Opens a file of the solution in the IDE; line and column are 0-based, -1 keeps the caret
	/// where it is.
	/// </summary>
	void OpenSolutionRelativePath(string path, int line, int column, CsvOpenMode mode);

	/// <summary>
	/// Opens a document: its lines to read or change (Edit, ReadOnly; null when it cannot be read),
	/// or in the IDE's editor (OpenInEditor, at the 0-based line and column; -1 keeps the caret).
	/// </summary>
	CsvTable Open(string path, int line, int column, CsvOpenMode mode);

	/// <summary>
	/// Shows the session's tool window of that kind (opening it if needed) and gives its model.
	/// </summary>
	object OpenToolWindow(ToolWindowKind kind);

	/// <summary>
	/// Shows the smart terminal on the given machine, in the working directory or running the
	/// command that workingDir gives.
	/// </summary>
	void ShowTerminal(ZalmeZa.Commands.RemoteHostSettings settings, RemoteHostSettingsSource workingDir, VisualGDB.VisualGDBProjectSettings2 projSettings = null);

	/// <summary>
	/// Opens the IDE's raw terminal on the device with the terminal settings of the project (its
	/// port and line settings); the name given to the terminal and its profile are optional.
	/// </summary>
	void OpenDeviceTerminal(VisualTTY.DeviceTerminal.DeviceTerminalSettings consoleSettings, VisualGDB.VisualGDBProjectSettings2 ownerProject, string terminalName, TerminalProfile? options);

	/// <summary>
	/// Disconnects the IDE's raw terminal from the connection (a COM port) while another tool uses
	/// it; disposing the result reconnects it. Null when no terminal was connected to it.
	/// </summary>
	System.IDisposable PauseTerminalSession(string connectionString);

	/// <summary>
	/// The user resumed the target from the GDB session window (a "continue", "step" or "signal"
	/// typed there): the IDE resumes its debugger, and the debug engine sends this command to GDB in
	/// place of its own resume command.
	/// </summary>
	void SetLastResumeCommand(string command, bool force);

	/// <summary>
	/// GDB loaded symbols for a module in the session: the driver sessions of the IDE (the load
	/// states of the debugged drivers) are read again from it.
	/// </summary>
	void UpdateDriverSessionsFromGDBSession(GdbCompletionHost session);

	/// <summary>
	/// A breakpoint was set in GDB outside the IDE (a "break" typed in the GDB session window): the
	/// IDE adds it to its own breakpoints, at the source line, so that it shows in the editor.
	/// </summary>
	void AttachBreakpointLinesToProject(GdbSession2.BreakpointManager.BreakpointRequest breakpoint);

	/// <summary>
	/// The GDB session of the IDE's debugger; null when none is running.
	/// </summary>
	GdbCompletionHost FindAnyDebugSessionWrapper();

	/// <summary>
	/// The bars that the IDE shows above its document windows; a provider attached to it gets a
	/// bar on each open document until the attachment is disposed.
	/// </summary>
	DocumentBarSource DocumentBar { get; }
}
