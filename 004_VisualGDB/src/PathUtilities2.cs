using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CppProjectEngine.Interfaces;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Documents;

/// <summary>
/// The C/C++ code-sense host: the path rules its projects and editors share.
/// </summary>
public partial class PathUtilities2 : ITokenizationService
{
	/// <summary>
	/// The code-sense settings the host was made with (formatting, naming).
	/// </summary>
	public readonly CppProjectEngine.Settings.CppLanguageServiceSettings Settings;

	/// <summary>
	/// The program that hosts the code sense (the IDE's language service, or null for a
	/// command-line run): its editors, status bar, dispatcher and project lookups.
	/// </summary>
	public readonly ICppProjectServiceHost Services;

	public readonly PortableGUIService GUIService;

	/// <summary>
	/// The code-sense log; each part of the engine writes through its own scope (CreateScope).
	/// </summary>
	public readonly EntryLogger Log;

	/// <summary>
	/// Told whenever a project gains or loses a file, so that the views over the projects' file
	/// lists read them again.
	/// </summary>
	public readonly ChangeNotifier ProjectChangeNotifier = new ChangeNotifier();

	public readonly ActivityMonitor ActivityTracker = new ActivityMonitor();

	/// <summary>
	/// The revision of the open projects' code; CodeJumps labels found at an older one are outdated.
	/// </summary>
	public readonly CodeSenseSolutionModel SolutionModel = new CodeSenseSolutionModel();

	/// <summary>
	/// The CodeJumps labels and popups of the open editors.
	/// </summary>
	public readonly CodeJumpsService CodeJumps;

	/// <summary>
	/// Shows the results of reference searches and goes to the definitions they find.
	/// </summary>
	internal readonly NavigationManager Navigator;

	/// <summary>
	/// Where the online documentation of a symbol is looked up (AddDocumentationLocator).
	/// </summary>
	public readonly DocumentationLocatorList Documentation = new DocumentationLocatorList();

	/// <summary>
	/// Told when the Code Explorer becomes available (a project with code was loaded) or goes away
	/// (CodeExplorerStateEventArgs.Controller null): the package shows its window then (016 AddIn).
	/// </summary>
	public event EventHandler<CppProjectEngine.CodeExplorer.CodeExplorerStateEventArgs> CodeExplorerStateChanged;

	public void SubscribeCodeExplorerRequests(EventHandler<CppProjectEngine.CodeExplorer.CodeExplorerStateEventArgs> handler) => CodeExplorerStateChanged += handler;

	/// <summary>
	/// The state of the language server, handed on to the status views (016 ObservableEngineStatus).
	/// </summary>
	public readonly CppProjectEngine.LanguageServerMonitor LanguageServerMonitor = new CppProjectEngine.LanguageServerMonitor();

	readonly List<EditorContext> _OpenFiles = new List<EditorContext>();
	readonly List<ProjectCodeSense> _Projects = new List<ProjectCodeSense>();
	EngineFactory _Context;
	long _ChangeCounter;

	public PathUtilities2() : this(null, null, null, null)
	{
	}

	/// <summary>
	/// The C/C++ engine that the host's calls go to. Out of process (the package's default mode),
	/// it is the one that the engine host (part 003) publishes, started on first use and again
	/// after a lost connection (as 005 ClangIntelliSenseService.CreateEngineHost does); in process,
	/// one made here.
	/// </summary>
	public readonly EngineConnection<CppEngineProxy> Engine;

