/*
 * Connects the program's solution, debugger, editor and tool-window requests to the Visual Studio
 * automation model (DTE) and shell services. The constructor looks up the output panes, starts a
 * 200 ms UI-thread timer that flushes text buffered in them, and hooks the debugger's mode events
 * that drive InBreakMode, BreakEntered and RunStarted. Most public members forward to the DTE
 * debugger, the solution or a tool window of the add-in, and the explicit SettingsFileFilter
 * members reach the same operations under other names. Nested helpers buffer pane output, bind
 * per-document bars to editor frames, flatten solution folders, wrap text buffers, and hold
 * breakpoints or terminal sessions suspended until they are disposed.
 */
using CppProjectEngine.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Terminal.LowLevel;
using AlviVia;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.VSPackage;
using VisualGDB.VSPackage.OptionsPages;
using VisualGDBExtensibility.LiveWatch;
using CppProjectEngine.Annotations;
using Dravidor.GUI.WPF;
using VisualTTY.DeviceTerminal;

internal partial class DebugIntegration : SettingsFileFilter, ISolutionManager, IDisposable
{
	readonly AddIn addIn;
	readonly VisualGDBPackageCommon package;
	readonly IVsStatusbar statusBar;
	readonly ConnectionPool sessionFactory;
	readonly DebugLauncher debugLauncher;
	internal readonly DebuggerEvents debuggerEvents;
	/// <summary>
	/// Every pane field stays null when the IDE has no output window or no pane with that GUID
	/// exists, so callers reach them through ?. operators. Only generalScopePane is made with
	/// consolidate set to true, so it is the only one that hides itself when its last
	/// OutputPaneScope ends.
	/// </summary>
	readonly OutputPane generalScopePane;
	readonly OutputPane auxiliaryPane;
	readonly OutputPane generalPane;
	readonly OutputPane buildPane;
	readonly OutputPane gdbLogPane;
	/// <summary>
	/// GUIDs of output panes that the constructor asks the output window for. GetPane only looks a
	/// pane up and never creates one, so a missing pane leaves its field null.
	/// </summary>
	const string KnownGuid1 = "6F356DF9-4E17-4144-BAF6-55B79A50F117";
	const string KnownGuid2 = "E71A099F-655D-41AB-B052-7B7030935CFA";
	const string KnownGuid3 = "946793FC-9735-4CCB-BE80-8D979DFB9BB3";
	const string KnownGuid4 = "52A2C266-5D62-4F14-88E9-6D135A54812E";
	public readonly DebugSessionHandler debugSession;
	readonly SolutionInfoSource solutionInfo;
	/// <summary>
	/// Cached once found and never reset; the AnnotationManager getter fills it.
	/// </summary>
	AnnotationManager annotationManager;
	/// <summary>
	/// Set once a lookup has run past its time limit; from then on every get of AnnotationManager
	/// makes a single attempt and gives up, instead of waiting again.
	/// </summary>
	bool annotationLookupFailed;
	/// <summary>
	/// Fires on the dispatcher of the thread that built this object; each tick pushes buffered text
	/// of every pane into the IDE.
	/// </summary>
	System.Windows.Threading.DispatcherTimer flushTimer;
	SourceBarHost sourceBarHost;
	/// <summary>
	/// Every OutputPane that GetPane created, so the flush timer reaches all of them, including
	/// panes reached only through a field.
	/// </summary>
	List<OutputPane> panes;
	/// <summary>
	/// Status bar progress cookie, passed by ref so successive ReportProgress calls update and then
	/// clear the same progress bar.
	/// </summary>
	uint progressCookie;
	readonly NotifyEngineThreadManager threadManager;

	/// <summary>
	/// Made by the add-in (AddIn.ConsoleFocusService). The host is the package's ServiceHost, whose
	/// SSH session pool the launched sessions share. The output panes are looked up by their GUIDs
	/// and flushed by a timer on the UI thread; the IDE's debugger events keep InBreakMode and the
	/// session handler's views in step.
	/// </summary>
	public DebugIntegration(VisualGDBPackageCommon package, AddIn addIn, ProjectWizardComponent host)
	{
		this.package = package;
		this.addIn = addIn;
		// Stays null when the host is not a ServiceHost.
		sessionFactory = (host as ServiceHost)?.SshManager;
		statusBar = package.GetService<SVsStatusbar, IVsStatusbar>();
		solutionInfo = new SolutionAccessor(this);

		// Must exist before the GetPane calls below, since each created pane is added to it.
		panes = new List<OutputPane>();
		IVsOutputWindow outputWindow = package.VSOutputWindow;
		if (outputWindow != null)
		{
			generalScopePane = GetPane(outputWindow, new Guid(KnownGuid1), true);
			generalPane = GetPane(outputWindow, new Guid(KnownGuid2));
			buildPane = GetPane(outputWindow, new Guid(KnownGuid3));
			auxiliaryPane = GetPane(outputWindow, new Guid(KnownGuid4));
			gdbLogPane = GetPane(outputWindow, VSConstants.OutputWindowPaneGuid.DebugPane_guid);
		}
		// Writes to a pane are only buffered (OutputPane.WriteText), so text appears in the IDE up
		// to 200 ms later, on this timer's tick.
		flushTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
		flushTimer.Tick += OutputPaneChangedHandler;
		flushTimer.Start();

		// The DebuggerEvents object is held in a field because DTE event objects that are only
		// referenced from a local can be collected, after which their handlers stop being called.
		debuggerEvents = addIn.Dte2.Events.DebuggerEvents;
		debuggerEvents.OnEnterDesignMode += DebuggerEventsOnOnEnterDesignMode;
		debuggerEvents.OnEnterRunMode += DebuggerEventsOnOnEnterRunMode;
		debuggerEvents.OnEnterBreakMode += DebuggerEventsOnOnEnterBreakMode;
		debugSession = new DebugSessionHandler(package, addIn, this);
		sourceBarHost = new SourceBarHost(package, addIn);
	}

	public bool IsThisMainThread { get { return package.IsThisMainThread; } }

	public SolutionInfoSource SolutionInfo => solutionInfo;

	public string SolutionFilePath => solutionInfo?.SolutionPath;

	public AnnotationManager AnnotationManager
	{
		// Retries the lookup through the MEF component model until it succeeds or about 500 ms
		// pass, pumping UI messages between tries. For example, if the first get spends 600 ms
		// failing, it returns null and sets annotationLookupFailed; every later get then tries
		// once and returns null on failure. Once found, the cached manager is returned without any
		// lookup.
		get
		{
			ElapsedTimer sw = new ElapsedTimer();
			while (annotationManager == null)
			{
				try
				{
					var mgr = package.GetService<SComponentModel, IComponentModel>().GetService<AnnotationManager>();
					if (mgr != null)
						annotationManager = mgr;
					else
						Diagnostics2.Log.Info("Could not locate the code annotation manager without any error");
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to locate the code annotation manager");
				}

				if (annotationManager != null)
					break;

				// The flag check means only the first timed-out lookup pays the 500 ms wait; later
				// callers fail after one attempt.
				if (sw.ElapsedMilliseconds > 500 || annotationLookupFailed)
				{
					annotationLookupFailed = true;
					break;
				}

				Diagnostics2.Log.Info("Retrying annotation manager lookup...");
				// Lets pending window messages run on this thread while waiting, so work that the
				// lookup waits on can go on.
				System.Windows.Forms.Application.DoEvents();
			}

			return annotationManager;
		}
	}

	/// <summary>
	/// Only General and GdbLog map to a pane; any other kind gives null, which BeginPaneScope turns
	/// into an ArgumentException. The General kind maps to the hide-when-unused pane, not to
	/// generalPane.
	/// </summary>
	OutputPane GetPaneForSourceType(PaneKind kind)
	{
		switch (kind)
		{
			case PaneKind.General:
				return generalScopePane;
			case PaneKind.GdbLog:
				return gdbLogPane;
			default:
				return null;
		}
	}

	public DocumentBarSource DocumentBar => sourceBarHost;

	/// <summary>
	/// Tick handler of flushTimer; each pane's FlushText is a no-op when nothing is buffered.
	/// </summary>
	void OutputPaneChangedHandler(object sender, EventArgs e)
	{
		foreach (var p in panes)
			p.FlushText();
	}

	/// <summary>
	/// Returns null without registering anything when the IDE has no pane with that GUID;
	/// consolidate becomes the pane's hideWhenUnused setting.
	/// </summary>
	OutputPane GetPane(IVsOutputWindow vsOutputWindow, Guid paneGuid, bool consolidate = false)
	{
		IVsOutputWindowPane pane;
		vsOutputWindow.GetPane(ref paneGuid, out pane);
		if (pane == null)
			return null;
		var rv = new OutputPane(pane, consolidate);
		panes.Add(rv);
		return rv;
	}

	/// <summary>
	/// Only the General and Build targets are written; any other target is ignored. The text is
	/// queued and reaches the IDE on the next flush tick.
	/// </summary>
	internal void WritePane(PaneWriteTarget outputPane, string content, bool newLine)
	{
		switch (outputPane)
		{
			case PaneWriteTarget.General:
				generalPane?.WriteText(content, newLine);
				break;
			case PaneWriteTarget.Build:
				buildPane?.WriteText(content, newLine);
				break;
		}
	}

	private void DebuggerEventsOnOnEnterDesignMode(dbgEventReason reason)
	{
		InBreakMode = false;
	}

	/// <summary>
	/// InBreakMode is cleared before RunStarted is raised, so handlers read false.
	/// </summary>
	private void DebuggerEventsOnOnEnterRunMode(dbgEventReason reason)
	{
		InBreakMode = false;
		RunStarted?.Invoke();
	}

	private void DebuggerEventsOnOnEnterBreakMode(dbgEventReason reason, ref dbgExecutionAction executionAction)
	{
		// Set before BreakEntered is raised, so handlers of that event already see InBreakMode as
		// true.
		InBreakMode = true;
		BreakEntered?.Invoke();
	}

	public string CurrentFunctionName => addIn.Dte2.Debugger.CurrentStackFrame.FunctionName;

	public event ThreadStart Disposed;
	public event ThreadStart BreakEntered;
	public event ThreadStart RunStarted;

	public bool InBreakMode { get; private set; }

	/// <summary>
	/// True only while a solution build is running.
	/// </summary>
	public bool IsBusy => addIn.Dte2.Solution.SolutionBuild.BuildState == vsBuildState.vsBuildStateInProgress;

