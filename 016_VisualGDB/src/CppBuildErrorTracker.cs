/*
 * Connects the C/C++ language service and the IDE to an AI editing host. It reports which errors a
 * file has, resolves symbols to the files that define them, builds semantic outlines from editor,
 * project or disk text, and opens or wraps editor views for documents. The constructor gathers IDE
 * services and throws if the language service, editor adapters, view listener or changeset adorner
 * is missing. It then registers itself with the view listener and subscribes to key presses and to
 * build start and finish. Build logs arrive through OnBuildLogsUpdated and feed GetBuildErrors,
 * which GetErrorSets merges with the background parse-error scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.GUI.Portable.Theming;
using Dravidor.ObjectSystem.Keyboard;
using ObroVex.GUI.Models.PromptEditor;
using ObroVex.Settings;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Parsing.BuildLog;
using ZalmeZa.Parsing.SemanticOutline;
using VisualGDB.VSPackage;

public class CppBuildErrorTracker : ErrorSetProvider
{
	internal readonly CppLanguageService.CppLanguageServiceObject cppService;
	public readonly EnvDTE.DTE Dte;
	public const string LastBuildName = "last build";
	public readonly Microsoft.VisualStudio.Shell.ServiceProvider serviceProvider;
	public readonly Microsoft.VisualStudio.ComponentModelHost.IComponentModel componentModel;
	public readonly VisualGDBPackageCommon Package;
	public readonly Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService editorAdapters;
	private readonly AddIn addIn;
	private readonly IEnumColorManager colorManager;
	public readonly Microsoft.VisualStudio.Text.Operations.ITextUndoHistoryRegistry undoHistoryRegistry;
	/// <summary>
	/// Holds documents whose file had no open view when they were created, keyed by full path
	/// compared without regard to case; a later document for the same path replaces the earlier
	/// one.
	/// </summary>
	Dictionary<string, EditableDocument> pendingDocuments=new Dictionary<string, EditableDocument>(StringComparer.OrdinalIgnoreCase);
	internal readonly ChangesetAdornmentProvider changesetAdorner;
	internal CppBuildErrorTracker(VisualGDBPackageCommon vdb,AddIn addIn)
	{
		this.addIn=addIn;
		backgroundScan=new BackgroundScanAction(this);
		this.cppService=vdb.GetCppLanguageServiceInstance();
		this.serviceProvider=new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)addIn.Dte2);
		// Checked before any other service is read, since the lookups below go through cppService.
		if(this.cppService?.InnerHost==null)
			throw new Exception("Clang Language Service is not running");

		this.colorManager=new PromptTagColorManager();
		this.Package=vdb;
		this.Dte=addIn.Dte2;
		this.componentModel=this.cppService.GetService<Microsoft.VisualStudio.ComponentModelHost.SComponentModel,Microsoft.VisualStudio.ComponentModelHost.IComponentModel>();
		
		this.editorAdapters = this.componentModel.GetService<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>()??throw new Exception("Failed to query IVsEditorAdaptersFactoryService");
		this.undoHistoryRegistry=this.componentModel.GetService<Microsoft.VisualStudio.Text.Operations.ITextUndoHistoryRegistry>();
		EditorViewListener viewListener=this.componentModel.GetService<EditorViewListener>();
		if(viewListener==null)
			throw new Exception("Missing TextView listener");
		this.changesetAdorner=this.componentModel.GetService<ChangesetAdornmentProvider>()??throw new Exception("Missing changeset adorner");
		// Done after the lookups that throw on a missing service, so a tracker whose required
		// services are absent is not registered with the listener.
		viewListener.SetHost(this);
		this.changesetAdorner.ReviewPreferences=AppHost.GetDiagnostics().b<AIEngineVSHost.ChangeReviewPreferences>();
		this.cppService.ServiceWrapper.KeyPressRequested+=OnKeyPress;
		// Build start and build finish both raise ErrorsChanged, so listeners can query
		// GetErrorSets again around each build.
		vdb.ProjectLoadMonitor.BuildStarted+=OnProjectLoadMonitorChanged;
		vdb.ProjectLoadMonitor.BuildFinished+=OnProjectLoadMonitorUpdated;
	}

	private void OnKeyPress(object sender, VisualGdbLanguageService.StatementKeyEventArgs e)
	{
		if (e.KeyCode == PortableKeyCode.Return)
		{
			// A new line in an edited file changes the open AI session's file states.
			addIn.aiEngine?.GetCurrentSession()?.RefreshView();
		}
	}

	/// <summary>
	/// Looked up again on each read; gives null when the language service or its inner service is
	/// absent.
	/// </summary>
	public CodeModel2 CppCodeModel {get{ return Package.GetCppLanguageServiceInstance()?.InnerService?.GetCodeModel();}}
	public ICodeAnnotationPresenterFactoryCollection AnnotationPresenters { get { return this.cppService.InnerService.AnnotationPresenters; } }
	public IEnumColorManager ColorManager => colorManager;

	public string DisplayName => throw new NotSupportedException();

	public event EventHandler ErrorsChanged;

	public SymbolSearchBase CreateSession(DocumentOpenRequest request)=>new SymbolSearchSession(this,request);

	public DocumentPath ResolveDocument(string key)
	{
		throw new NotSupportedException();
	}

	public LanguageFilter[] GetSupportedLanguages()=>new []{new LanguageFilter("cpp","C/C++")};

	public ObroVex.GUI.DialogWindows.AgreementDialog.AgreementSummary AgreementInfo => new ObroVex.GUI.DialogWindows.AgreementDialog.AgreementSummary { Title = "Evaluation Model Access", URL = "https://vendor.example/ai/models/terms.xml" };
	private GlobalSymbolList session;
	
	internal GlobalSymbolList Session { get => session; set => session = value; }
	
	public void Refresh(DocumentPath path)
	{
	}

	/// <summary>
	/// Symbols of a language that the code model does not read are skipped, and the rest are looked
	/// up as definitions in one search, from the first project over the projects that the
	/// find-definition scope names. The job can stop the search; what was found by then is added.
	/// </summary>
	public void ResolveSymbols(ParseJobInterface job, ResolvedSymbols symbols)
	{
		// Symbols without a valid canonical id are also dropped; with none left, or with no
		// project loaded, nothing is searched and nothing is added.
		var toResolve = symbols.Symbols.Where(f => f.Language != LanguageRegistry.Unsupported && f.CanonicalId.IsValid).ToArray();
		var project = cppService.InnerService.GetProjects().FirstOrDefault();
		if (toResolve.Length == 0 || project == null)
			return;

		// Requests are built from toResolve in the same order, so the results of requests[i]
		// belong to toResolve[i] in the loop below.
		var requests = toResolve.Select(f => new ReferenceSearch.Request(new ReferenceSearch.Query { Descriptor = new CppSession.SourceDescriptor(f.CanonicalId.ToDriverSpecificID().RawName), Category = CursorCategory.Definition }, null)).ToArray();
		ReferenceSearch search = new ReferenceSearch(project, project.Host.Settings.Indexing.Search.FindDefinitionScope, SearchMode.Default, requests);
		using (job.ScheduleWork(search.Cancel))
		{
			// The loop body is empty because Advance does the work; it is called with 500 until
			// the search reports it is done, inside the scope that lets the job cancel it.
			while (!search.Advance(500).IsDone)
			{
			}
		}

		// A definition search gives definitions only: each hit names the file of one.
		for (int i = 0; i < requests.Length; i++)
			foreach (var hit in requests[i].Results.EnsureNotNull().Where(h => h.Location.Name != null))
				toResolve[i].Results.Add(new SymbolResolutionBase.Location { IsValidDefinitionRange = true, File = new SymbolResolutionBase.FileLocation { FileName = new DocumentPath(hit.Location.Name) } });
	}

	/// <summary>
	/// Text is taken, in this order, from the open editor's buffer, from the project's source text,
	/// or from the file on disk. Only an open editor supplies an EditorContext; otherwise it stays
	/// null.
	/// </summary>
	public SemanticOutlineProviderBase CreateCodeContext(DocumentPath file, bool abort_if_file_not_in_project, DocumentPath relative_to_file)
	{
		var project=cppService.InnerHost.FindProjectForSourceFile(DocumentPathHelper.GetFullPath(file));
		// Pushes unsaved editor contents to the project before any text is read from it.
		project?.FlushUnsavedContents();
		var fileName=DocumentPathHelper.GetFullPath(file);

		EditorContext editorContext=null;

		DocumentContent semanticOutline=null;

		if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(serviceProvider, fileName, Guid.Empty, out _, 
			out _, out IVsWindowFrame frame))
		{
			var pointer = Microsoft.VisualStudio.Shell.VsShellUtilities.GetTextView(frame);
			Microsoft.VisualStudio.TextManager.Interop.IVsTextLines textLines = null;
			pointer?.GetBuffer(out textLines );
			// The code source is read from the buffer's properties by its type; a buffer without
			// one leaves editorContext null while its text is still used.
			var codeSource=new ReflectedPropertyAccessor(textLines).ReadProperty(typeof(CodeSource)) as CodeSource;
			if(codeSource!=null)
				editorContext=(codeSource.Host?.Navigation as EditorContext);
			var text=textLines==null ? null : VsTextExtensions.GetText(textLines, SourceRange.EntireDocument, false);
			if(text!=null)
				semanticOutline=new DocumentContent(text);
		}

		var outlineContext = new OutlineContext(file, editorContext, relative_to_file);
		// With no open editor and no project text, the file is read from disk, which throws if it
		// cannot be read.
		var content = semanticOutline??((project?.ReadSourceText(fileName) is SourceText projectText ? new DocumentContent(projectText.Text) : null) ?? new DocumentContent(System.IO.File.ReadAllText(fileName)));

		// The editor keeps no outline of its own: the source computes it with the parser.
		WrappedSemanticOutline outline = null;
		return new SemanticOutlineSource(outlineContext, this.cppService.InnerService.OutlineParser,content , project, outline);
	}
	
	/// <summary>
	/// Wraps the file's open view if there is one; otherwise the document waits in pendingDocuments
	/// until HandleViewClosed gives it a view or ForgetDocument removes it.
	/// </summary>
	internal OpenResult CreateDocumentHandle(DocumentPath doc_path, CreateOptions options, Placement placement)
	{
		string fileName=DocumentPathHelper.GetFullPath(doc_path);

		Microsoft.VisualStudio.Text.Editor.IWpfTextView textView=null;
		if (Microsoft.VisualStudio.Shell.VsShellUtilities.IsDocumentOpen(serviceProvider, fileName, Guid.Empty, 
			out _, out _, out var frame))
		{
			var pointer = Microsoft.VisualStudio.Shell.VsShellUtilities.GetTextView(frame);
			textView = editorAdapters.GetWpfTextView(pointer);
		}
		
		var document = new EditableDocument(this, doc_path, options, placement, textView);
		if(textView == null)
			pendingDocuments[fileName]=document;
		return document;
	}
	
	internal void ForgetDocument(DocumentPath path)
	{
		pendingDocuments.Remove(DocumentPathHelper.GetFullPath(path));
	}
	/// <summary>
	/// If the buffer's file path matches a waiting document, that document receives this view; the
	/// table entry itself is left in place.
	/// </summary>
	internal void HandleViewClosed(IWpfTextView textView)
	{
		Microsoft.VisualStudio.Text.ITextDocument document;
		if(textView.TextBuffer.Properties.TryGetProperty(typeof(Microsoft.VisualStudio.Text.ITextDocument), out
				document))
		{
			if (document?.FilePath is string filePath && pendingDocuments.TryGetValue(filePath,out var pendingDocument))
				pendingDocument.SetTextView(textView);
		}
		
	}
	public Microsoft.VisualStudio.Text.Editor.IWpfTextView OpenTextView(DocumentPath filePath)
	{
		string fileName=DocumentPathHelper.GetFullPath(filePath);
		Microsoft.VisualStudio.Shell.VsShellUtilities.OpenDocument(serviceProvider, fileName, Guid.Empty, out _, out _, out var fr);
		var pointer=Microsoft.VisualStudio.Shell.VsShellUtilities.GetTextView(fr);
		return this.editorAdapters.GetWpfTextView(pointer);
	}

	
	/// <summary>
	/// A null node, or a node without a primary location, gives a context at
	/// SourceCoordinates.Invalid.
	/// </summary>
	public IDocumentHostBase CreateOutlineNodeView(RootedSemanticOutlineNode item, ScopeBase buffer)
	{
		return new ActiveDocumentContext
			(this, item?.PrimaryLocation ?? SourceCoordinates.Invalid, buffer);
	}

	/// <summary>
	/// ExcludedSymbols is a semicolon list, so "a;b" gives ["a","b"] and a null setting gives null.
	/// The size limit comes from application settings, while the system-file switch comes from the
	/// passed preferences.
	/// </summary>
	public CodeTrimmingSettings CreateTrimmingSettings(PreferencesBase<AIEditingPreferences> preferences)
	{
		var settings = AppHost.ActionRunner.Settings;
		return new CodeTrimmingSettings {SnippetSizeLimit = settings.AI.CodeSizeLimitPerRequest,
			IgnoredSymbolSpecifiers = settings.AI.ExcludedSymbols?.Split(';'), IgnoreSymbolsFromSystemDirectories = preferences.CurrentPreferences.SkipWellKnownFiles
			};
	}

	/// <summary>
	/// Any mode other than PerEditBlock is reported as per-operation review.
	/// </summary>
	public void ReportState(ReviewState mode)
	{
		if (mode == ReviewState.PerEditBlock)
			TelemetryReporter2.Report(TelemetryReporter2.TelemetryEvent.ChangeReviewPerBlockEnabled);
		else
			TelemetryReporter2.Report(TelemetryReporter2.TelemetryEvent.ChangeReviewPerOperationEnabled);
	}

	public IOutlineNode[] GetErrorSets(ErrorSetQuery query,
	    DocumentPath path)
	{
		List<IOutlineNode> errorSets = new List<IOutlineNode>();
		// Build errors are skipped when query.SkipBuildErrors is set, and only the
		// background scan is considered.
		if (!query.SkipBuildErrors)
		{
			var buildErrors = GetBuildErrors();
			if (buildErrors != null)
				errorSets.Add(buildErrors);
		}

		try
		{
			// Only the first active file whose path matches is checked. The background node is
			// added once if that file has parse errors of its own, but reading the node later
			// lists the errors of every active file.
			foreach (var file in cppService.InnerService.GetProjects().SelectMany(p => p.ActiveFilesSnapshot))
			{
				if (NativePath.ArePathsEqual(file.FilePath, path.FullPath))
				{
					if (BackgroundScanAction.CollectReferences(file).Length > 0)
						errorSets.Add(backgroundScan);
					break;
				}
			}
		}
		catch(Exception e)
        {
			// The failure is reported to the language service rather than thrown, so the build
			// errors gathered so far are still returned.
			cppService.InnerService.ReportException(e, "failed to compute actionable errors");
        }

		return errorSets.ToArray();
	}

	/// <summary>
	/// Converts the errors reported by VisualGDB's build subsystem to AI issues
	/// </summary>
	public IOutlineNode GetBuildErrors()
	{
		// lastBuildReport is set only by OnBuildLogsUpdated, so this returns null until a build
		// log has arrived.
		var log = lastBuildReport;
		if (log != null)
		{
			// Only Error messages count (fatal errors are read as Error), so a log with nothing but
			// warnings gives null. The messages are the IDE error list's that the build's log completed with.
			var messages = log.CompletionDetails?.TaskItems?.ArrayWhere(m =>
				m.Type == ParsedBuildMessageType.Error);

			// For example, a log with two errors and five warnings gives one node named "last
			// build" with two entries.
			if (messages?.Length > 0)
				return new BuildErrorsAction(LastBuildName, messages.ArraySelect(BuildErrorsAction.FromBuildMessage));
		}

		return null;
	}

	VisualGDB.Backend.AdvancedBuildLogs.AdvancedBuildLog lastBuildReport;
	/// <summary>
	/// Only Build-category changes that carry an AdvancedBuildLog replace the kept log; any other
	/// change leaves it as it was.
	/// </summary>
	public void OnBuildLogsUpdated(BuildLogManager.SummaryChangedEventArgs report)
	{
		if (report.Category == BuildLogCategory.Build)
		{
			if (report.Changed is VisualGDB.Backend.AdvancedBuildLogs.AdvancedBuildLog vr)
				lastBuildReport = vr;
		}
	}

	private void OnProjectLoadMonitorChanged()
	{
		ErrorsChanged?.Invoke(this, EventArgs.Empty);
	}

	private void OnProjectLoadMonitorUpdated()
	{
		ErrorsChanged?.Invoke(this, EventArgs.Empty);
	}

	private BackgroundScanAction backgroundScan;

	/// <summary>
	/// Colors PromptTagType tokens blue and returns null for every other token; Generation stays 0
	/// because the colors never change.
	/// </summary>
	private class PromptTagColorManager : IEnumColorManager
	{
		public int Generation => 0;

		public Color? GetTokenColor(object token)
		{
			if (token is PromptTagType)
				return Colors.Blue;
			return null;
		}
	}

	/// <summary>
	/// Error-set node for parse errors, whose references are computed again on each read.
	/// </summary>
	private class BackgroundScanAction : IOutlineNode
	{
		private CppBuildErrorTracker owner;

		public BackgroundScanAction(CppBuildErrorTracker owner) => this.owner = owner;
		public string Text => "background scan";
		public override string ToString() => Text;
		public ActionableReference[] ActionableReferences
		{
			get
			{
				var msgs=new List<ActionableReference>();
				foreach(var file in owner.cppService.InnerService.GetProjects().SelectMany(project=>project.ActiveFilesSnapshot))
				{
					// A file whose errors cannot be read is skipped, so the errors of the other
					// files are still collected.
					try
					{
						msgs.AddRange(CollectReferences(file));
					}
					catch
					{
						
					}
				}

				return msgs.ToArray();
			}
		}
		public bool IsSelectable => false;

		/// <summary>
		/// Used both by the getter above and by GetErrorSets, which only tests whether the result
		/// is empty; errors reported against other paths, such as included headers, are dropped.
		/// </summary>
		public static ActionableReference[] CollectReferences(EditorContext editorContext)
		{
			// The file's last parse errors (EditorContext.GetParseErrors), those of the file itself.
			return editorContext.GetParseErrors().EnsureNotNull()
				.ArrayWhere(it => NativePath.ArePathsEqual(it.FilePath, editorContext.FilePath));
		}
	}
}