	public PathUtilities2(ICppProjectServiceHost host, StreamWriter globalLog, PortableGUIService guiService, CppProjectEngine.Settings.CppLanguageServiceSettings settings, bool outOfProcMode = false)
	{
		Services = host;
		GUIService = guiService;
		Log = new EntryLogger(globalLog);
		Settings = settings ?? new CppProjectEngine.Settings.CppLanguageServiceSettings();
		Navigator = new NavigationManager(this);
		CodeJumps = new CodeJumpsService(this);
		if (outOfProcMode)
		{
			var transport = new EngineTransport.RemotingTransport();
			transport.ConnectionLost += (ex, reconnecting) =>
			{
				if (reconnecting && ex != null)
					Log.WriteEntry(EntryLogger.EntryType.Exception, EntryLogger.Component.RemotingEngine, "Connection to C++ engine host lost: " + ex.Message + ". Attempting to reconnect...", ex);
			};
			// A call on the thread that made the host (the IDE's main thread) fails instead of
			// waiting for a new engine host.
			var mainThread = Thread.CurrentThread;
			transport.ThreadCheck += t => t == mainThread;
			Engine = new EngineConnection<CppEngineProxy>(transport, () => ApplyEngineCustomizations(CreateEngineHost(transport)), false);
		}
		else
			Engine = new EngineConnection<CppEngineProxy>(new EngineTransport.InProcessTransport(), () => ApplyEngineCustomizations(new CppEngineProxy()), true);
	}

	/// <summary>
	/// The 64-bit host on a 64-bit system, else the 32-bit one; both lie beside the core library.
	/// The client channel is registered once per process.
	/// </summary>
	static CppEngineProxy CreateEngineHost(EngineTransport.RemotingTransport transport)
	{
		lock (typeof(PathUtilities2))
			if (System.Runtime.Remoting.Channels.ChannelServices.GetChannel("ipc") == null)
				System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(new System.Runtime.Remoting.Channels.Ipc.IpcChannel(), false);
		var process = CppEngineProxy.StartHostProcess("CppEngineHost" + (Environment.Is64BitOperatingSystem ? "64" : "") + ".exe", out string channelUri);
		return transport.Connect<CppEngineProxy>(process, channelUri);
	}

	CppProjectEngine.Settings.CompilerFlagFactory _FlagFactory;

	/// <summary>
	/// The filter of the flags that the code-sense engine takes from a compiler command line (the
	/// relevant flags of its tuning data), as its projects filter theirs.
	/// </summary>
	public CppProjectEngine.Settings.CFLAGSFilters GetCppCodeSenseService()
	{
		return (_FlagFactory ?? (_FlagFactory = new CppProjectEngine.Settings.CompilerFlagFactory(this))).CreateFilter();
	}

	public void AddDocumentationLocator(ISymbolDocumentationLocator locator)
	{
		Documentation.Add(locator);
	}

	/// <summary>
	/// CodeJumps labels are not refreshed while the host's Code Explorer is in use.
	/// </summary>
	public bool CodeJumpsSuspended => Services?.HasActiveSymbolBrowser ?? false;

	/// <summary>
	/// Moves on with every edit that reaches the code sense; a parse result checked under the same
	/// value is still current (SharedResource.UpdateIfChanged).
	/// </summary>
	public long ChangeCounter => Interlocked.Read(ref _ChangeCounter);

	/// <summary>
	/// The engine factory that all projects make their sessions with; created on first use when
	/// create is set.
	/// </summary>
	public EngineFactory GetContext(bool create)
	{
		lock (_OpenFiles)
		{
			if (_Context == null && create)
			{
				_Context = new EngineFactory(Services == null ? EngineFactory.HostMode.Standalone : EngineFactory.HostMode.IDE);
				// The engine (out of process: its host) starts with the first project's session.
				Engine.Invoke(engine => engine, ToggleState.Off);
			}
			return _Context;
		}
	}

	readonly List<Action<CppEngineProxy>> _EngineCustomizations = new List<Action<CppEngineProxy>>();

	/// <summary>
	/// The action runs on the engine each time it is started (016 CppLanguageServiceObject: the
	/// crash-dump collection); an engine already running gets it at once.
	/// </summary>
	public void ConfigureCrashDumpReporting(Action<CppEngineProxy> customization)
	{
		lock (_EngineCustomizations)
			_EngineCustomizations.Add(customization);
		Engine.Invoke(customization, ToggleState.On);
	}

