/*
 * Connects debugger and analysis services to the Visual Studio IDE. Most members forward to DTE
 * automation, shell services or tool-window bindings held by commandSet. Output goes through
 * OutputPaneWriter instances that buffer text and are all flushed by OnTimer. The OnBreak,
 * OnDebugExited and OnBreakpoints handlers update IsDebugging and raise DebugStarted or
 * DebugBroken. Many members read sessionHolder.Session, which may be null, and then either return
 * early or pass null on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using GardaTec.Search;
using AlviVia;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.VSPackage;
using VisualGDB.VSPackage.OptionsPages;
using VisualGDBExtensibility.LiveWatch;

internal partial class DebuggerBridge : ComponentBase, IDisposable
{
	readonly IdeCommandSet commandSet;
	readonly VisualGDBPackageCommon mPackage;
	readonly IVsStatusbar statusBar;
	readonly HostSettings hostSettings;
	readonly OptionsStore optionsStore;
	internal readonly EnvDTE.DebuggerEvents debuggerEvents;

	/// <summary>
	/// Writers for the IDE output panes. Any of them may be null when its pane does not exist,
	/// which is why they are called with null-conditional operators.
	/// </summary>
	readonly OutputPaneWriter vsmOut, commonOut, cmOut, coOut, soOut;
	const string VSM_GUID = "6F356DF9-4E17-4144-BAF6-55B79A50F117";
	const string CM_GUID = "E71A099F-655D-41AB-B052-7B7030935CFA";
	const string CO_GUID = "946793FC-9735-4CCB-BE80-8D979DFB9BB3";
	const string COMMON_GUID = "52A2C266-5D62-4F14-88E9-6D135A54812E";

	public readonly DebugSessionHandler sessionHolder;
	readonly ISolutionSource solutionSource;
	SessionState sessionState;
	bool busy;
	DispatcherTimer flushTimer;
	TopSourceBar topSourceBar;
	/// <summary>
	/// Every writer created by GetPaneReader; each one is flushed on every timer tick.
	/// </summary>
	List<OutputPaneWriter> _outputPanes;
	bool _debugging = false;
	uint _progressCookie;
	readonly WindowManager windowManager;

	public bool IsUiThread { get { return mPackage.IsThisMainThread; } }

	public ISolutionSource SolutionSource { get { return solutionSource; } }

	public SessionState SessionStateStore { get { return sessionState; } }

	/// <summary>
	/// Only Debug and Community map to a writer. Other kinds give null, which GetOutputPane turns
	/// into an ArgumentException.
	/// </summary>
	OutputPaneWriter FindPaneWriter(OutputPaneKind kind)
	{
		switch (kind)
		{
			case OutputPaneKind.Debug: return vsmOut;
			case OutputPaneKind.Community: return soOut;
			default: return null;
		}
	}

	public ITopSourceBar TopSourceBarView { get { return topSourceBar; } }

	void OnTimer(object sender, EventArgs e)
	{
		foreach (var op in _outputPanes)
			op.Flush();
	}

	/// <summary>
	/// Returns null if no pane with that GUID exists. Otherwise it registers the writer so that
	/// OnTimer flushes it.
	/// </summary>
	OutputPaneWriter GetPaneReader(IVsOutputWindow w, Guid id, bool flushAndForget = false)
	{
		IVsOutputWindowPane p;
		w.GetPane(ref id, out p);
		if (p == null)
			return null;
		var r = new OutputPaneWriter(p, flushAndForget);
		_outputPanes.Add(r);
		return r;
	}

	/// <summary>
	/// Only the Community and Common targets are written; other targets are dropped silently.
	/// </summary>
	internal void WriteToPane(OutputTarget target, string msg, bool newLine)
	{
		switch (target)
		{
			case OutputTarget.Community:
				cmOut?.Write(msg, newLine);
				return;
			case OutputTarget.Common:
				coOut?.Write(msg, newLine);
				return;
		}
	}

	/// <summary>
	/// These handlers keep _debugging in step with the DTE debugger. OnBreak sets it and raises
	/// DebugStarted, OnDebugExited clears it and raises DebugBroken, and OnBreakpoints only clears
	/// it.
	/// </summary>
	void OnBreakpoints(EnvDTE.dbgEventReason Reason)
	{
		_debugging = false;
	}

	void OnDebugExited(EnvDTE.dbgEventReason Reason)
	{
		_debugging = false;
		DebugBroken?.Invoke();
	}

	void OnBreak(EnvDTE.dbgEventReason Reason, ref EnvDTE.dbgExecutionAction ExecutionAction)
	{
		_debugging = true;
		DebugStarted?.Invoke();
	}

	public string CurrentFunctionName => commandSet.Dte2.Debugger.CurrentStackFrame.FunctionName;

	public event ThreadStart DisposeRequested;
	public event ThreadStart DebugStarted;
	public event ThreadStart DebugBroken;

	public bool IsDebugging
	{
		get => _debugging;
		private set => _debugging = value;
	}

	/// <summary>
	/// Writes the current value back to itself, so the value stays the same and only the setter is
	/// invoked.
	/// </summary>
	public void RefreshHexDisplayMode()
	{
		var d = commandSet.Dte2.Debugger;
		d.HexDisplayMode = d.HexDisplayMode;
	}

	public void ExecuteCommand2(string command, string args)
	{
		commandSet.Dte2.ExecuteCommand(command, args);
	}

	/// <summary>
	/// Acts only in break mode with a live session. PreferredDefine holds the override only for the
	/// Go call. The finally block clears it even if Go throws; with asynchronous set, it is cleared
	/// as soon as Go returns.
	/// </summary>
	public void GoWithPreprocessorOverride(string extraPragma, bool asynchronous)
	{
		if (sessionHolder.Session == null)
			return;
		if (commandSet.Dte2.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgBreakMode)
			return;
		try
		{
			sessionHolder.Session.DebugSession.PreferredDefine = extraPragma;
			commandSet.Dte2.Debugger.Go(asynchronous);
		}
		finally
		{
			sessionHolder.Session.DebugSession.PreferredDefine = null;
		}
	}

	public string EvaluatePreprocessed(string expr)
	{
		// Sends the expression with the $PREPROCESS: prefix to the debugger's expression
		// evaluator. It returns the value text, or null when no expression object comes back.
		var rs = commandSet.Dte2.Debugger.GetExpression("$PREPROCESS:" + expr, false, -1);
		return rs?.Value;
	}

	public VisualGDBProjectSettings2 GetProjectSettings()
	{
		var p = commandSet.StartupProject;
		if (p == null)
			return null;
		VisualGDBProjectSettings2 s;
		ProjectKindDetector.GetProjectKind(commandSet.Dte2, p, out s);
		return s;
	}

	public string GetProjectName()
	{
		return commandSet.GetActiveConfiguration().GetName();
	}

	/// <summary>
	/// When directName is true the project is found by its name; otherwise it is found by its
	/// unique name.
	/// </summary>
	public void ExecuteForProject(string projectName, bool directName, Type cbType)
	{
		EnvDTE.Project p;

		if (directName)
			p = ProjectFinder.FindByName(commandSet.Dte2, projectName);
		else
			p = ProjectFinder.FindByUniqueName(commandSet.Dte2, projectName);

		IdeCommandSet.GDBProjectProperties.ExecuteForProject(commandSet, p, cbType);
	}

	/// <summary>
	/// Returns NotOpen for an empty path, for a document that is not open, or for one without a
	/// hierarchy. A null saveChanges keeps the default close flags, while true or false picks the
	/// save or no-save flags. Any HRESULT other than S_OK from CloseFrame yields Failed.
	/// </summary>
	public ToolWindowCloseResult CloseDocumentFrame(string file, bool? saveChanges)
	{
		if (string.IsNullOrEmpty(file))
			return ToolWindowCloseResult.NotOpen;

		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame frame;
		var sp = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)commandSet.Dte2);
		if (VsShellUtilities.IsDocumentOpen(sp, file, Guid.Empty, out hierarchy, out itemId, out frame) && hierarchy != null)
		{
			uint closeFlags = 0x10400;
			if (saveChanges.HasValue)
				closeFlags = saveChanges.Value ? 0x10200u : 0x10100u;
			if (frame.CloseFrame(closeFlags) == VSConstants.S_OK)
				return ToolWindowCloseResult.Closed;
			return ToolWindowCloseResult.Failed;
		}
		return ToolWindowCloseResult.NotOpen;
	}

	/// <summary>
	/// Returns null for an unknown project, whereas RequireProject throws.
	/// </summary>
	public IProjectHandle FindProject(string uniqueName)
	{
		var p = ProjectFinder.FindByUniqueName(commandSet.Dte2, uniqueName);
		if (p == null)
			return null;
		return commandSet.WrapProject(p, true);
	}

	public IProjectHandle RequireProject(string relativeName)
	{
		var p = ProjectFinder.FindByName(commandSet.Dte2, relativeName);
		if (p == null)
			throw new Exception("No project in the solution corresponds to " + relativeName);
		return commandSet.WrapProject(p, true);
	}

	/// <summary>
	/// With OnlyOpened, returns null when the document is not open. With AtTop, an open document
	/// reuses its existing view; otherwise the document is opened, and failures are wrapped in
	/// FileDocumentException with the path. A non-negative line moves the caret there, and a
	/// negative col is treated as 0.
	/// </summary>
	public ITextEditor OpenDocumentAt(string path, int line = -1, int col = -1, OpenDocumentFlags mode = OpenDocumentFlags.Default)
	{
		var sp = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)commandSet.Dte2);

		Guid idView;
		if (0 != (mode & OpenDocumentFlags.GraphicalDesigner))
			idView = VSConstants.LOGVIEWID_Designer;
		else
			idView = Guid.Empty;

		Microsoft.VisualStudio.TextManager.Interop.IVsTextView view = null;
		if (0 != (mode & OpenDocumentFlags.OnlyOpened) && !VsShellUtilities.IsDocumentOpen(sp, path, idView, out _, out _, out var fr))
			return null;

		if (0 != (mode & OpenDocumentFlags.AtTop) && VsShellUtilities.IsDocumentOpen(sp, path, idView, out _, out _, out fr))
			view = VsShellUtilities.GetTextView(fr);

		try
		{
			if (view == null)
				VsShellUtilities.OpenDocument(sp, path, idView, out _, out _, out fr, out view);
		}
		catch (Exception ex)
		{
			throw new FileDocumentException(ex, path);
		}

		if (view == null)
			return null;

		if (line >= 0)
		{
			if (col < 0)
				col = 0;
			view.EnsureSpanVisible(new Microsoft.VisualStudio.TextManager.Interop.TextSpan() { iStartLine = line, iEndLine = line, iEndIndex = col, iStartIndex = col });
			view.SetSelection(line, col, line, col);
		}
		return new TextViewEditor(view);
	}

	public void PresentSymbolResults(SymbolSearchOperation operation)
	{
		commandSet.findSymbolResultsWindow.Show(FindSymbolResultsBinding.ActivationReason.Default, new Action<ToolWindowBinding<SymbolResultsToolWindow.ModelImpl>>((w) => w.Model?.PresentOperation(operation, true)));
	}

	public void SelectStackFrame(int index)
	{
		// DTE stack frame collections are 1-based, so index 0 selects Item(1), the top frame.
		commandSet.Dte2.Debugger.CurrentStackFrame = commandSet.Dte2.Debugger.CurrentThread.StackFrames.Item(index + 1);
	}

	public void AddLiveWatch(string selection, string varName, ulong address, ScalarVariableType type)
	{
		commandSet.liveWatchWindow?.Show(LiveWatchActivationReason.RequestedByAdvancedAnalysis, new Action<LiveWatchToolControl>((w) => w.Controller.AddLiveVariable(selection, varName, address, type)));
	}

	public void SetStatusText(string v)
	{
		statusBar?.SetText(v);
	}

	/// <summary>
	/// A non-null text with a positive total shows progress; anything else clears the bar. The
	/// cookie is kept across calls, so updates go to the same progress item.
	/// </summary>
	public void ReportProgress(string text, int current, int total)
	{
		if (text != null && total > 0)
			statusBar.Progress(ref _progressCookie, 1, text, (uint)current, (uint)total);
		else
			statusBar.Progress(ref _progressCookie, 0, null, 0, 0);
	}

	public void InvalidateProjectConfiguration2(string name)
	{
		mPackage.GetCppLanguageServiceInstance().InvalidateProjectConfiguration(name);
	}

	public void LaunchSession(GDBSessionLaunchOptions r, bool waitForKeyInStandalone)
	{
		commandSet.StartEmbeddedDebugging(r, waitForKeyInStandalone);
	}

	public void RefreshLanguageServiceSettings()
	{
		commandSet.PackageCommon.CppLanguageServiceEnabledByDefault?.OnValueChanged();
		commandSet.PackageCommon.InvalidateLangaugeServiceSettingsForProject(null);
		commandSet.RefreshStartupState();
	}

	public CppProjectEngine.Interfaces.ICppLanguageService GetCppLanguageService()
	{
		return CppLanguageService.CppLanguageServiceObject.ActiveService;
	}

	/// <summary>
	/// Parses the debugger's $FRAMEANDTHREAD value as frame:thread; for example, 2:17 gives
	/// FrameIndex 2 and ThreadId 17. When not debugging, on a malformed value or on any exception,
	/// both fields are -1.
	/// </summary>
	public FrameAndThread CurrentFrameAndThread
	{
		get
		{
			try
			{
				if (!IsDebugging)
					return new FrameAndThread { FrameIndex = -1, ThreadId = -1 };
				var x = commandSet.Dte2.Debugger.GetExpression("$FRAMEANDTHREAD", false, -1)?.Value?.Split(':');
				if (x == null || x.Length < 2)
					return new FrameAndThread { FrameIndex = -1, ThreadId = -1 };
				return new FrameAndThread { FrameIndex = int.Parse(x[0]), ThreadId = int.Parse(x[1]) };
			}
			catch
			{
				return new FrameAndThread { FrameIndex = -1, ThreadId = -1 };
			}
		}
	}

	public string ActiveProjectFullName => commandSet.StartupProject?.FullName;

	public ProgressSink ProgressReporter => commandSet.gdbSessionWindow?.GetLoadedControl()?.Model?.Progress;

	public void AddVisualWatch(string selection, int maxLength = -1, ScalarVariableType type = default(ScalarVariableType))
	{
		commandSet.visualWatchWindow.Show(VisualWatchActivationReason.RequestedByAdvancedAnalysis, new Action<VisualWatchToolControl>((w) => w.Controller.AddVisualWatch(selection, maxLength, type)));
	}

	/// <summary>
	/// Adds the watch directly on the UI thread and in an idle callback otherwise. Both paths
	/// report exceptions in a dialog instead of throwing to the caller.
	/// </summary>
	public void AddRealtimeWatch(RealtimeWatchRequest req)
	{
		Action<RealTimeWatchToolControl> act = (w) =>
		{
			try
			{
				w.AddExplicitWatch(req);
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		};

		if (IsUiThread)
			commandSet.realTimeWatchWindow.Show(RealTimeWatchActivationReason.RequestedByAdvancedAnalysis, act);
		else
			ExtensionHost.EvaluateIdle(() =>
			{
				try
				{
					commandSet.realTimeWatchWindow.Show(RealTimeWatchActivationReason.RequestedByAdvancedAnalysis, act);
				}
				catch (Exception ex)
				{
					Dialogs2.ReportException(ex);
				}
				return 0;
			});
	}

	/// <summary>
	/// Formats the address as 0x plus at least eight hex digits, so 0x8000123 becomes 0x08000123.
	/// While the target runs, it breaks inside the session's interrupt scope, adds the breakpoint
	/// and resumes without waiting; in other modes it only adds the breakpoint. Failures, including
	/// a missing session, go to the error dialog.
	/// </summary>
	public void SetBreakpointAtAddress(ulong pc)
	{
		try
		{
			if (commandSet.Dte2.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgRunMode)
			{
				var gs = sessionHolder.Session?.DebugSession;
				if (gs == null)
					throw new Exception("No GDB session is active");

				using (gs.GetCommandScope().EnterInterruptScope())
				{
					commandSet.Dte2.Debugger.Break(true);

					commandSet.Dte2.Debugger.Breakpoints.Add("", "", 1, 1, "", EnvDTE.dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
						"", string.Format("0x{0:x8}", pc), 1, "", 0, EnvDTE.dbgHitCountType.dbgHitCountTypeNone);

					commandSet.Dte2.Debugger.Go(false);
				}
			}
			else
			{
				commandSet.Dte2.Debugger.Breakpoints.Add("", "", 1, 1, "", EnvDTE.dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
					"", string.Format("0x{0:x8}", pc), 1, "", 0, EnvDTE.dbgHitCountType.dbgHitCountTypeNone);
			}
			Dialogs2.ShowInfo("Breakpoint added. You can use the Breakpoints window to view it.");
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	public ISolutionUpdater CreateSolutionUpdater()
	{
		return new SolutionUpdater(commandSet, false);
	}

	public string[] GetOpenDocumentPaths()
	{
		return commandSet.Dte2.Documents.OfType<EnvDTE.Document>().Select(x => x.FullName).ToArray();
	}

	/// <summary>
	/// Opens each path on its own, so a failure is logged and the remaining paths still open. A
	/// null array does nothing.
	/// </summary>
	public void OpenDocuments(string[] paths)
	{
		if (paths != null)
			foreach (string path in paths)
				try
				{
					OpenDocumentAt(path, -1, -1, OpenDocumentFlags.Default);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to open " + path);
				}
	}

	public void ActivateSession(GDBSessionActivationReason? forceActivation)
	{
		if (forceActivation != null)
			commandSet.gdbSessionWindow.Show(forceActivation.Value, null);
		else
			commandSet.gdbSessionWindow.ExecuteIfActive(null, true);
	}

	/// <summary>
	/// With force set, first activates the Output tool window and then has the new scope activate
	/// its pane.
	/// </summary>
	public IOutputScope GetOutputPane(OutputPaneKind kind, bool force)
	{
		if (force)
			commandSet.Dte2.Windows.Item(EnvDTE.Constants.vsWindowKindOutput)?.Activate();

		var p = FindPaneWriter(kind) ?? throw new ArgumentException(string.Format("Could not get a pane for {0}", kind));
		return new OutputPaneScope(force, p);
	}

	/// <summary>
	/// Returns the editor document only when the file is open in a frame whose doc view is an
	/// IFrameDocument.
	/// </summary>
	public IEditorDocument GetToolControlForFile(string filePath)
	{
		if (string.IsNullOrEmpty(filePath))
			throw new ArgumentException("filePath");

		IVsUIHierarchy hierarchy;
		uint itemId;
		IVsWindowFrame frame;
		var sp = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)commandSet.Dte2);
		if (VsShellUtilities.IsDocumentOpen(sp, filePath, Guid.Empty, out hierarchy, out itemId, out frame) && frame != null)
		{
			object docView;
			frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out docView);
			return (docView as IFrameDocument)?.GetInterface<IEditorDocument>();
		}
		return null;
	}

	public void ShowCoverageReport(string path, string title)
	{
		Diagnostics2.Log.Info("Loading " + path + "...");
		try
		{
			if (commandSet.codeCoverageWindow.SafelyExecute(new Action<CoverageReportsToolControl>((w) => w.ShowReport(path, title)), ToolWindowActivationMode.ActivateIfNotVisible) == null)
				Diagnostics2.Log.Info("Warning: no coverage report tool window");
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to open " + path + ".");
		}
	}

	/// <summary>
	/// Ignored outside break mode. The session's command scope is prepared before DTE steps in.
	/// </summary>
	public void StepInto(DebugSession session)
	{
		if (commandSet.Dte2.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgBreakMode)
			return;
		session.GetCommandScope().PrepareForStep();
		commandSet.Dte2.Debugger.StepInto(true);
	}

	public void AddBreakpointFromRequest(SessionContext.BreakpointModel.BreakpointRequest request)
	{
		switch (request.Kind)
		{
			case SessionContext.BreakpointModel.BreakpointKind.Source:
				commandSet.Dte2.Debugger.Breakpoints.Add("", request.File, (int)request.Line + 1, 1, "", EnvDTE.dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
					"", "", 1, "", 0, EnvDTE.dbgHitCountType.dbgHitCountTypeNone);
				return;
			case SessionContext.BreakpointModel.BreakpointKind.Function:
				commandSet.Dte2.Debugger.Breakpoints.Add(request.Function, "", 1, 1, "", EnvDTE.dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue,
					"", "", 1, "", 0, EnvDTE.dbgHitCountType.dbgHitCountTypeNone);
				return;
			default:
				throw new Exception("Unsupported breakpoint type");
		}
	}

	/// <summary>
	/// Deletes only the first breakpoint that matches both the path and the line.
	/// </summary>
	public void RemoveBreakpoint(string file, int line)
	{
		foreach (EnvDTE.Breakpoint bp in commandSet.Dte2.Debugger.Breakpoints)
		{
			if (BreakpointMatcher.PathsEqual(bp.File, file) && bp.FileLine == line)
			{
				bp.Delete();
				return;
			}
		}
	}

	public void SetFileFilter(Predicate<string> filter)
	{
		SolutionConfigurator.RemovePlatforms(commandSet.Dte2, filter);
	}

	public WindowManager WindowFactory
	{
		get { return windowManager; }
	}

	/// <summary>
	/// Averages the RGB channels of the theme's text brush. White text (255,255,255) gives 1.0 and
	/// returns true, while (30,30,30) gives about 0.12 and returns false. A missing brush or any
	/// exception also returns false.
	/// </summary>
	public static bool DetectLightTheme()
	{
		try
		{
			var sb = (System.Windows.Application.Current.TryFindResource(Dravidor.GUI.Portable.CommonThemeKeys.Control.TextBrushKey) as System.Windows.Media.SolidColorBrush)?.Color;
			if (sb != null)
				if ((sb.Value.R + sb.Value.G + sb.Value.B) / (255d + 255 + 255) > 0.5)
					return true;
		}
		catch
		{
		}

		return false;
	}
	public bool IsLightTheme => DetectLightTheme();

	/// <summary>
	/// Opens an options page by invoking a standard shell command with the page type's GUID string
	/// as its argument. Kinds that are not listed throw.
	/// </summary>
	public void OpenOptionsPage(OptionsPageKind pageKind)
	{
		var cmdid = new CommandID(VSConstants.GUID_VSStandardCommandSet97, 264);
		var mcs = mPackage.GetService<IMenuCommandService, MenuCommandService>();
		string pageId;
		switch (pageKind)
		{
			case OptionsPageKind.CppLanguageService_CodeJumps:
				pageId = typeof(VisualGDB.VSPackage.OptionsPages.CppLanguageService.CodeJumpsOptionsPage).GUID.ToString();
				break;
			case OptionsPageKind.AdvancedBuildLog:
				pageId = typeof(AdvancedBuildLogOptionsPage).GUID.ToString();
				break;
			case OptionsPageKind.EmbeddedCommon:
				pageId = typeof(EmbeddedOptionsPage).GUID.ToString();
				break;
			default:
				throw new ArgumentException("page");
		}
		mcs.GlobalInvoke(cmdid, pageId);
	}

	public void OnIdle()
	{
	}

	/// <summary>
	/// Checks out a file only when it exists and is under source control. Null or missing paths are
	/// ignored, and errors are logged rather than thrown.
	/// </summary>
	public void CheckOutFile(string path)
	{
		try
		{
			if (path == null)
				return;
			if (System.IO.File.Exists(path) == false)
				return;
			if (!commandSet.Dte2.SourceControl.IsItemUnderSCC(path))
				return;
			commandSet.Dte2.SourceControl.CheckOutItem(path);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to check out " + path);
		}
	}

	/// <summary>
	/// Marks the session as having a memory view open. Without a session, the accessor passed to
	/// the control is null.
	/// </summary>
	public IMemoryView OpenAdvancedMemoryView(int level)
	{
		var control = mPackage.ShowAdvancedToolWindow<AdvancedMemoryToolControl, AdvancedMemoryToolWindow>(level);
		var session = sessionHolder?.Session;
		if (session != null)
			session.MemoryViewOpened = true;
		control.AttachMemoryAccessor(level, sessionHolder.Session?.DebugSession?.GetMemoryAccessor());
		return control;
	}

	public IWatchView CreateNullWatch(string expression, string name, bool createNew)
	{
		return null;
	}

	/// <summary>
	/// With CloseSavedDocuments, all documents are then closed, prompting for any unsaved changes.
	/// </summary>
	public void SaveAllDocuments(SaveDocumentFlags flags = SaveDocumentFlags.SaveAllDocuments)
	{
		commandSet.Dte2.Documents.SaveAll();
		if (0 != (flags & SaveDocumentFlags.CloseSavedDocuments))
			commandSet.Dte2.Documents.CloseAll(EnvDTE.vsSaveChanges.vsSaveChangesPrompt);
	}

	public bool ShouldSkipCommand(ThreadStart start, string itemdesc, string caption, bool retryOnFailure, ThreadStart stop)
	{
		return false;
	}

	internal void SetPanesActive(bool v)
	{
		if (!v)
		{
			cmOut?.Hide();
			coOut?.Hide();
			soOut?.Hide();
		}
		else
		{
			cmOut?.Activate3();
			coOut?.Activate3();
			soOut?.Activate3();
		}
	}

	/// <summary>
	/// Listeners receive DisposeRequested before the top source bar stops tracking documents.
	/// DisposeAndClear also sets the field to null.
	/// </summary>
	public void Dispose()
	{
		DisposeRequested?.Invoke();
		ActionDisposable.DisposeAndClear(ref topSourceBar);
	}

	/// <summary>
	/// Each call creates a new, non-forcing scope on the Debug pane.
	/// </summary>
	public WatchRecord CreateWatchRecord(WatchRequest request)
	{
		return commandSet.ProjectLoadNotifier.CreateWatchRecord(request, GetOutputPane(OutputPaneKind.Debug, false));
	}

	public void CloseActiveReport2()
	{
		commandSet.codeCoverageWindow.GetLoadedControl()?.Controller?.CloseActiveReport();
	}

	public void NoOpHandler(object arg)
	{

	}

	public void ShowDefaultToolWindow()
	{
		commandSet.advancedBuildLogWindow.SafelyExecute(null, ToolWindowActivationMode.ActivateIfNotVisible);
	}

	/// <summary>
	/// False when any link in the chain from the session to the connection target is missing.
	/// </summary>
	public bool HasActiveGdbSession => sessionHolder.Session?.DebugSession?.GetCommandScope()?.GetConnectionInfo().Target != null;

	public ThreadMarshaller ToolsRegistryAccess => commandSet.threadMarshaller;

	public bool IsCommandEnabled => commandSet.PackageCommon.CommandManager.CommandsEnabled;

	public FontsAndColorsSource FontsAndColors => mPackage.FontsAndColorsReader;

	public void ClearSessionState()
	{
		commandSet.EventBridge.Clear();
	}

	/// <summary>
	/// Changes where elements appear only on their next Update; existing attachments stay where
	/// they are.
	/// </summary>
	internal void RequestTopBarRefresh()
	{
		topSourceBar.UseWindowHost = true;
	}

	public ThemeSource GetCurrentScheme()
	{
		return RemoteCommandSource.Instance.GetScheme();
	}

	public void AddWatchExpression(string expression)
	{
		commandSet.Dte2.ExecuteCommand("Debug.AddWatch", expression);
	}

	public BreakpointManager BreakpointStore => commandSet.GuiHost;
}