	/// <summary>
	/// True whenever the debugger is not in design mode, that is while running or in break mode.
	/// </summary>
	public bool RuntimeLocked => addIn.Dte2.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode;

	public void ToggleHexDisplay()
	{
		addIn.Dte2.Debugger.HexDisplayMode = !addIn.Dte2.Debugger.HexDisplayMode;
	}

	public void RunCommand(string name, string args)
	{
		addIn.Dte2.ExecuteCommand(name, args);
	}

	/// <summary>
	/// Does nothing without a current session or outside break mode. The temporary breakpoint
	/// location is placed on the engine only for the Go call, and the finally block clears it even
	/// when Go throws. force is passed to Go as its wait flag.
	/// </summary>
	public void Continue(string optionalBreakpointLocation, bool force)
	{
		if (debugSession.CurrentSession == null)
			return;

		if (addIn.Dte2.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode) //The command can come through Ctrl+F5, while the debugger is not in break mode
			return;

		try
		{
			debugSession.CurrentSession.Engine.TemporaryBreakpoint = optionalBreakpointLocation;
			addIn.Dte2.Debugger.Go(force);
		}
		finally
		{
			debugSession.CurrentSession.Engine.TemporaryBreakpoint = null;
		}
	}

	public string EvaluatePreprocessed(string expression)
	{
		// The expression reaches the debugger engine with the $PREPROCESS: prefix; the result is
		// the evaluated Value, or null when GetExpression gives no expression.
		return addIn.Dte2.Debugger.GetExpression("$PREPROCESS:" + expression, false, -1)?.Value;
	}

	public VisualGDBProjectSettings2 GetProjectSettings()
	{
		// Null when there is no startup project; otherwise the settings come back through
		// ProjectKindDetector's out parameter.
		var prj = addIn.StartupProject;
		if (prj == null)
			return null;
		ProjectKindDetector.GetProjectKind(addIn.Dte2, prj, out var rv);
		return rv;
	}

	public string GetActiveConfigName()
	{
		return addIn.GetActiveConfiguration().Name;
	}

	/// <summary>
	/// byName chooses lookup by project name or by full path. prj may be null when nothing matches,
	/// and it is passed on unchecked.
	/// </summary>
	/// <summary>
	/// Makes sure that the package's C/C++ language service exists (the C/C++ options pages read its
	/// settings): the add-in registers the package's language services when it starts.
	/// </summary>
	public void EnsureLanguageServiceLoaded()
	{
		// Initializing the add-in is forced only when the language service instance does not exist
		// yet.
		if (package.GetCppLanguageServiceInstance() == null)
			package.EnsureAddInIsInitialized(true);
	}

	/// <summary>
	/// The add-in's AI engine; null while it is not made.
	/// </summary>
	public AIEngine GetAIEngine() => addIn.aiEngine;

	/// <summary>
	/// Opens the properties window of the project whose configuration uses the settings file, on
	/// the page of the given type. Modal: shown now, returning when the window closes; otherwise it
	/// is posted to the main thread and the caller goes on.
	/// </summary>
	public void OpenProjectProperties(string settingsFile, bool modal, Type pageType)
	{
		// Throws when no project of the solution uses the settings file. The non-modal branch
		// posts the call, so exceptions from it do not reach this caller.
		var project = ProjectLocator.FindProjectBySettingsFile(addIn.Dte2, settingsFile).Project ?? throw new Exception("No project of the solution uses " + settingsFile);
		if (modal)
			AddIn.GDBProjectProperties.ExecuteForProject(addIn, project, pageType);
		else
			AppHost.BeginInvoke(() => AddIn.GDBProjectProperties.ExecuteForProject(addIn, project, pageType));
	}

	public void ExecuteForProject(string projectPath, bool byName, Type expectedPropertyType)
	{
		Project prj;
		if (byName)
			prj = ProjectLocator.FindProjectByName(addIn.Dte2, projectPath);
		else
			prj = ProjectLocator.FindProjectByFullPath(addIn.Dte2, projectPath);
		AddIn.GDBProjectProperties.ExecuteForProject(addIn, prj, expectedPropertyType);
	}