	CppEngineProxy ApplyEngineCustomizations(CppEngineProxy engine)
	{
		lock (_EngineCustomizations)
			foreach (var customization in _EngineCustomizations)
				customization(engine);
		return engine;
	}

	/// <summary>
	/// The solution's projects started (running) or stopped using the engine. The engine starts
	/// with the first project's session, so the change is only logged.
	/// </summary>
	public void TryNotifyStartStopCppEngine(bool running, string solutionPath)
	{
		Log.WriteEntry(EntryLogger.EntryType.Info, EntryLogger.Component.CppEngine, (running ? "C/C++ engine in use for " : "C/C++ engine no longer used for ") + solutionPath);
	}

	/// <summary>
	/// Every open project drops its cached engine results and its open files are analyzed again.
	/// </summary>
	public void RefreshEngine()
	{
		Interlocked.Increment(ref _ChangeCounter);
		foreach (var project in GetProjects())
			project.RefreshAfterFlagChange();
		ProjectChangeNotifier.Notify();
	}

	/// <summary>
	/// The open projects are reported to the solution model again (016: the project manager then
	/// reports all their files anew).
	/// </summary>
	public void ReattachAllProjects()
	{
		RefreshEngine();
		RunOnMainThread(SolutionModel.OnChanged);
	}

	/// <summary>
	/// The memory the engine takes: the private memory of the process that runs it (the engine
	/// host out of process) while the engine is loaded (0: not loaded); one code database per open project.
	/// </summary>
	public EngineMemoryStatistics GetMemStatistics()
	{
		var info = GetContext(false) == null ? null : Engine.Invoke(engine => engine.GetEngineInfo(), ToggleState.On);
		if (info == null)
			return new EngineMemoryStatistics();
		using (var process = System.Diagnostics.Process.GetProcessById(info.ProcessId))
			return new EngineMemoryStatistics { TotalUsage = process.PrivateMemorySize64, Is64Bit = info.Is64Bit, LoadedRdbCount = GetProjects().Length };
	}

	/// <summary>
	/// The static analyzer's checkers that the project's own compiler flags enable (016: the
	/// defaults of the code analyzer settings); the flags handed to the analyzer ("-Xanalyzer" and
	/// the argument after it) are left out.
	/// </summary>
	public CppEngineProxy.AnalyzerFlagSet GetKnownCodeAnalyzerSettings(ProjectCodeSense project)
	{
		var args = (project.DefaultCxxFlags ?? new string[0]).ToList();
		for (int i = 0; i < args.Count; i++)
			if (args[i] == "-Xanalyzer")
			{
				args.RemoveRange(i, 2);
				i--;
			}

		return Engine.Invoke(engine => engine.ParseAnalyzerFlags(args.ToArray()), ToggleState.Off);
	}

	/// <summary>
	/// The suggestion list filters and orders as the persistent code-completion preferences say:
	/// only names matching the typed text (FilterByName), without the entries hidden from the
	/// filter (HideInaccessibleEntries), the preferred (non-inherited) entries first and the better
	/// ranked (type-matching) entries first.
	/// </summary>
	public void BindSessionParametersToPersistentSettings(ISessionEvents session)
	{
		if (!(session is SuggestionSession suggestions))
			return;
		var preferences = Settings.CodeCompletion.Preferences;
		suggestions.Options = new CompletionSearcher.SearchOptions(preferences.FilterByName, preferences.HideInaccessibleEntries, preferences.PrioritizeNonInherited, preferences.PrioritizeTypeMatch, suggestions.Options.FlagMask);
	}

	/// <summary>
	/// A clang-format session of the engine over the given .clang-format text (016: a style the user
	/// edits, applied to the open file through EditorContext.FormatSourceFile), without the lines
	/// that the "Ignored clang-format statements" setting filters out (005 FilterIgnoredStatements).
	/// </summary>
	public RemoteTextBuffer CreateCustomFormattingEngine(string styleContents)
	{
		var formatter = Engine.Invoke(engine => engine.CreateTextBuffer(), ToggleState.Off);
		formatter.SetText(FilterIgnoredStatements(styleContents));
		return formatter;
	}

	/// <summary>
	/// Each ';'-separated filter drops any line that contains it (005 ClangIntelliSenseService).
	/// </summary>
	string FilterIgnoredStatements(string src)
	{
		if (string.IsNullOrEmpty(Settings.FormattingEngine.IgnoredClangFormatStatements?.Trim()))
			return src;
		var filters = Settings.FormattingEngine.IgnoredClangFormatStatements.Split(';');
		return string.Join("\n", src.Split('\n').Where(l => !filters.Any(l.Contains)));
	}

	public struct EngineMemoryStatistics
	{
		public long TotalUsage;
		public bool Is64Bit;
		public int LoadedRdbCount;
	}

	/// <summary>
	/// The text that the code-sense log puts in front of its lines in the log file.
	/// </summary>
	public void SetLogPrefix(string prefix) => Log.LinePrefix = prefix;

	/// <summary>
	/// The host ends with the package's language service: the engine factory that it made for
	/// the projects' sessions and the engine (with its host process) go with it.
	/// </summary>
	public void Dispose()
	{
		lock (_OpenFiles)
		{
			_Context?.Dispose();
			_Context = null;
		}
		Engine.Close();
		Engine.Transport.Dispose();
	}

	/// <summary>
	/// The open file of the editors with that path (the one opened last when several editors show
	/// it); null when no editor has it open.
	/// </summary>
	public EditorContext GetSource(string fileName)
	{
		lock (_OpenFiles)
			return _OpenFiles.LastOrDefault(f => PathUtil.PathsEqual(f.FilePath, fileName));
	}

	/// <summary>
	/// A lookup of the translation unit for a file shows its progress window only where there is
	/// an IDE to show it; a command-line run waits for the result.
	/// </summary>
	public bool ShowLookupProgress => Services != null;

	/// <summary>
	/// The open file of the editor that the host reports first among its active source editors.
	/// </summary>
	public EditorContext ActiveFile
	{
		get
		{
			IDocumentHandle2 active = Services?.ActiveSourceEditors?.FirstOrDefault();
			if (active == null)
				return null;
			lock (_OpenFiles)
				return _OpenFiles.LastOrDefault(f => f.Document == active);
		}
	}

	/// <summary>
	/// Keeps the file among the open files until the result is disposed.
	/// </summary>
	public IDisposable TrackActiveFile(EditorContext file)
	{
		lock (_OpenFiles)
			_OpenFiles.Add(file);
		return new ActionDisposable(() =>
		{
			lock (_OpenFiles)
				_OpenFiles.Remove(file);
		});
	}

	/// <summary>
	/// An editor has unsaved text for the engine: the edit counts as a change, and the text is sent
	/// to the engine in the background.
	/// </summary>
	public void OnContentProviderRegistered(EditorContext file)
	{
		Interlocked.Increment(ref _ChangeCounter);
		RunOnMainThread(SolutionModel.OnChanged);
		if (Services == null)
			file.CodeSense.FlushUnsavedContents();
		else
			Services.Dispatcher.RunInBackground(file.CodeSense.FlushUnsavedContents, ex => ReportException(ex, "while trying to send unsaved text of " + file.FilePath));
	}

	/// <summary>
	/// The project is among the host's open projects until it is closed (OnProjectClosed).
	/// </summary>
	internal void OnProjectOpened(ProjectCodeSense project)
	{
		lock (_Projects)
			_Projects.Add(project);
		RunOnMainThread(SolutionModel.OnChanged);
	}

	public void OnProjectClosed(string projectPath)
	{
		lock (_Projects)
			_Projects.RemoveAll(p => p.ProjectPath == projectPath);
		Services?.InvalidateLanguageServiceStateForProject(projectPath);
		RunOnMainThread(SolutionModel.OnChanged);
	}