	/// <summary>
	/// saveChanges picks the close option: null prompts the user, true saves if dirty, false
	/// discards changes. Returns NotOpen for a null or empty path or a document that is not open,
	/// Closed when CloseFrame gives S_OK, and Failed for any other result.
	/// </summary>
	public CloseResult CloseDocument(string documentPath, bool? saveChanges)
	{
		if (string.IsNullOrEmpty(documentPath))
			return CloseResult.NotOpen;

		IVsUIHierarchy hr;
		uint id;
		IVsWindowFrame wf;
		if (VsShellUtilities.IsDocumentOpen(new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)addIn.Dte2), documentPath, Guid.Empty, out hr, out id, out wf) && hr != null)
		{
			__FRAMECLOSE option = __FRAMECLOSE.FRAMECLOSE_PromptSave;
			if (saveChanges != null)
				option = saveChanges.Value ? __FRAMECLOSE.FRAMECLOSE_SaveIfDirty : __FRAMECLOSE.FRAMECLOSE_NoSave;
			if (wf.CloseFrame((uint)option) == VSConstants.S_OK)
				return CloseResult.Closed;
			return CloseResult.Failed;
		}

		return CloseResult.NotOpen;
	}

	/// <summary>
	/// Null when no project of the solution has that full path; otherwise the DTE project is
	/// wrapped by the add-in.
	/// </summary>
	public IProjectInfo GetProjectOrNull(string path)
	{
		var prj = ProjectLocator.FindProjectByFullPath(addIn.Dte2, path);
		if (prj == null)
			return null;
		return addIn.WrapProject(prj, true);
	}

	public IProjectInfo FindAssociatedVisualGDBProject(string projectPath)
	{
		return GetProjectOrNull(projectPath);
	}

	/// <summary>
	/// An empty reload scope saves the project and, when disposed, loads it again from its file.
	/// </summary>
	public void ReloadProject(string projectPath)
	{
		// Throws when the path matches no project of the solution.
		var prj = ProjectLocator.FindProjectByFullPath(addIn.Dte2, projectPath);
		if (prj == null)
			throw new Exception("No project in the solution corresponds to " + projectPath);
		using (new AddIn.EnvProjectWrapper(addIn, prj).BeginBatchUpdate())
		{
		}
	}

	public void ViewOrOpenDocument(string path, int line, int column, ReparseRequestKind reparse)
	{
		// The document opens with default flags and no caret position given by the caller is lost;
		// only a Full reparse request also resets the language service.
		OpenDocument(path, line, column, OpenDocumentFlags.None);
		if (reparse == ReparseRequestKind.Full)
			ResetLanguageService();
	}

	/// <summary>
	/// The projects of the open solution (solution folders flattened), each by its project file;
	/// a project that the IDE has unloaded only with includeUnloaded.
	/// </summary>
	public BuildTarget3[] GetProjects(bool includeUnloaded)
	{
		// Unloaded projects are recognised by their unmodeled project kind and kept only with
		// includeUnloaded.
		var result = new List<BuildTarget3>();
		foreach (Project project in new ProjectEnumerator(addIn.Dte2).Projects)
		{
			string path = null;
			// Reading Kind or FullName can throw for some projects; such a project is skipped
			// because path stays null.
			try
			{
				if (!includeUnloaded && string.Equals(project.Kind, EnvDTE.Constants.vsProjectKindUnmodeled, StringComparison.OrdinalIgnoreCase))
					continue;
				path = project.FullName;
			}
			catch
			{
			}

			if (!string.IsNullOrEmpty(path))
				result.Add(new BuildTarget3(path));
		}

		return result.ToArray();
	}

	/// <summary>
	/// Created on the first read of ActiveProjectReportLocators and reused afterwards.
	/// </summary>
	VisualGDB.Backend.IProjectReportLocator[] reportLocators;

	/// <summary>
	/// The kinds of report that the projects of the solution can have (the profiler's reports).
	/// </summary>
	public VisualGDB.Backend.IProjectReportLocator[] ActiveProjectReportLocators => reportLocators ?? (reportLocators = new VisualGDB.Backend.IProjectReportLocator[] { new ProfilingReportLocator() });

	public IProjectInfo GetRequiredProject(string name)
	{
		// Looks up by project name, not by path, and throws when nothing matches.
		var prj = ProjectLocator.FindProjectByName(addIn.Dte2, name);
		if (prj == null)
			throw new Exception("No project in the solution corresponds to " + name);
		return addIn.WrapProject(prj, true);
	}

	public TextViewAccess OpenDocument(string path, int line = -1, int col = -1, OpenDocumentFlags flags = OpenDocumentFlags.None)
	{
		var oleSp = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)addIn.Dte2);

		var logView = VSConstants.LOGVIEWID_Primary;
		if ((flags & OpenDocumentFlags.Designer) != 0)
			logView = VSConstants.LOGVIEWID_Designer;

		IVsTextView view = null;

		IVsUIHierarchy hr;
		uint id;
		IVsWindowFrame wf;
		// With CheckIfAlreadyOpen nothing is opened: a document that is not open gives null.
		if ((flags & OpenDocumentFlags.CheckIfAlreadyOpen) != 0)
			if (!VsShellUtilities.IsDocumentOpen(oleSp, path, logView, out hr, out id, out wf))
				return null;

		// With AttachToExistingTextView an open document's view is reused, and the open call below
		// is skipped.
		if ((flags & OpenDocumentFlags.AttachToExistingTextView) != 0)
			if (VsShellUtilities.IsDocumentOpen(oleSp, path, logView, out hr, out id, out wf))
				view = VsShellUtilities.GetTextView(wf);

		IVsNewDocumentStateContext memento = null;

		try
		{
			// Puts the shell's new-document state into provisional mode so the document opens as a
			// provisional tab; the memento restores the previous state in the finally block, so
			// later opens are not affected.
			if ((flags & OpenDocumentFlags.MarkNewFileAsTemporary) != 0)
			{
				var openService = (IVsUIShellOpenDocument3)oleSp.GetService(typeof(SVsUIShellOpenDocument));
				if (openService != null)
				{
					var guid = typeof(DebugIntegration).GUID;
					memento = openService.SetNewDocumentState((uint)__VSNEWDOCUMENTSTATE.NDS_Provisional, ref guid);
				}
			}

			if (view == null)
				VsShellUtilities.OpenDocument(oleSp, path, logView, out hr, out id, out wf, out view);
		}
		catch (Exception ex)
		{
			// The original exception is kept, wrapped with the path that failed to open.
			throw new WrappedInvocationException(ex, path);
		}
		finally
		{
			memento?.Restore();
		}

		if (view == null)
			return null;
		if (line >= 0)
		{
			if (col < 0)
				col = 0;
			// The caret position is a zero-length span, scrolled into view before it is selected.
			view.EnsureSpanVisible(new TextSpan { iStartLine = line, iEndLine = line, iEndIndex = col, iStartIndex = col });
			view.SetSelection(line, col, line, col);
		}

		return new TextViewDocument(view);
	}

	public void PresentSymbolResults(ISearchProvider result)
	{
		addIn.findSymbolResultsWindow.ActivateWithReason(ReferenceSearchWindow.ActivationReason.ShowResults, (ToolWindowHost<GardaTec.Search.SymbolResultsToolWindow.ModelImpl> w) => { w.InnerControl?.PresentOperation(result, true); });
	}

	public void SelectStackFrame(int row)
	{
		// row is zero-based while StackFrames.Item is one-based, so row 0 selects Item(1), the top
		// frame.
		addIn.Dte2.Debugger.CurrentStackFrame = addIn.Dte2.Debugger.CurrentThread.StackFrames.Item(row + 1);
	}

	public void AddLiveWatch(string title, string expression, ulong address, ScalarVariableType scalarType)
	{
		// Does nothing when the add-in has no live watch window; otherwise the variable is added
		// once the window's control is available.
		addIn.liveWatchWindow?.ActivateWithReason(VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchActivationReason.LiveWatchAdded, (LiveWatchToolControl w) => { w.Controller.AddLiveVariable(title, expression, address, scalarType); });
	}

	public void SetStatusText(string text)
	{
		statusBar?.SetText(text);
	}

	public void ReportProgress(string show, int done, int total)
	{
		// Showing needs a label and a positive total; for example done 3 of total 10 shows 30
		// percent. Any other call clears the progress bar under the same cookie.
		if (show != null && total > 0)
			statusBar.Progress(ref progressCookie, 1, show, (uint)done, (uint)total);
		else
			statusBar.Progress(ref progressCookie, 0, null, 0, 0);
	}

	public void InvalidateProjectConfiguration2(string project)
	{
		package.GetCppLanguageServiceInstance().InvalidateProjectConfiguration(project);
	}

	public void StartGdbSession(GDBSessionLaunchOptions options, bool launchWithoutDebugging)
	{
		addIn.launchGDBPlatformsDebuggerHost(options, launchWithoutDebugging);
	}

	public void ResetLanguageService()
	{
		// Raises the change notification of the default-enabled setting again, invalidates the
		// language service settings with no project given, then refreshes the add-in's state.
		addIn.Package.CppLanguageServiceEnabledByDefault?.OnValueChanged();
		addIn.Package.InvalidateLangaugeServiceSettingsForProject(null);
		addIn.RefreshState();
	}

	public CppProjectEngine.Interfaces.ICppLanguageService GetCppLanguageService()
	{
		return global::CppLanguageService.CppLanguageServiceObject.ActiveService;
	}

	/// <summary>
	/// Reads the $FRAMEANDTHREAD expression as "frame:thread"; for example "2:5" gives FrameLevel 2
	/// and ThreadID 5. Both are -1 outside break mode, when the value is missing or has fewer than
	/// two parts, or when parsing or evaluation throws.
	/// </summary>
	public FrameAndThread FrameAndThread
	{
		get
		{
			try
			{
				if (!InBreakMode)
					return new FrameAndThread { ThreadID = -1, FrameLevel = -1 };
				var parts = addIn.Dte2.Debugger.GetExpression("$FRAMEANDTHREAD", false, -1)?.Value?.Split(':');
				if (parts == null || parts.Length < 2)
					return new FrameAndThread { FrameLevel = -1, ThreadID = -1 };

				return new FrameAndThread { FrameLevel = int.Parse(parts[0]), ThreadID = int.Parse(parts[1]) };
			}
			catch
			{
				return new FrameAndThread { ThreadID = -1, FrameLevel = -1 };
			}
		}
	}

	public string ActiveProjectPath
	{
		get
		{
			return addIn.StartupProject?.FullName;
		}
	}

	public VisualGDB.Add_In.Tool_Windows.WPF.DockedProgressPresenterModel ProgressReporter
	{
		get
		{
			// Null when the session window, its control or its inner control does not exist.
			return addIn.gdbSessionWindow?.GetControl()?.InnerControl?.Progress;
		}
	}

	public void ActivateWatchVariable(string expression, int format = -1, ScalarVariableType scalarType = ScalarVariableType.Unknown)
	{
		addIn.visualWatchWindow.ActivateWithReason(VisualWatchActivationReason.WatchAdded, (VisualWatchToolControl w) => { w.Controller.AddVisualWatch(expression, format, scalarType); });
	}

	/// <summary>
	/// Errors from adding the watch are reported rather than thrown. On the main thread the window
	/// is activated directly; from any other thread the activation runs through AppHost.Invoke,
	/// where its errors are also reported.
	/// </summary>
	public void ActivateRealTimeWatch(RealtimeWatchRequest req)
	{
		Action<RealTimeWatchToolControl> toolControlCallback = delegate (RealTimeWatchToolControl w)
		{
			try
			{
				w.AddExplicitWatch(req);
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(ex);
			}
		};

		if (IsThisMainThread)
			addIn.RealTimeWatchWindow.ActivateWithReason(RealTimeWatchActivationReason.WatchAdded, toolControlCallback);
		else
			AppHost.Invoke<int>(delegate
			{
				try
				{
					addIn.RealTimeWatchWindow.ActivateWithReason(RealTimeWatchActivationReason.WatchAdded, toolControlCallback);
				}
				catch (Exception ex)
				{
					ErrorReporter.ReportException(ex);
				}
				return 0;
			});
	}

	/// <summary>
	/// The address is formatted as "0x" plus at least eight hex digits, so 0x1234 becomes
	/// "0x00001234", and passed as the Data argument of Breakpoints.Add with a count of 1. While
	/// the target runs, the breakpoint is added between Break and Go inside the engine's command
	/// scope; in any other mode it is added directly. Errors, including a missing session, are
	/// reported rather than thrown.
	/// </summary>
	public void AddMemoryBreakpoint(ulong address)
	{
		try
		{
			if (addIn.Dte2.Debugger.CurrentMode == dbgDebugMode.dbgRunMode)
			{
				var engine = debugSession.CurrentSession?.Engine;
				if (engine == null)
					throw new Exception("No GDB session is active");

				using (engine.GetSession().BeginCommandScope())
				{
					addIn.Dte2.Debugger.Break(true);
					addIn.Dte2.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", String.Format("0x{0:x8}", address), 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
					addIn.Dte2.Debugger.Go(false);
				}
			}
			else
			{
				addIn.Dte2.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", String.Format("0x{0:x8}", address), 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
			}
			ErrorReporter.ShowMessage("Breakpoint added. You can use the Breakpoints window to view it.");
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(ex);
		}
	}

	public IProjectWizard2 CreateWizardContext()
	{
		return new ProjectWizardBase(addIn, false);
	}

	public string[] GetOpenDocumentNames()
	{
		return addIn.Dte2.Documents.OfType<EnvDTE.Document>().Select(d => d.FullName).ToArray();
	}

	/// <summary>
	/// A null array is ignored; a path that fails to open is logged and the remaining paths are
	/// still opened.
	/// </summary>
	public void OpenDocuments(string[] paths)
	{
		if (paths != null)
			foreach (var p in paths)
				try
				{
					OpenDocument(p);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to open " + p);
				}
	}

	public void ActivateGdbSession(GDBSessionActivationReason? reason)
	{
		// With a reason the window is activated for it; without one it is only shown.
		if (reason != null)
			addIn.gdbSessionWindow.ActivateWithReason(reason.Value, null);
		else
			addIn.gdbSessionWindow.ShowWindow(null, true);
	}

	/// <summary>
	/// With activate, the IDE window of the given GUID is activated first. The returned scope
	/// registers itself with the pane, and disposing it removes the registration, which can hide
	/// the consolidated pane.
	/// </summary>
	public PaneScope BeginPaneScope(PaneKind kind, bool activate)
	{
		if (activate)
			addIn.Dte2.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")?.Activate();

		var pane = GetPaneForSourceType(kind) ?? throw new ArgumentException($"Could not get a pane for {kind}");
		return new OutputPaneScope(activate, pane);
	}

	public void ShowTerminal(RemoteHostSettings settings, RemoteHostSettingsSource workingDir, VisualGDBProjectSettings2 projSettings = null)
	{
		// The working directory choice decides what the terminal does: a directory source sets its
		// current directory, a command source starts the command in its working directory, and
		// anything else sets the root directory. Each path is translated through the host settings
		// first.
		addIn.smartTerminalWindow.ActivateWindow((ToolWindowHost<GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl> m) =>
		{
			var tw = m.InnerControl;
			if (tw != null)
			{
				if (workingDir is RemoteHostSettingsSource.WorkingDirectorySource directory)
					tw.CurrentDirectory = DocumentPathConverter.TranslatePath(settings, directory.Directory);
				else if (workingDir is RemoteHostSettingsSource.CommandSource command)
					tw.StartCommand(new GardaTec.Terminal.TerminalProcessRequest(command.GetCommandLine(), DocumentPathConverter.TranslatePath(settings, command.WorkingDirectory), null));
				else
					tw.CurrentDirectory = DocumentPathConverter.TranslatePath(settings, @"/");
			}
		}, ToolWindowActivationMode.EnsureVisible);
	}

	public IDisposable SuspendBreakpoints()
	{
		// Enabled breakpoints are disabled now and enabled again when the result is disposed.
		return new BreakpointSuspender(addIn);
	}

	/// <summary>
	/// Each case's callback stores the control it is given; if the callback has not run by the end
	/// of the switch, the result is null. An unknown kind also gives null. A result that is an
	/// IActivationProvider is replaced by its value.
	/// </summary>
	public object ShowToolWindow(ToolWindowKind window)
	{
		object toolControl = null;
		switch (window)
		{
			case ToolWindowKind.MemoryExplorer:
				addIn.MemoryExplorerWindow.ActivateWindow((MemoryExplorerToolControl w) => { toolControl = w.Controller; }, ToolWindowActivationMode.EnsureVisible);
				break;

			case ToolWindowKind.Chronometer:
				addIn.chronometerWindow.ActivateWindow((ChronometerToolControl w) => { toolControl = w; }, ToolWindowActivationMode.EnsureVisible);
				break;

			case ToolWindowKind.CoverageReports:
				addIn.CodeCoverageWindow.ActivateWindow((CoverageReportsToolControl w) => { toolControl = w; }, ToolWindowActivationMode.EnsureVisible);
				break;

			case ToolWindowKind.LiveTracing:
				addIn.liveTracingWindow.ActivateWindow((LiveTracingToolControl w) => { toolControl = w; }, ToolWindowActivationMode.EnsureVisible);
				break;

			case ToolWindowKind.LiveWatch:
				addIn.liveWatchWindow.ActivateWindow((LiveWatchToolControl w) => { toolControl = w; }, ToolWindowActivationMode.EnsureVisible);
				break;

			case ToolWindowKind.Disassembly:
				{
					// The disassembly window is made through reflection: the provider service is
					// found by GUID and its CreateDisassemblyWindow method returns the window
					// through its single out argument, which lands in args[0]. Each missing piece
					// throws.
					var disProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)addIn.Dte2).GetService(new Guid("C237820F-D3E3-41E5-836B-AD3E964E23AB")) ?? throw new Exception("Failed to locate the disassembly window provider");
					var method = disProvider.GetType().GetMethod("CreateDisassemblyWindow") ?? throw new Exception("Failed to locate the CreateDisassemblyWindow() method");
					object[] args = new object[1];
					method.Invoke(disProvider, args);
					var rv = new DisassemblyWindowWrapper(args[0] ?? throw new Exception("Failed to create the disassembly window"), this);
					rv.Show4();
					return rv;
				}

			case ToolWindowKind.CodeExplorer:
				addIn.codeExplorerWindow.ActivateWindow((CodeExplorerToolControl w) => { toolControl = w; }, ToolWindowActivationMode.EnsureVisible);
				break;

			case ToolWindowKind.SmartTerminal:
				addIn.smartTerminalWindow.ActivateWindow((ToolWindowHost<GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl> w) => { toolControl = w; }, ToolWindowActivationMode.EnsureVisible);
				break;
		}

		if (toolControl is IActivationProvider activationProvider)
			toolControl = activationProvider.GetValue();
		return toolControl;
	}

	/// <summary>
	/// An empty path throws. The result is null when the document is not open or its view is not a
	/// DocumentDataPane.
	/// </summary>
	public IDocumentEditor GetDocumentView(string filePath)
	{
		if (string.IsNullOrEmpty(filePath))
			throw new ArgumentException(nameof(filePath));

		IVsUIHierarchy hr;
		uint id;
		IVsWindowFrame wf;
		if (VsShellUtilities.IsDocumentOpen(new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)addIn.Dte2), filePath, Guid.Empty, out hr, out id, out wf) && wf != null)
		{
			wf.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var view);
			return (view as DocumentDataPane)?.GetEditorInterface<IDocumentEditor>();
		}

		return null;
	}

	/// <summary>
	/// Failures are logged, not thrown; a missing coverage window only logs a warning.
	/// </summary>
	public void ShowCoverageReport(string title, string filePath)
	{
		Diagnostics2.Log.Info("Loading " + title + "...");
		try
		{
			var wnd = addIn.CodeCoverageWindow.ActivateWindow((CoverageReportsToolControl w) =>
			{
				w.ShowReport(title, filePath);
			}, ToolWindowActivationMode.EnsureVisible);
			if (wnd == null)
				Diagnostics2.Log.Info("Warning: no coverage report tool window");
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to open " + title + ".");
		}
	}

	/// <summary>
	/// Does nothing outside break mode; the engine is prepared for an instruction step before the
	/// IDE steps.
	/// </summary>
	public void StepInto(GdbCompletionHost engine)
	{
		if (addIn.Dte2.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
			return;

		engine.PrepareInstructionStep();
		addIn.Dte2.Debugger.StepInto(true);
	}

	public void AddBreakpoint(CommandContext.BreakpointCommands.BreakpointRequest bp)
	{
		switch (bp.Kind)
		{
			case CommandContext.BreakpointCommands.BreakpointKind.LineOfCode:
				addIn.Dte2.Debugger.Breakpoints.Add("", bp.FilePath, (int)bp.LineNumber + 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				break;
			case CommandContext.BreakpointCommands.BreakpointKind.Function:
				addIn.Dte2.Debugger.Breakpoints.Add(bp.FunctionName, "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				break;
			default:
				throw new Exception("Unsupported breakpoint type");
		}
	}

	/// <summary>
	/// Only the first breakpoint whose file and FileLine both match is deleted; lineNumber is
	/// compared with FileLine as given.
	/// </summary>
	public void RemoveBreakpoint(string filePath, int lineNumber)
	{
		foreach (Breakpoint bp in addIn.Dte2.Debugger.Breakpoints)
			if (PathUtil.PathsEqual(bp.File, filePath) && bp.FileLine == lineNumber)
			{
				bp.Delete();
				break;
			}
	}

	public void OpenDeviceTerminal(DeviceTerminalSettings consoleSettings, VisualGDBProjectSettings2 ownerProject, string terminalName, TerminalProfile? options)
	{
		var bundle = new TerminalSettingsBundle(consoleSettings, ownerProject, terminalName, options);
		addIn.RawTerminalWindow.ActivateWindow((ToolWindowHost<GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl> w) => { w.InnerControl?.Initialize(bundle); }, ToolWindowActivationMode.EnsureVisible);
	}

	/// <summary>
	/// switched is set inside the scheduled action; if that action has not run when
	/// ScheduleControlAction returns, it is still false and the result is null. A non-null result
	/// reconnects the terminal when disposed.
	/// </summary>
	public IDisposable PauseTerminalSession(string connectionString)
	{
		bool switched = false;
		addIn.RawTerminalWindow.ScheduleControlAction((ToolWindowHost<GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl> w) =>
		{
			switched = w.InnerControl.InnerController?.Disconnect(connectionString) ?? false;
		});

		if (switched)
			return new TerminalSuspension(addIn);
		return null;
	}

	public void PurgeConfigurations(Predicate<string> filter)
	{
		SolutionConfigurationHelper.RemoveUnwantedPlatforms(addIn.Dte2, filter);
	}

	public void BuildSolution(Action onBuildFinished) => solutionInfo.BuildSolution(onBuildFinished);

	public bool AddSolutionPlatform(string platform, IEnumerable<string> configurations, bool replaceExisting)
	{
		return SolutionConfigurationHelper.TryAddSolutionConfiguration(addIn.Dte2, platform, configurations, replaceExisting);
	}

	public NotifyEngineThreadManager ThreadManager => threadManager;

	/// <summary>
	/// Decides from the brightness of the theme's text brush: luminance is (R+G+B)/765, so white
	/// text (255,255,255) gives 1.0 and a dark theme, black text gives 0. A value of exactly 0.5, a
	/// missing or non-solid brush, or any exception gives false.
	/// </summary>
	public static bool IsDarkTheme()
	{
		try
		{
			var col = System.Windows.Application.Current.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey) as System.Windows.Media.SolidColorBrush;
			var color = col?.Color;
			if (color != null)
			{
				double lum = (color.Value.R + color.Value.G + color.Value.B) / 765d;
				if (lum > 0.5)
					return true;
			}
		}
		catch
		{
		}

		return false;
	}

	public bool UseDarkTheme => IsDarkTheme();

	/// <summary>
	/// Runs the Tools.Options command with the page type's GUID as argument, which opens the dialog
	/// on that page. Unlisted page kinds throw.
	/// </summary>
	public void OpenOptionsPage(OptionsPageKind page)
	{
		CommandID cmd = new CommandID(VSConstants.GUID_VSStandardCommandSet97, (int)VSConstants.VSStd97CmdID.ToolsOptions);
		var ims = package.GetService<IMenuCommandService, MenuCommandService>();

		string guidToString;
		switch (page)
		{
			case OptionsPageKind.CppLanguageService: guidToString = typeof(VisualGDB.VSPackage.OptionsPages.CppLanguageService.CodeJumpsOptionsPage).GUID.ToString(); break;
			case OptionsPageKind.BuildLog: guidToString = typeof(AdvancedBuildLogOptionsPage).GUID.ToString(); break;
			case OptionsPageKind.Embedded: guidToString = typeof(EmbeddedOptionsPage).GUID.ToString(); break;
			default: throw new ArgumentException("page");
		}

		ims.GlobalInvoke(cmd, guidToString);
	}

	public void HandleNothing()
	{
	}

	/// <summary>
	/// A null path or a file that does not exist is skipped; the file is checked out only when
	/// source control manages it, and errors are logged.
	/// </summary>
	public void CheckOutFile(string filePath)
	{
		try
		{
			if (filePath == null)
				return;

			if (!File.Exists(filePath))
				return;

			if (addIn.Dte2.SourceControl.IsItemUnderSCC(filePath))
				addIn.Dte2.SourceControl.CheckOutItem(filePath);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to check out " + filePath);
		}
	}

	public IMemoryWindow ShowMemoryWindow(int memoryLocationWindowIndex)
	{
		// The current session is switched to hex mode. The memory accessor is null when there is
		// no session or engine.
		var rv = package.ShowAdvancedToolWindow<AdvancedMemoryToolControl, AdvancedMemoryToolWindow>(memoryLocationWindowIndex);
		var sw = debugSession?.CurrentSession;
		if (sw != null)
			sw.UseHexMode = true;
		rv.AttachMemoryAccessor(memoryLocationWindowIndex, debugSession.CurrentSession?.Engine?.GetMemoryAccessor());
		return rv;
	}

	/// <summary>
	/// Returns null when the dialog factory is missing or starting the dialog fails; disposing the
	/// result ends the dialog.
	/// </summary>
	public IProgressDialog StartWaitDialog(string title, string message, bool cancellable)
	{
		var factory = package.GetService<SVsThreadedWaitDialogFactory, IVsThreadedWaitDialogFactory>();
		if (factory == null)
			return null;

		IVsThreadedWaitDialog2 dlg;
		factory.CreateInstance(out dlg);
		if (ErrorHandler.Succeeded(dlg.StartWaitDialog(title, message, null, null, null, 0, cancellable, true)))
			return new WaitDialogProgress(dlg);
		return null;
	}

	public void SaveAllDocuments(SaveOptions options = SaveOptions.None)
	{
		// Documents are saved before any close, so CloseAll prompts only for documents changed in
		// between.
		addIn.Dte2.Documents.SaveAll();
		if ((options & SaveOptions.CloseAll) != 0)
			addIn.Dte2.Documents.CloseAll(vsSaveChanges.vsSaveChangesPrompt);
	}

	/// <summary>
	/// Returns false without running the action unless called on the main thread. The action runs
	/// on a new STA thread while this thread polls the dialog's cancel state every 100 ms. On
	/// cancel, onCancel runs, or without one the thread is aborted, and the wait ends without
	/// joining the worker. An exception stored by the worker is rethrown wrapped in
	/// TargetInvocationException; other failures give false. The dialog is ended in every case.
	/// </summary>
	public bool RunWithWaitDialog(ThreadStart action, string title, string label, bool show, ThreadStart onCancel)
	{
		Exception workerException = null;
		IVsThreadedWaitDialog2 winDlg = null;
		try
		{
			if (!IsThisMainThread)
				return false;

			package.GetService<SVsThreadedWaitDialogFactory, IVsThreadedWaitDialogFactory>().CreateInstance(out winDlg);

			winDlg.StartWaitDialog(title, label, null, null, null, 0, show, true);

			System.Threading.Thread th = new System.Threading.Thread(delegate () { try { action(); } catch (Exception ex) { workerException = ex; } });
			th.SetApartmentState(ApartmentState.STA);
			th.Start();
			// Join returns true once the worker finishes, which ends the loop normally.
			while (!th.Join(100))
			{
				winDlg.HasCanceled(out var canceled);
				if (canceled)
				{
					if (onCancel != null)
						onCancel();
					else
						th.Abort();
					break;
				}
			}

			if (workerException != null)
				throw new TargetInvocationException(workerException);
			return true;
		}
		catch
		{
			if (workerException != null)
				throw new TargetInvocationException(workerException);
			return false;
		}
		finally
		{
			try
			{
				if (winDlg != null)
				{
					winDlg.EndWaitDialog(out int canceled);
				}
			}
			catch
			{
			}
		}
	}

	public void ClearAndShowBuildPane()
	{
		buildPane?.ClearPane();
		buildPane?.ActivatePane();
	}

	internal void ShowOutputPanes(bool bActivate)
	{
		if (!bActivate)
		{
			generalPane?.HidePane();
			buildPane?.HidePane();
			gdbLogPane?.HidePane();
		}
		else
		{
			generalPane?.ActivatePane();
			buildPane?.ActivatePane();
			gdbLogPane?.ActivatePane();
		}
	}

	/// <summary>
	/// Disposed is raised before the source bar host is disposed, so its handlers still see the
	/// host.
	/// </summary>
	public void Dispose()
	{
		Disposed?.Invoke();
		ActionDisposable.DisposeAndClear(ref sourceBarHost);
	}

	public BuildEnvironment2 CreateCodeAnnotation(BuildLogContext request)
	{
		// The General pane scope is made without activation and handed to the configure step,
		// which owns it from then on.
		return addIn.projectLoadHandler.BeginConfigure(request, (OutputPaneScope)BeginPaneScope(PaneKind.General, false));
	}

	public void CloseCoverageReport()
	{
		addIn.CodeCoverageWindow.GetControl()?.Controller?.CloseActiveReport();
	}

	public void ShowXsctSession(XsctSession session, bool activate = false)
	{
		// Runs on the UI thread so the XSCT window can be shown and attached from any caller.
		AppHost.Invoke(() =>
		{
			addIn.xsctSessionWindow.ShowWindow((ToolWindowHost<VisualGDB.GUI.Portable.ToolWindows.XSCTSessionToolControl.ControllerImpl> w) => { w.InnerControl.AttachSession(session); }, activate);
		});
	}

	public void IgnoreEvent(object obj)
	{
	}

	public void ShowConsole()
	{
		addIn.advancedBuildLogWindow.ActivateWindow(null, ToolWindowActivationMode.EnsureVisible);
	}

	/// <summary>
	/// Comparing with false makes any missing link in the chain (no session, engine or GDB session)
	/// give false.
	/// </summary>
	public bool HasRunningGdbSession => debugSession.CurrentSession?.Engine?.GetSession()?.GdbExited == false;

	public ActivationService EnvironmentState => addIn.guiDispatcher;

	public bool CommandsEnabled => addIn.Package.CommandManager.IsSolutionOpen;

	public ThemeProviderBase FontsAndColorsSource => package.FontsAndColorsReader;

	public void ResetDebugSession()
	{
		addIn.toolCommands.Reset();
	}

	internal void EnableSourceBar()
	{
		// Read by each DocumentBinding when it refreshes, so bars attached afterwards go to the
		// floating window instead of the editor view.
		sourceBarHost.IsSourceBarEnabled = true;
	}

	public EditorTheme Theme()
	{
		return EditorThemeProvider.Default.LoadMemoryEditorTheme();
	}

	public void AddWatch(string expression)
	{
		addIn.Dte2.ExecuteCommand("Debug.AddWatch", expression);
	}

	public ISessionHandle GetEmptyHandle()
	{
		return null;
	}

	public AIEngine ProjectPropertiesSource => addIn.aiEngine;

	// The open solution as the program's actions reach it (AppHost.ActionRunner.ActiveSession):
	// the interface's members under the names that the actions call them by.

	void SettingsFileFilter.Run() => HandleNothing();

	/// <summary>
	/// The expansion mode is not used; the sink is a General pane scope, activated when asked.
	/// </summary>
	ILineSink SettingsFileFilter.CreateOutputSink(NodeExpansionMode expansion, bool activate) => (OutputPaneScope)BeginPaneScope(PaneKind.General, activate);

	/// <summary>
	/// No tool window of the package keeps a ToolWindowHostBase.
	/// </summary>
	ToolWindowHostBase SettingsFileFilter.ActiveHost => null;

	void SettingsFileFilter.OnBeforeSavingProfile(string path) => IgnoreEvent(path);

	/// <summary>
	/// A file under source control is checked out; the IDE does not ask further.
	/// </summary>
	System.Windows.Forms.DialogResult SettingsFileFilter.QueryEditFile(string path, System.Windows.Forms.IWin32Window owner)
	{
		CheckOutFile(path);
		return System.Windows.Forms.DialogResult.OK;
	}

	void SettingsFileFilter.OpenGDBSession(GDBSessionLaunchOptions options, bool withoutDebugging) => StartGdbSession(options, withoutDebugging);

	/// <summary>
	/// Null when there is no solution path or it is empty; otherwise the settings folder is the
	/// solution's directory.
	/// </summary>
	ISolutionSettings SettingsFileFilter.SolutionSettings => solutionInfo?.SolutionPath is string path && path != "" ? new SolutionFolderSettings(Path.GetDirectoryName(path)) : null;

	void SettingsFileFilter.SetStatus(string text) => SetStatusText(text);

	/// <summary>
	/// No project of the IDE keeps its settings in a file of its own that could be reloaded.
	/// </summary>
	ISettingsConnection SettingsFileFilter.TryGetConnection(string settingsFile) => null;

	/// <summary>
	/// Only a project that keeps its settings in its own project file (one that the package loads,
	/// such as a CMake project) is found by its settings file; a VC project keeps them in a
	/// .vgdbsettings file beside it.
	/// </summary>
	BuildTarget3 SettingsFileFilter.FindProject(string settingsFile)
	{
		var project = ProjectLocator.FindProjectByFullPath(addIn.Dte2, settingsFile);
		if (project == null)
			return null;
		var model = (project.Object as ProjectNode)?.BusinessObject;
		if (model != null)
			return new CMakeConfiguration2(model);
		return new BuildTarget3(project.FullName, VcProjectFactory.WrapProject(project.DTE.Solution, project));
	}

	/// <summary>
	/// A project already in the solution is open; another is added to it from its file, which
	/// makes the IDE load it.
	/// </summary>
	bool SettingsFileFilter.TryStartOpening(string projectFile)
	{
		if (ProjectLocator.FindProjectByFullPath(addIn.Dte2, projectFile) != null)
			return true;
		return addIn.Dte2.Solution.AddFromFile(projectFile, false) != null;
	}

	ISolutionManager SettingsFileFilter.ProjectManager => this;

	/// <summary>
	/// The configure step's log goes to the add-in's build logs, its lines also to the general
	/// output pane.
	/// </summary>
	BuildEnvironment2 SettingsFileFilter.OpenBuildLog(BuildLogContext context) => addIn.projectLoadHandler.BeginConfigure(context, (OutputPaneScope)BeginPaneScope(PaneKind.General, false));

	/// <summary>
	/// Each solution configuration becomes a DeviceInfo carrying its name and platform; with no
	/// solution info the result is empty.
	/// </summary>
	DeviceInfo[] SettingsFileFilter.SolutionConfigurations => (solutionInfo?.Configurations ?? new ConfigurationIdentifier[0]).Select(c => (DeviceInfo)new SolutionConfigurationName(c)).ToArray();

	SolutionConfigItem SettingsFileFilter.FindSolutionConfiguration(ConfigurationIdentifier key) => solutionInfo?.FindConfiguration(key);

	void SettingsFileFilter.UpdateSolutionConfigurations(string[] addedPlatforms, string[] addedConfigurations, string[] removedPlatforms, string[] removedConfigurations)
	{
		// The four arrays go on unchanged; CheckProjects' result is dropped.
		solutionInfo.CheckProjects(addedPlatforms, addedConfigurations, removedPlatforms, removedConfigurations);
	}

	/// <summary>
	/// The report's document window is closed without saving and, with reopen, opened again.
	/// </summary>
	void SettingsFileFilter.InvalidateProjectReports(string reportFile, bool reopen)
	{
		if (CloseDocument(reportFile, false) == CloseResult.Closed && reopen)
			OpenDocument(reportFile);
	}

	/// <summary>
	/// A relative path is taken from the solution's directory.
	/// </summary>
	void SettingsFileFilter.OpenSolutionRelativePath(string path, int line, int column, CsvOpenMode mode)
	{
		if (!Path.IsPathRooted(path) && solutionInfo != null)
			path = Path.Combine(solutionInfo.SolutionDirectory, path);
		OpenDocument(path, line, column);
	}

	/// <summary>
	/// Edit and ReadOnly read the file's lines (null when it does not exist); OpenInEditor and
	/// Default open it in the editor.
	/// </summary>
	CsvTable SettingsFileFilter.Open(string path, int line, int column, CsvOpenMode mode)
	{
		if (mode == CsvOpenMode.Edit || mode == CsvOpenMode.ReadOnly)
			return File.Exists(path) ? new CsvTable(path) : null;
		OpenDocument(path, line, column);
		return null;
	}

	object SettingsFileFilter.OpenToolWindow(ToolWindowKind kind) => ShowToolWindow(kind);

	/// <summary>
	/// Exposes a solution configuration key as a DeviceInfo; IsDebug is always null because the key
	/// does not say.
	/// </summary>
	private class SolutionConfigurationName : DeviceInfo
	{
		public SolutionConfigurationName(ConfigurationIdentifier key)
		{
			ImplicitConfigurationName = key.Name;
			ImplicitPlatformName = key.Platform;
		}

		public string ImplicitConfigurationName { get; }

		public string ImplicitPlatformName { get; }

		public bool? IsDebug => null;
	}

	private class SolutionFolderSettings : ISolutionSettings
	{
		public SolutionFolderSettings(string folder)
		{
			SolutionConfigurationFolder = folder;
		}

		public string SolutionConfigurationFolder { get; }
	}

	/// <summary>
	/// Buffers text written from any thread and sends it to the IDE pane on the UI timer. WriteText
	/// and FlushText share the lock on pendingText; FlushText copies and empties the buffer under
	/// the lock and calls the IDE outside it. scopes counts the open OutputPaneScope objects, which
	/// decide when the pane is activated and, with hideWhenUnused, hidden.
	/// </summary>
	private class OutputPane
	{
		private IVsOutputWindowPane pane;
		private readonly bool hideWhenUnused;
		private StringBuilder pendingText = new StringBuilder();
		private HashSet<OutputPaneScope> scopes = new HashSet<OutputPaneScope>();

		public OutputPane(IVsOutputWindowPane pane, bool hideWhenUnused)
		{
			this.pane = pane;
			this.hideWhenUnused = hideWhenUnused;
		}

		public void WriteText(string text, bool newLine)
		{
			lock (pendingText)
			{
				if (newLine)
					pendingText.AppendLine(text);
				else
					pendingText.Append(text);
			}
		}

		public void FlushText()
		{
			string text;
			lock (pendingText)
			{
				if (pendingText.Length == 0)
					return;
				text = pendingText.ToString();
				// Setting Length to 0 empties the builder while keeping its capacity for the next
				// writes.
				pendingText.Length = 0;
			}
			pane.OutputString(text);
		}

		public void ClearPane()
		{
			pane.Clear();
		}

		public void ActivatePane()
		{
			pane.Activate();
		}

		public void HidePane()
		{
			pane.Hide();
		}

		/// <summary>
		/// The pane is activated for its first scope or when the caller asks; for example, a second
		/// scope added with activate false leaves the pane as it is. Adding the same scope twice
		/// does not change the count.
		/// </summary>
		public void AddScope(OutputPaneScope scope, bool activate)
		{
			scopes.Add(scope);
			if (scopes.Count == 1 || activate)
				pane.Activate();
		}

		public void RemoveScope(OutputPaneScope scope)
		{
			scopes.Remove(scope);
			// The pane hides only when the last scope leaves and it was made with hideWhenUnused.
			if (scopes.Count == 0 && hideWhenUnused)
				pane.Hide();
		}
	}

	/// <summary>
	/// Shows bars supplied by IResultResolver providers next to editor documents. Each
	/// AttachDocument call adds a DocumentBindingSet; the document tracker's shown, hidden and
	/// saved events create, dispose and notify that set's per-frame DocumentBinding objects. A
	/// binding puts its bar either into one shared floating window or into the editor's text view.
	/// </summary>
	private class SourceBarHost : ComHelperBase, DocumentBarSource, IDisposable
	{
		private readonly DocumentTracker tracker;
		private AddIn addIn;
		private System.Windows.Window floatingWindow;
		private HashSet<DocumentBindingSet> bindingSets = new HashSet<DocumentBindingSet>();

		public event EventHandler ActiveDocumentChanged;

		public bool IsSourceBarEnabled { get; set; }

		public string CurrentFilePath
		{
			get
			{
				try
				{
					// The tracker's document wins; the DTE active document is the fallback, and
					// any exception gives null.
					string path = tracker.CurrentDocument?.Path.FullPath;
					if (path == null)
						path = addIn.Dte2.ActiveDocument?.FullName;
					return path;
				}
				catch
				{
					return null;
				}
			}
		}

		public SourceBarHost(VisualGDBPackageCommon package, AddIn addIn)
		{
			tracker = package.DocumentManager;
			this.addIn = addIn;
			tracker.DocumentWindowShown += OnDocumentWindowShown;
			tracker.DocumentWindowHidden += OnDocumentWindowHidden;
			tracker.DocumentSaved += OnDocumentSaved;
		}

		/// <summary>
		/// Only bindings of the saved document are told; an exception from one set is swallowed so
		/// the other sets are still notified.
		/// </summary>
		private void OnDocumentSaved(object sender, DocumentEventArgs e)
		{
			if (e.Document == null)
				return;

			foreach (var set in bindingSets)
			{
				try
				{
					if (set.ByDocument.TryGetValue(e.Document, out var bindings))
						foreach (var binding in bindings)
							binding.BindingElement?.OnDocumentSaved();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// The frame's binding is disposed and removed from both indexes of each set that has one;
		/// errors per set are swallowed.
		/// </summary>
		private void OnDocumentWindowHidden(object sender, WindowFrameNotification e)
		{
			foreach (var set in bindingSets)
			{
				try
				{
					if (set.ByFrame.TryGetValue(e.WindowFrame, out var binding))
					{
						binding.Dispose();
						set.ByFrame.Remove(e.WindowFrame);
						if (e.Document != null)
							DataExtensions.GetOrDefault(set.ByDocument, e.Document)?.Remove(binding);
					}
				}
				catch
				{
				}
			}
		}

		private void OnDocumentWindowShown(object sender, WindowFrameNotification e)
		{
			// Raised for every shown window, even one without a frame.
			ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
			if (e.WindowFrame != null)
			{
				foreach (var set in bindingSets)
				{
					// A frame that already has a binding in the set keeps it, so showing the same
					// frame again makes no duplicate.
					if (!set.ByFrame.ContainsKey(e.WindowFrame))
					{
						var binding = new DocumentBindingSet.DocumentBinding(e.WindowFrame, set, this);
						set.ByFrame[e.WindowFrame] = binding;
						if (e.Document != null)
							DataExtensions.GetOrInsertNew(set.ByDocument, e.Document).Add(binding);
					}
				}
			}
		}

		public void Dispose()
		{
			tracker.DocumentWindowShown -= OnDocumentWindowShown;
			tracker.DocumentWindowHidden -= OnDocumentWindowHidden;
			tracker.DocumentSaved -= OnDocumentSaved;
		}

		/// <summary>
		/// Only one floating window exists at a time, so an earlier one is closed first. Topmost is
		/// set after Show. Disposing the result closes the window unless a later one replaced it.
		/// </summary>
		private IDisposable ShowInFloatingWindow(System.Windows.FrameworkElement element)
		{
			// Any earlier floating window is closed first, so at most one exists.
			Action close = CloseFloatingWindow;
			close();
			floatingWindow = new System.Windows.Window { Width = 800, Height = 70, Title = "Top source bar host" };
			System.Windows.Automation.AutomationProperties.SetAutomationId(floatingWindow, "TopSourceBarHost");
			floatingWindow.Show();
			floatingWindow.Topmost = true;
			floatingWindow.Content = element;
			var shown = floatingWindow;
			// The captured window lets an older result's Dispose leave a newer window open.
			return new ActionDisposable(() => { if (floatingWindow == shown) close(); });
		}

		/// <summary>
		/// The set is registered at once, so windows shown later get bindings; the active frame's
		/// binding is made on the UI thread. The Contains check skips that step when the returned
		/// set was disposed before the invoke ran. Disposing the result removes the set and its
		/// bindings.
		/// </summary>
		public IDisposable AttachDocument(IResultResolver provider)
		{
			var set = new DocumentBindingSet(this, provider);
			bindingSets.Add(set);
			AppHost.Invoke(() =>
			{
				var frame = tracker.ActiveWindowFrame;
				if (frame != null)
				{
					var document = tracker.CurrentDocument;
					if (document != null && bindingSets.Contains(set) && !set.ByFrame.ContainsKey(frame))
					{
						var binding = new DocumentBindingSet.DocumentBinding(frame, set, this);
						set.ByFrame[frame] = binding;
						DataExtensions.GetOrInsertNew(set.ByDocument, document).Add(binding);
					}
				}
			});
			return set;
		}

		private void CloseFloatingWindow()
		{
			try
			{
				floatingWindow?.Close();
				floatingWindow = null;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Indexes one provider's bindings two ways: ByFrame holds at most one binding per window
		/// frame, and ByDocument lists the bindings of each document for save notifications.
		/// </summary>
		private class DocumentBindingSet : IDisposable
		{
			private SourceBarHost host;
			public readonly IResultResolver Provider;
			public Dictionary<IVsWindowFrame, DocumentBinding> ByFrame = new Dictionary<IVsWindowFrame, DocumentBinding>();
			public Dictionary<DocumentBase, List<DocumentBinding>> ByDocument = new Dictionary<DocumentBase, List<DocumentBinding>>();

			public DocumentBindingSet(SourceBarHost host, IResultResolver provider)
			{
				this.host = host;
				Provider = provider;
			}

			/// <summary>
			/// Disposes every binding and unregisters the set from its host, so later document
			/// events no longer reach it.
			/// </summary>
			public void Dispose()
			{
				foreach (var binding in ByFrame.Values)
					binding.Dispose();
				ByFrame.Clear();
				ByDocument.Clear();
				host.bindingSets.Remove(this);
			}

			/// <summary>
			/// Holds the bar that the provider supplies for one frame and keeps its attachment in
			/// step. filePath is read from the host's current document when the binding is made and
			/// does not change afterwards. A provider that is a SuggestionProviderBase makes the
			/// binding refresh on every SuggestionChanged.
			/// </summary>
			public class DocumentBinding : IDisposable
			{
				private IDocumentView sourceBar;
				private readonly string filePath;
				private readonly DocumentBindingSet set;
				private readonly IVsWindowFrame frame;
				private readonly SourceBarHost host;
				private IDisposable attachment;

				public Exception BindingError { get; private set; }

				public IDocumentView BindingElement => sourceBar;

				public DocumentBinding(IVsWindowFrame frame, DocumentBindingSet set, SourceBarHost host)
				{
					filePath = host.CurrentFilePath;
					this.set = set;
					this.frame = frame;
					this.host = host;
					if (set.Provider is SuggestionProviderBase notifier)
						notifier.SuggestionChanged += OnProviderChanged;
					Refresh();
				}

				/// <summary>
				/// When the provider returns the same bar object, nothing changes. Otherwise the
				/// old attachment and bar are disposed, and a non-null new bar goes to the floating
				/// window when the source bar is enabled, else onto the frame's text view through
				/// its adornment host. Any exception is kept in BindingError instead of being
				/// thrown.
				/// </summary>
				private void Refresh()
				{
					try
					{
						var newBar = set.Provider.LookupItem(filePath);
						if (ReferenceEquals(newBar, sourceBar))
							return;

						Detach();
						sourceBar = newBar;
						if (BindingElement != null)
						{
							if (host.IsSourceBarEnabled)
								attachment = host.ShowInFloatingWindow(BindingElement.Element);
							else
							{
								var view = VsShellUtilities.GetTextView(frame);
								if (view != null)
								{
									var adornmentHost = VisualGdbLanguageService.GetHostedView(view);
									if (adornmentHost != null)
										attachment = adornmentHost.AttachWpfBar(BindingElement.Element, BindingElement.AttachToBack);
								}
							}
						}
					}
					catch (Exception ex)
					{
						BindingError = ex;
					}
				}

				/// <summary>
				/// Disposes and clears both the attachment and the bar itself, so a replaced bar is
				/// not reused.
				/// </summary>
				private void Detach()
				{
					ActionDisposable.DisposeAndClear(ref attachment);
					ActionDisposable.DisposeAndClear(ref sourceBar);
				}

				public void Dispose()
				{
					// Unsubscribing first stops provider changes from refreshing a binding that is
					// being torn down.
					if (set.Provider is SuggestionProviderBase notifier)
						notifier.SuggestionChanged -= OnProviderChanged;
					Detach();
				}

				private void OnProviderChanged(object sender, EventArgs e)
				{
					Refresh();
				}
			}
		}
	}

	/// <summary>
	/// Adapts a threaded wait dialog to IProgressDialog; Dispose ends the dialog.
	/// </summary>
	private class WaitDialogProgress : IProgressDialog, IDisposable
	{
		private IVsThreadedWaitDialog2 dialog;

		public WaitDialogProgress(IVsThreadedWaitDialog2 dialog)
		{
			this.dialog = dialog;
		}

		public void Dispose()
		{
			dialog.EndWaitDialog(out int canceled);
		}

		public void ReportProgress(string message, string progressText, double progress)
		{
			bool canceled;
			// A fraction in thousandths: progress 0.25 is shown as 250 of 1000. NaN or a negative
			// value sends 0 of 0 instead of a fraction.
			if (double.IsNaN(progress) || progress < 0)
				dialog.UpdateProgress(message, progressText, null, 0, 0, false, out canceled);
			else
				dialog.UpdateProgress(message, progressText, null, (int)(progress * 1000), 1000, false, out canceled);
		}
	}

	/// <summary>
	/// Lists the projects of a solution with solution folders flattened. Each top-level project
	/// goes through ExpandProject, which drops one project kind, descends into the sub-projects of
	/// another, and yields everything else as is.
	/// </summary>
	public class ProjectEnumerator
	{
		private DTE dte;

		public ProjectEnumerator(DTE dte)
		{
			this.dte = dte;
		}

		private IEnumerable<Project> ExpandProject(Project project)
		{
			// Projects of this kind are left out together with anything under them.
			if (project.Kind.Equals("{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}"))
				yield break;

			// Any project that is not of this kind is yielded as is; one of this kind is expanded
			// into the projects held by its items, at any depth.
			if (!project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
			{
				yield return project;
				yield break;
			}

			foreach (EnvDTE.ProjectItem item in project.ProjectItems)
			{
				if (!(item.Object is Project))
					continue;

				Project subProject = null;
				try
				{
					// An item whose object cannot be read as a project is skipped.
					subProject = (Project)item.Object;
				}
				catch
				{
				}

				if (subProject == null)
					continue;

				foreach (var nested in ExpandProject(subProject))
					yield return nested;
			}
		}

		public IEnumerable<Project> Projects
		{
			get
			{
				int count = dte.Solution.Projects.Count;
				// Solution.Projects is one-based, so index i reads Item(i + 1); a project that
				// fails to load is skipped.
				for (int i = 0; i < count; i++)
				{
					Project project = null;
					try
					{
						project = dte.Solution.Projects.Item(i + 1);
					}
					catch
					{
					}

					if (project == null)
						continue;

					foreach (var p in ExpandProject(project))
						yield return p;
				}
			}
		}
	}

	/// <summary>
	/// Reads and edits the text buffer behind an editor view with zero-based line numbers.
	/// </summary>
	private class TextViewDocument : TextViewAccess
	{
		private IVsTextView view;
		private readonly IVsTextLines lines;

		public TextViewDocument(IVsTextView view)
		{
			this.view = view;
			this.view.GetBuffer(out lines);
		}

		public string GetText()
		{
			// Lines are always joined with CRLF, whatever endings the buffer uses.
			return string.Join("\r\n", VsTextExtensions.ReadAllLines(lines));
		}

		public string[] GetLines()
		{
			return VsTextExtensions.ReadAllLines(lines);
		}

		public string GetLine(int line)
		{
			int length;
			ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out length));
			string text;
			ErrorHandler.ThrowOnFailure(lines.GetLineText(line, 0, line, length, out text));
			return text;
		}

		public void SetLine(int line, string text)
		{
			// Inserts the text as a new line at that index.
			TextLinesExtensions.InsertLines(lines, line, new string[] { text }, 0, null);
		}

		public void ReplaceLine(int line, string text)
		{
			int length;
			ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out length));
			// The start and end are both the line's end, so the text is appended: "abc" with text
			// "d" becomes "abcd".
			var end = new SourceCoordinates(line, length);
			VsTextExtensions.ReplaceText(lines, end, end, text);
		}

		public void InsertLine(int line, string text)
		{
			int length;
			ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out length));
			// Replaces the line's whole content from column 0 to its end, keeping its line break.
			VsTextExtensions.ReplaceText(lines, new SourceCoordinates(line, 0), new SourceCoordinates(line, length), text);
		}

		public void ReplaceLines(int firstLine, int count, string[] newLines)
		{
			string lineEnding = TextLinesExtensions.GetLineEnding(lines, firstLine) ?? "\r\n";
			int length;
			ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(firstLine + count - 1, out length));
			VsTextExtensions.ReplaceText(lines, new SourceCoordinates(firstLine, 0), new SourceCoordinates(firstLine + count - 1, length), string.Join(lineEnding, newLines));
		}

		/// <summary>
		/// Throws when the buffer cannot save as document data.
		/// </summary>
		public void SaveText()
		{
			(lines as IVsPersistDocData ?? throw new Exception("Failed to save open document")).SaveDocData(VSSAVEFLAGS.VSSAVE_Save, out string newPath, out int canceled);
		}
	}

	private class SolutionConfigEntry : SolutionConfigItem
	{
		private SolutionConfiguration configuration;

		/// <summary>
		/// The platform is null for a configuration that is not a SolutionConfiguration2.
		/// </summary>
		public ConfigurationIdentifier Key => new ConfigurationIdentifier(configuration.Name, (configuration as SolutionConfiguration2)?.PlatformName);

		public SolutionConfigEntry(SolutionConfiguration configuration)
		{
			this.configuration = configuration;
		}

		public void Remove2()
		{
			configuration.Delete();
		}

		public void Activate2()
		{
			configuration.Activate();
		}
	}

	/// <summary>
	/// Marks a pane as in use from construction until Dispose, which may hide it. WriteLine only
	/// buffers text and works from any thread, while activation and removal run on the UI thread.
	/// OnFinished disposes the scope.
	/// </summary>
	private class OutputPaneScope : PaneScope, ILineSink, IDisposable
	{
		private readonly OutputPane pane;

		public OutputPaneScope(bool activate, OutputPane pane)
		{
			this.pane = pane;
			this.pane.AddScope(this, activate);
		}

		public void Show3()
		{
			AppHost.Invoke(() => pane.ActivatePane());
		}

		public void Dispose()
		{
			AppHost.Invoke(() => pane.RemoveScope(this));
		}

		public void WriteLine(string text)
		{
			pane.WriteText(text, true);
		}

		void ILineSink.WriteMessage(string line) => WriteLine(line);

		void ILineSink.OnFinished() => Dispose();
	}

	/// <summary>
	/// Disables every enabled breakpoint on the UI thread and keeps the list, so Dispose re-enables
	/// only those and leaves the ones disabled before untouched. The disposed flag makes the
	/// disabling step do nothing if restoring has already run; errors in either step are swallowed.
	/// </summary>
	private class BreakpointSuspender : IDisposable
	{
		private List<Breakpoint> suspendedBreakpoints;
		private bool disposed;

		public BreakpointSuspender(AddIn addIn)
		{
			suspendedBreakpoints = new List<Breakpoint>();
			AppHost.Invoke(() =>
			{
				if (disposed)
					return;
				try
				{
					foreach (Breakpoint bp in addIn.Dte2.Debugger.Breakpoints)
					{
						if (bp.Enabled)
						{
							suspendedBreakpoints.Add(bp);
							bp.Enabled = false;
						}
					}
				}
				catch
				{
				}
			});
		}

		public void Dispose()
		{
			AppHost.Invoke(RestoreBreakpoints);
		}

		private void RestoreBreakpoints()
		{
			disposed = true;
			foreach (var bp in suspendedBreakpoints)
			{
				try
				{
					bp.Enabled = true;
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Drives a disassembly window object through reflection. The owner's current session is
	/// required at construction and it throws without one.
	/// </summary>
	private class DisassemblyWindowWrapper : DisassemblyWindowBase
	{
		private AddIn addIn;
		private object window;
		private readonly SessionAdapter session;

		private bool IsWindowVisible()
		{
			foreach (EnvDTE.Window wnd in addIn.Dte2.Windows)
				if (wnd.ObjectKind == "{CF577B8C-4134-11D2-83E5-00C04F9902C1}" && wnd.Visible)
					return true;
			return false;
		}

		public DisassemblyWindowWrapper(object window, DebugIntegration owner)
		{
			addIn = owner.addIn;
			this.window = window;
			session = owner.debugSession.CurrentSession ?? throw new Exception("Unable to locate the current session wrapper");
		}

		public void Show4()
		{
			// Nothing is shown while any IDE window of that object kind is visible.
			if (IsWindowVisible())
				return;

			(window.GetType().GetMethod("Show", new Type[] { typeof(int), typeof(int) }) ?? throw new Exception("Failed to find the Show() method")).Invoke(window, new object[] { 1, 0 });
		}

		/// <summary>
		/// FindCodeContext is given a one-element array of its second parameter's element type; a
		/// result of 0 means no match, and then nothing is shown.
		/// </summary>
		public void ShowAddress(ulong address)
		{
			var context = new CodeContext(session, address, null, null, default(DefaultMarker));
			var findMethod = window.GetType().GetMethod("FindCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method");
			Array results = Array.CreateInstance(findMethod.GetParameters()[1].ParameterType.GetElementType(), 1);
			object[] args = new object[] { context, results, 1, 0 };
			if ((int)findMethod.Invoke(window, args) == 0)
				return;

			(window.GetType().GetMethod("ShowCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method")).Invoke(window, new object[] { context, 1 });
		}
	}

	/// <summary>
	/// Reconnects the raw terminal on the UI thread when disposed.
	/// </summary>
	private class TerminalSuspension : IDisposable
	{
		private AddIn addIn;

		public TerminalSuspension(AddIn addIn)
		{
			this.addIn = addIn;
		}

		public void Dispose()
		{
			AppHost.Invoke(Reconnect);
		}

		private void Reconnect()
		{
			addIn.RawTerminalWindow.ActivateWithReason(GardaTec.Terminal.LowLevel.RawTerminalActivationReason.Reconnect, (ToolWindowHost<GardaTec.Terminal.LowLevel.LowLevelTerminalToolControl.ModelImpl> w) => { w.InnerControl.InnerController.Reconnect(true, 0); });
		}
	}

	/// <summary>
	/// Toggles the IDE's modeless state as the GUI service's top-level windows come and go. When a
	/// top-level window is shown on the main thread and the shell is not modal, EnableModeless(0)
	/// is called and remembered; when the top-level window becomes null, RestoreModeless undoes it.
	/// Dialog owners are taken from the shell.
	/// </summary>
	private class ModelessModeHandler
	{
		private const int ShellIsModalPropertyId = -9058;

		private readonly DebugIntegration owner;
		private readonly IVsUIShell uiShell;
		private readonly IVsShell shell;
		private bool modelessDisabled;

		public ModelessModeHandler(DebugIntegration owner)
		{
			this.owner = owner;
			uiShell = owner.package.GetService<SVsUIShell, IVsUIShell>();
			shell = owner.package.GetService<SVsShell, IVsShell>();
			if (AppHost.GUIService is Dravidor.GUI.WPF.GUIService guiService)
				guiService.LocateMainApplicationWindow += OnLocateMainApplicationWindow;
			AppHost.GUIService.OutputDebugLine += Diagnostics2.Log.Info;
			AppHost.GUIService.OutputExceptionLog += Diagnostics2.Log.Error;
			AppHost.GUIService.TopLevelWindowChanged += OnTopLevelWindowChanged;
		}

		private bool IsShellModal()
		{
			object value;
			// True only when reading the property succeeds and its value is not zero.
			return ErrorHandler.Succeeded(shell.GetProperty(ShellIsModalPropertyId, out value)) && Convert.ToInt32(value) != 0;
		}

		private void OnTopLevelWindowChanged(object sender, TopLevelWindowChangedEventArgs e)
		{
			// Calls from other threads are ignored, since the shell is used only from the main
			// thread.
			if (!owner.IsThisMainThread)
				return;

			if (e.TopLevelWindow != null && e.Operation == WindowOperation.WindowShown && !modelessDisabled)
			{
				if (!IsShellModal())
				{
					(AppHost.GUIService as Dravidor.GUI.WPF.GUIService)?.LogWindowRelatedLine("Modeless mode ON");
					uiShell.EnableModeless(0);
					modelessDisabled = true;
				}
			}
			else if (e.TopLevelWindow == null && modelessDisabled)
			{
				(AppHost.GUIService as Dravidor.GUI.WPF.GUIService)?.LogWindowRelatedLine("Modeless mode OFF");
				RestoreModeless();
			}
		}

		private void RestoreModeless()
		{
			// Enables modeless again up to five times, stopping as soon as the shell reports that
			// it is not modal.
			for (int i = 0; i < 5; i++)
			{
				uiShell.EnableModeless(1);
				modelessDisabled = false;
				if (!IsShellModal())
					return;
			}
		}

		private void OnLocateMainApplicationWindow(object sender, LocateMainApplicationWindowEventArgs e)
		{
			if (owner.IsThisMainThread)
				uiShell.GetDialogOwnerHwnd(out e.Window);
		}
	}

	private partial class BuildProgressTracker
	{
		/// <summary>
		/// The callback given to BuildSolution; the tracker is attached before the build starts and
		/// detached if starting it throws.
		/// </summary>
		private Action onBuildFinished;
		private DTE dte;
		private BuildEvents buildEvents;

		public BuildProgressTracker(DTE dte, Action onBuildFinished)
		{
			this.dte = dte;
			this.onBuildFinished = onBuildFinished;
		}
	}

	/// <summary>
	/// Answers solution questions from the DTE solution of its owner's add-in.
	/// </summary>
	private class SolutionAccessor : SolutionInfoSource
	{
		private DebugIntegration owner;

		private AddIn Host => owner.addIn;

		public SolutionAccessor(DebugIntegration owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// With skipProjectsExcludedFromBuild, projects whose context in the active solution
		/// configuration is not built are left out, matched by name against UniqueName. Errors
		/// while reading contexts are swallowed, which can leave some projects unexcluded; a
		/// project that fails to wrap is skipped. Results are produced lazily.
		/// </summary>
		public IEnumerable<IProjectInfo> EnumerateProjects(bool skipProjectsExcludedFromBuild = false)
		{
			HashSet<string> excludedProjects = null;
			try
			{
				if (skipProjectsExcludedFromBuild)
				{
					excludedProjects = new HashSet<string>();
					foreach (SolutionContext context in Host.Dte2.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts)
					{
						try
						{
							if (!context.ShouldBuild)
								excludedProjects.Add(context.ProjectName);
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

			foreach (Project project in new ProjectEnumerator(Host.Dte2).Projects)
			{
				IProjectInfo info = null;
				try
				{
					if (excludedProjects?.Contains(project.UniqueName) == true)
						continue;
					info = new AddIn.EnvProjectWrapper(Host, project);
				}
				catch
				{
				}

				if (info == null)
					continue;

				yield return info;
			}
		}

		public string SolutionDirectory => Path.GetDirectoryName(Host.Dte2.Solution.FullName);

		public string SolutionPath => Host.Dte2.Solution.FullName;

		/// <summary>
		/// Every solution configuration as a name and platform pair.
		/// </summary>
		public ConfigurationIdentifier[] Configurations => Host.Dte2.Solution.SolutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>().Select(c => new ConfigurationIdentifier(c.Name, c.PlatformName)).ToArray();

		/// <summary>
		/// A key with both parts null gives the active configuration. A null platform matches the
		/// first configuration with that name on any platform, so Name "Debug" with no platform
		/// gives whichever Debug is listed first. Any exception gives null.
		/// </summary>
		public SolutionConfigItem FindConfiguration(ConfigurationIdentifier key)
		{
			try
			{
				if (key.Platform == null && key.Name == null)
					return new SolutionConfigEntry(Host.Dte2.Solution.SolutionBuild.ActiveConfiguration);

				var match = Host.Dte2.Solution.SolutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>().FirstOrDefault(c => c.Name == key.Name && (key.Platform == null || c.PlatformName == key.Platform));
				if (match == null)
					return null;
				return new SolutionConfigEntry(match);
			}
			catch
			{
				return null;
			}
		}

		public void ConfigureProject(ConfigurationIdentifier key, IProjectInfo project, bool flag, out bool changed)
		{
			SolutionConfigurationHelper.ApplySolutionConfiguration(Host.Dte2.Solution, project, key.Name, key.Platform, flag, out changed);
		}

		/// <summary>
		/// After the wizard step, with activate, the configuration that has the active
		/// configuration's name and the given platform is activated; when none matches, nothing
		/// changes.
		/// </summary>
		public void ActivateConfiguration(string platform, IEnumerable<string> configurations, bool activate)
		{
			new ProjectWizardBase(Host, false).RunWizardStep(platform, configurations);
			if (activate)
			{
				DTE dte = Host.Dte2;
				string activeName = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
				foreach (SolutionConfiguration2 cfg in dte.Solution.SolutionBuild.SolutionConfigurations)
				{
					if (cfg.Name == activeName && cfg.PlatformName == platform)
					{
						cfg.Activate();
						return;
					}
				}
			}
		}

		public CMakeProjectModel FindProject(string path)
		{
			// Paths are compared in full and lower-cased, so case differences still match; a
			// project that is not found is added to the solution from its file.
			string fullPath = Path.GetFullPath(path).ToLower();
			Project project = null;
			try
			{
				project = new ProjectEnumerator(Host.Dte2).Projects.FirstOrDefault(p => { try { return Path.GetFullPath(p.FullName).ToLower() == fullPath; } catch { return false; } });
			}
			catch
			{
			}

			if (project == null)
				project = Host.Dte2.Solution.AddFromFile(path, false);

			// Null when the project's object is not a ProjectNode.
			return (project.Object as ProjectNode)?.BusinessObject;
		}

		/// <summary>
		/// Build(false) returns without waiting, so the tracker reports the end of the build; it is
		/// detached only when starting the build throws.
		/// </summary>
		public void BuildSolution(Action onBuildFinished)
		{
			Host.Dte2.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")?.Activate();
			var tracker = new BuildProgressTracker(Host.Dte2, onBuildFinished);
			tracker.Attach();
			try
			{
				Host.Dte2.Solution.SolutionBuild.Build(false);
			}
			catch
			{
				tracker.Detach();
				throw;
			}
		}

		public bool CheckProjects(string[] first, string[] second, string[] third, string[] fourth)
		{
			return SolutionConfigurationHelper.ModifySolutionAndReopen(Host.Dte2, first, second, third, fourth, false, null);
		}
	}
}