	/// <summary>
	/// The open projects, in the order they were opened.
	/// </summary>
	public ProjectCodeSense[] GetProjects()
	{
		lock (_Projects)
			return _Projects.ToArray();
	}

	/// <summary>
	/// The files of the open projects, in the order they were opened (a search over the entire
	/// solution goes through them after the current project).
	/// </summary>
	public string[] GetProjectPaths() => GetProjects().Select(p => p.ProjectPath).ToArray();

	/// <summary>
	/// The open project with the given file (compared without regard to case), or null.
	/// </summary>
	public ProjectCodeSense FindProject(string projectPath) => GetProjects().FirstOrDefault(p => string.Equals(p.ProjectPath, projectPath, StringComparison.InvariantCultureIgnoreCase));

	public void RunOnMainThread(Action action)
	{
		if (Services == null)
			action();
		else
			Services.Dispatcher.InvokeAsync(action);
	}

	/// <summary>
	/// Runs the work off the caller's thread through the host's dispatcher (at once where there is
	/// no host); a failure is reported to the host.
	/// </summary>
	public void RunInBackground(Action action)
	{
		if (Services == null)
			action();
		else
			Services.Dispatcher.RunInBackground(action, ex => ReportException(ex));
	}

	public void UpdateStatusText(string text)
	{
		Services?.SetStatusBarText(text);
	}

	public void ReportMessage(string text, EntryLogger.EntryType type)
	{
		Log.WriteEntryAt(type, EntryLogger.Component.ProjectBackend, text, DateTime.Now);
	}

	public void ReportException(Exception ex, string context = null)
	{
		Log.WriteEntryAt(EntryLogger.EntryType.Error, EntryLogger.Component.ProjectBackend, "Exception " + (context ?? "") + ": " + ex, DateTime.Now);
	}

	/// <summary>
	/// A failure that ends an operation the user started (016's code map commands): logged, and
	/// shown to the user unless the operation was cancelled.
	/// </summary>
	public void ReportFatalError(Exception ex)
	{
		ReportException(ex);
		Dialogs2.ReportException(ex, true);
	}

	/// <summary>
	/// The lexer's preset keywords: the extra C++ keywords of the completion settings.
	/// </summary>
	public string[] GetLexerSettings()
	{
		return (Settings.CodeCompletion.ExtraSuggestedCPPKeywords ?? "").Split(';').Where(k => k.Trim() != "").Select(k => "+" + k.Trim()).ToArray();
	}

	/// <summary>
	/// Files of the C and C++ source and header kinds, and the extra header extensions of the
	/// symbol search settings, are parsed by the code sense.
	/// </summary>
	public bool IsCodeSenseableExtension(string extensionWithDot)
	{
		if (string.IsNullOrEmpty(extensionWithDot))
			return false;
		if (CodeSenseableExtensions.Contains(extensionWithDot, StringComparer.InvariantCultureIgnoreCase))
			return true;
		return (Settings.Other.HeaderExtensionsForSymbolSearch ?? "").Split(';').Any(e => e != "." && StringComparer.InvariantCultureIgnoreCase.Equals(e.Trim(), extensionWithDot));
	}

	/// <summary>
	/// The extensions of the files that the projects hand to the engine, each mapped to true (an
	/// extension that is not listed is not parsed), as the code-sense compatible projects take them
	/// (IClangCodeSenseCompatibleProject.Initialize, called by 016 ClangProjectManager).
	/// </summary>
	public Dictionary<string, bool> EngineCallbacks
	{
		get
		{
			var result = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
			foreach (string extension in CodeSenseableExtensions)
				result[extension] = true;
			foreach (string extension in (Settings.Other.HeaderExtensionsForSymbolSearch ?? "").Split(';').Select(e => e.Trim()))
				if (extension != "" && extension != ".")
					result[extension] = true;
			return result;
		}
	}

	/// <summary>
	/// The formatting styles that the engine knows by name, each with its configuration text (the
	/// built-in styles that 016's clang-format editor offers).
	/// </summary>
	public KeyValuePair<string, string>[] ListBuiltInClangFormatStyles()
	{
		return ClangEngine.NativeEngine.BuiltinStyles.Select(style => new KeyValuePair<string, string>(style, ClangEngine.NativeEngine.GetStyleConfiguration(style))).ToArray();
	}

	/// <summary>
	/// The preprocessor directives that the completion list offers after a `#`.
	/// </summary>
	public string[] GetPreprocessorDirectives() => PreprocessorDirectives;

	static readonly string[] PreprocessorDirectives = { "#define", "#elif", "#else", "#endif", "#error", "#if", "#ifdef", "#ifndef", "#include", "#line", "#pragma", "#undef", "#warning" };

	/// <summary>
	/// The folders that hold the sources of the open projects (where an expression's source
	/// files are looked up).
	/// </summary>
	public string[] GetSourceDirectories()
	{
		return GetProjects().SelectMany(p => p.GetSourceFilePaths() ?? new string[0])
			.Select(Path.GetDirectoryName)
			.Where(d => !string.IsNullOrEmpty(d))
			.Distinct(StringComparer.InvariantCultureIgnoreCase)
			.ToArray();
	}

	/// <summary>
	/// The host's own preview of a committed completion: it has none, so a list whose commit
	/// handler previews nothing shows no preview.
	/// </summary>
	public IPreviewGenerator CreatePreviewGenerator() => null;

	static readonly string[] CodeSenseableExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".ino", ".cu", ".h", ".hpp", ".hxx", ".hh", ".inl", ".ipp", ".tcc" };

	/// <summary>
	/// The extensions that the IDE's text manager gives to the code sense as C++ files (the headers
	/// among them) and as C files.
	/// </summary>
	public static readonly string[] CppExtensions = { ".cpp", ".cc", ".cxx", ".c++", ".ino", ".cu", ".h", ".hpp", ".hxx", ".hh", ".inl", ".ipp", ".tcc" };
	public static readonly string[] CExtensions = { ".c" };

	static readonly string[] SourceFileExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".ino", ".cu" };

	/// <summary>
	/// Whether files of the extension are compiled on their own (sources), not included (headers).
	/// </summary>
	public bool IsSourceFileExtension(string extensionWithDot)
	{
		return !string.IsNullOrEmpty(extensionWithDot) && SourceFileExtensions.Contains(extensionWithDot, StringComparer.InvariantCultureIgnoreCase);
	}

	public string ResolveFullPath(DocumentPath path) => path.FullPath;

	public DocumentPath MakeDocumentPath(string path) => new DocumentPath(path, null, null);

	/// <summary>
	/// The macro invocation text with its macros expanded as they are defined at the given line of
	/// the file.
	/// </summary>
	public string FormatPreprocessedValue(string value, string file, int line, EditorContext context, bool expandAll)
	{
		// A debugger expression at a stack frame (016 StackFrameProperties) comes without an
		// editor: the file's open editor gives the parse result; with the file not open there is
		// nothing to expand the macros with (null).
		context = context ?? GetSource(file);
		if (context == null)
			return null;
		using (SharedResource.ResourceHandle resource = context.AcquireParseResult(false, false))
		{
			var tokens = context.CodeSense.PreprocessRange(resource?.Target, file, new SourceText(value), ZalmeZa.Editor.Coordinates.SourceRange.Invalid, new ProjectCodeSense.FileLocation { file = file, line = line }, expandAll);
			return TextJoiner.CombineTokens(tokens, false);
		}
	}

	/// <summary>
	/// Files of a remote (Linux) machine go by their Unix paths ("/home/user/a.c"); local files
	/// have a drive letter or are relative.
	/// </summary>
	public static bool IsUnixPath(string path) => path != null && path.StartsWith("/");

	/// <summary>
	/// Unix paths get their "." and ".." parts resolved with '/' as the only separator; local
	/// paths become full paths.
	/// </summary>
	public static string NormalizePath(string path)
	{
		if (IsUnixPath(path))
			return PathUtil2.NormalizePath(path);
		return Path.GetFullPath(path);
	}

	/// <summary>
	/// A line of the code-sense host's diagnostic log (the program's internal log).
	/// </summary>
	public void LogMessage(string text) => Diagnostics2.Log.Info(text);

	/// <summary>
	/// The clang-format settings that apply to a file (ProjectCodeSense.GetFormattingSettings): the
	/// text of the settings file found for it (empty when the file is missing) and its path, or the
	/// error that kept the file from being read.
	/// </summary>
	public class FormattingResult
	{
		public readonly PathUtilities2 Host;
		public readonly string Settings;
		public readonly string ConfigFile;
		public readonly Exception Error;

		public FormattingResult(PathUtilities2 host, string settings, string configFile)
		{
			Host = host;
			Settings = settings;
			ConfigFile = configFile;
		}

		public FormattingResult(string configFile, Exception error)
		{
			ConfigFile = configFile;
			Error = error;
		}
	}

	/// <summary>
	/// The documentation locators in the order they were added; a symbol's documentation is the
	/// first that one of them finds (a summary with a URL).
	/// </summary>
	public class DocumentationLocatorList : ISymbolDocumentationLocator
	{
		readonly List<ISymbolDocumentationLocator> _Locators = new List<ISymbolDocumentationLocator>();

		public void Add(ISymbolDocumentationLocator locator)
		{
			lock (_Locators)
				_Locators.Add(locator);
		}

		public DocumentationSummary LookupDocumentationURL(ProjectCodeSense project, Localizer uniqueSymbolName, SymbolKind tokenType)
		{
			ISymbolDocumentationLocator[] locators;
			lock (_Locators)
				locators = _Locators.ToArray();
			foreach (var locator in locators)
			{
				DocumentationSummary summary = locator.LookupDocumentationURL(project, uniqueSymbolName, tokenType);
				if (summary.URL != null)
					return summary;
			}
			return default(DocumentationSummary);
		}
	}

	/// <summary>
	/// Calls its listeners each time Notify is called.
	/// </summary>
	public class ChangeNotifier
	{
		public event Action Changed;

		public void Notify() => Changed?.Invoke();
	}

	/// <summary>
	/// Which projects run a symbol search now (Active) and which ended theirs (Inactive).
	/// </summary>
	public class ActivityMonitor
	{
		readonly Dictionary<ProjectCodeSense, ActivityState> _States = new Dictionary<ProjectCodeSense, ActivityState>();

		public event Action<ProjectCodeSense, ActivityState> StateChanged;

		public void Report(ProjectCodeSense project, ActivityState state)
		{
			lock (_States)
				_States[project] = state;
			StateChanged?.Invoke(project, state);
		}
	}

	/// <summary>
	/// The code map view now active; the code-map commands follow it (016 ClangRename).
	/// </summary>
	public readonly CodeMapViewTracker CodeMapViews = new CodeMapViewTracker();

	int _EditBlocks;

	/// <summary>
	/// True while an edit block is open: the top source bars are not updated until the last block
	/// is closed (a multi-step edit would otherwise refresh them at each step).
	/// </summary>
	public bool TopBarUpdatesHeldBack => Volatile.Read(ref _EditBlocks) > 0;

	/// <summary>
	/// Opens an edit block (see TopBarUpdatesHeldBack); disposing it closes the block. Blocks nest.
	/// </summary>
	public IDisposable CreateEditBlock()
	{
		Interlocked.Increment(ref _EditBlocks);
		return new ActionDisposable(() => Interlocked.Decrement(ref _EditBlocks));
	}

	/// <summary>
	/// Runs the callback once, on the main thread, after the delay; disposing the result before then
	/// cancels it (the completion list's tooltip waits so while the selection keeps moving).
	/// </summary>
	public IDisposable DelayedCallbackTrigger(int delayInMilliseconds, Action callback)
	{
		Timer timer = null;
		timer = new Timer(_ =>
		{
			if (Interlocked.Exchange(ref timer, null) is Timer t)
			{
				t.Dispose();
				RunOnMainThread(callback);
			}
		}, null, Timeout.Infinite, Timeout.Infinite);
		timer.Change(Math.Max(0, delayInMilliseconds), Timeout.Infinite);
		return new ActionDisposable(() => Interlocked.Exchange(ref timer, null)?.Dispose());
	}

	/// <summary>
	/// Per-source settings that override how a source file is opened (CppLanguageServiceObject reads
	/// them before it picks the file's project).
	/// </summary>
	public readonly SourceOverrideSettings AdvancedSettings = new SourceOverrideSettings();

	/// <summary>
	/// The open options set for single source files by full path: the project that must open the
	/// file and the source it was reached from. A file with no entry is opened the normal way.
	/// </summary>
	public class SourceOverrideSettings
	{
		readonly Dictionary<string, OpenOptions> _Overrides = new Dictionary<string, OpenOptions>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Null when nothing is set for the file.
		/// </summary>
		public OpenOptions LookupOverridesForSource(string fullPath)
		{
			if (fullPath == null)
				return null;
			lock (_Overrides)
				return _Overrides.TryGetValue(fullPath, out var options) ? options : null;
		}

		/// <summary>
		/// Null removes the file's entry.
		/// </summary>
		public void SetOverridesForSource(string fullPath, OpenOptions options)
		{
			lock (_Overrides)
			{
				if (options == null)
					_Overrides.Remove(fullPath);
				else
					_Overrides[fullPath] = options;
			}
		}
	}

	CppProjectEngine.CodeExplorer.ICodeExplorerController _CodeExplorerController;

	/// <summary>
	/// The Code Explorer's controller while there is something to explore; null otherwise.
	/// </summary>
	public CppProjectEngine.CodeExplorer.ICodeExplorerController GetCodeExplorerController() => _CodeExplorerController;

	/// <summary>
	/// Whoever makes the Code Explorer's controller hands it over here (null when it goes away);
	/// the subscribers of CodeExplorerStateChanged hear of each change.
	/// </summary>
	public void SetCodeExplorerController(CppProjectEngine.CodeExplorer.ICodeExplorerController controller)
	{
		if (controller == _CodeExplorerController)
			return;
		_CodeExplorerController = controller;
		CodeExplorerStateChanged?.Invoke(this, new CppProjectEngine.CodeExplorer.CodeExplorerStateEventArgs(controller));
	}

	/// <summary>
	/// The C/C++ outline parser that the AI host reads source files with (016 CppBuildErrorTracker).
	/// </summary>
	public readonly ZalmeZa.Parsing.SemanticOutline.SemanticOutlineParser OutlineParser = new ZalmeZa.Parsing.SemanticOutline.CppSemanticOutlineParser();

	/// <summary>
	/// The factories that make the presenters of code annotations, first registered first asked.
	/// </summary>
	/// (Made on first use: the factories' WPF signatures stay unloaded until a presenter is asked for.)
	public Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations.CombinedCodeAnnotationPresenterFactory AnnotationPresenters => _AnnotationPresenters ?? (_AnnotationPresenters = new Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations.CombinedCodeAnnotationPresenterFactory());
	Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations.CombinedCodeAnnotationPresenterFactory _AnnotationPresenters;

	/// <summary>
	/// The code model of the open projects as the code sense knows them: each project's source
	/// files (without the object files and flags that a build-log model has).
	/// </summary>
	public CodeModel2 GetCodeModel()
	{
		var model = new CodeModel2 { Sources = new List<CodeModel2.SourceFileInfo>() };
		foreach (var project in GetProjects())
			foreach (var file in project.GetSourceFilePaths() ?? new string[0])
				model.Sources.Add(new CodeModel2.SourceFileInfo(new ComponentEntry(null, file), null, null));
		return model;
	}
}
