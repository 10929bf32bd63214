using System.Collections.Generic;

/// <summary>
/// The AI assistant's model behind its editors and sessions: the global sheets (guidelines,
/// techniques and quick-edit templates) kept in the assistant's data folder, the workspace sheets
/// kept in the workspace's rules folder when the workspace has one, and the languages that
/// snippets can be limited to.
/// </summary>
public class AIEngine : ILineProvider
{
	public readonly AISheetSet GlobalSettings;

	/// <summary>
	/// Holds null stores when the workspace has no rules folder.
	/// </summary>
	public readonly AISheetSet WorkspaceSettings;

	public readonly AILanguageRegistry LanguageRegistry = new AILanguageRegistry();

	public readonly WorkspaceInfo Workspace;

	/// <summary>
	/// The IDE that the sessions open files in and ask the user through (its GUI service and
	/// project features); null when the engine runs without one.
	/// </summary>
	public readonly GardaTec.IGenericIDEWithGUI Editor;

	/// <summary>
	/// The model runs that the sessions sent, as the AI diagnostics window lists them.
	/// </summary>
	public readonly ObroVex.Engine.ChatLog ChatLog;

	/// <summary>
	/// The kinds of AI services that endpoints can use (the package registers them).
	/// </summary>
	public readonly ObroVex.Engine.ChatProviderRegistry Providers = new ObroVex.Engine.ChatProviderRegistry();

	/// <summary>
	/// The configured endpoints and models, kept in the Models folder of the data directory.
	/// </summary>
	public readonly ObroVex.Engine.LanguageModelStore ModelStore;

	/// <summary>
	/// The settings of the code merging strategies, kept in the MergingStrategies folder of the
	/// data directory.
	/// </summary>
	public readonly ObroVex.Engine.MergingStrategyStore MergingStrategies;

	/// <summary>
	/// The prompt templates that requests name, kept in the Templates folder of the data
	/// directory.
	/// </summary>
	public readonly KeyedFileStore<string, ObroVex.Templates.AdvancedPromptTemplate> Templates;

	/// <summary>
	/// The prompts that the user sent before (the prompt lookup and the error-fixing prompt).
	/// </summary>
	public readonly ObroVex.Engine.PromptModel PromptModel;

	/// <summary>
	/// The editors of the sheets (guidelines, techniques, quick-edit templates, build-message
	/// regexes) and the technique and template lookups made from them.
	/// </summary>
	public readonly AugmentationEditorHost Augmentations;

	/// <summary>
	/// The record of the editing sessions: each session reports its steps and its end to its
	/// observer.
	/// </summary>
	internal readonly SessionTracking Observers = new SessionTracking();

	/// <summary>
	/// The user's preferences of the editing sessions, from the IDE's preference store.
	/// </summary>
	public PreferencesBase<ObroVex.Settings.AIEditingPreferences> Preferences => AppHost.GetDiagnostics().b<ObroVex.Settings.AIEditingPreferences>();

	/// <summary>
	/// The IDE's GUI thread, that the sessions report to and run their model steps from; null
	/// when the engine runs without an IDE.
	/// </summary>
	public Dravidor.GUI.Portable.Services.PortableInvoker Dispatcher => Editor?.GUIService.Invoker;

	/// <summary>
	/// The IDE's host of the AI tool windows (the regex testing window), set by the IDE that
	/// shows them; null when the engine runs without one.
	/// </summary>
	public ObroVex.GUI.ToolWindows.IAIToolWindowHost ToolWindowRoot { get; set; }

	/// <summary>
	/// The IDE's source of the error sets that the prompt offers to fix (its AI host), set by the
	/// IDE; null when the engine runs without one.
	/// </summary>
	public ErrorSetProvider ErrorSetProvider { get; set; }

	/// <summary>
	/// The IDE's control of its debugger that debugging sessions take hold of, set by the IDE;
	/// null when the engine runs without one.
	/// </summary>
	internal IDEControlProvider IDEControl { get; set; }

	/// <summary>
	/// The node of the object tree that the engine's editors are made under (the program's
	/// services node).
	/// </summary>
	public DocumentHost SystematicNode => AppHost.Core.GetServices();

	/// <summary>
	/// The folder of the engine's data: its models, and the chunks that AI steps write out.
	/// </summary>
	public readonly string ProjectDataFolder;

	public AIEngine(string dataDirectory, string workspaceRulesDirectory, GardaTec.IGenericIDEWithGUI editor = null)
	{
		Editor = editor;
		ProjectDataFolder = dataDirectory;
		var transport = new ObroVex.Interfaces.HttpTransport();
		ChatLog = new ObroVex.Engine.ChatLog(transport);
		ModelStore = new ObroVex.Engine.LanguageModelStore(System.IO.Path.Combine(dataDirectory, "Models"), Providers, transport);
		MergingStrategies = new ObroVex.Engine.MergingStrategyStore(System.IO.Path.Combine(dataDirectory, "MergingStrategies"));
		Templates = new KeyedFileStore<string, ObroVex.Templates.AdvancedPromptTemplate>(System.IO.Path.Combine(dataDirectory, "Templates"), ".xml", t => t.ID);
		GlobalSettings = new AISheetSet(dataDirectory);
		Workspace = new WorkspaceInfo(workspaceRulesDirectory);
		if (workspaceRulesDirectory != null)
			WorkspaceSettings = new AISheetSet(workspaceRulesDirectory);
		Augmentations = new AugmentationEditorHost(this);
		PromptModel = new ObroVex.Engine.PromptModel(this);
	}

	/// <summary>
	/// The open solution's AI state, kept in the solution's own preferences (nothing is kept while
	/// no solution that keeps preferences is open).
	/// </summary>
	public SolutionInfo Solution => new SolutionInfo(Editor?.IDE?.Solution as IWorkspaceWithPreferences);

	/// <summary>
	/// Releases a closed session (AIEditSession.CloseSession): its observer no longer counts as
	/// active; a session that ended with steps has already added its figures.
	/// </summary>
	internal void EndSession(SessionBase session) => Observers.Forget(session);

	static readonly HashSet<string> KnownLanguages = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
	{
		"c", "h", "cpp", "c++", "cc", "cxx", "hpp", "hxx", "objc", "asm", "s", "cmake", "make", "makefile", "python", "py", "cs", "csharp", "java", "rust", "go", "js", "javascript", "ts", "typescript", "sh", "bash", "json", "xml", "ld", "diff", "patch",
	};

	/// <summary>
	/// Whether a fenced block's language tag (the text after the opening fence) names a
	/// programming language, i.e. the reply quotes code rather than plain text; an empty tag does
	/// not.
	/// </summary>
	public static bool IsKnownLanguage(string languageTag) => KnownLanguages.Contains((languageTag ?? "").Trim());

	/// <summary>
	/// The template that the request names; a request that names none gets a plain editing
	/// template that may read more source.
	/// </summary>
	public ObroVex.Templates.AdvancedPromptTemplate GetPromptTemplate(ObroVex.Session.ScopedAIEditingRequest request)
	{
		if (string.IsNullOrEmpty(request.TemplateID))
			return new ObroVex.Templates.AdvancedPromptTemplate { Timeline = ObroVex.Templates.AISessionTimelineType.Editing, AllowedToolSets = ObroVex.Templates.AIToolSets.Source };
		return Templates.GetByKey(request.TemplateID)?.Current ?? throw new System.Exception("Unknown prompt template: " + request.TemplateID);
	}

	/// <summary>
	/// The files that a step sends, one target per file of the scopes and of the primary files, in
	/// that order: a file may be changed when it is a primary file or one of its scopes is not
	/// read-only; its generation is the last step that changed it (editedFileIndices); its name is
	/// the one the resolver gives it, which the debugger's reports use too.
	/// </summary>
	public EditTarget[] CreateEditTargets(IEnumerable<ZalmeZa.Parsing.SemanticOutline.PersistentScope> scopes, ZalmeZa.Parsing.SemanticOutline.CodeMergingStrategy mergingStrategy, IEnumerable<ZalmeZa.Documents.DocumentPath> primaryFiles, Dictionary<ZalmeZa.Documents.DocumentPath, int> editedFileIndices, DocumentResolver resolver)
	{
		var targets = new Dictionary<ZalmeZa.Documents.DocumentPath, EditTarget>();
		var order = new List<EditTarget>();
		var primary = new HashSet<ZalmeZa.Documents.DocumentPath>(primaryFiles ?? new ZalmeZa.Documents.DocumentPath[0]);

		void Add(ZalmeZa.Documents.DocumentPath path, bool writable)
		{
			if (!path.IsValid)
				return;
			if (!targets.TryGetValue(path, out var target))
			{
				resolver?.EnsureRegistered(path);
				targets[path] = target = new EditTarget(path, null)
				{
					Name = resolver?.GetDisplayName(path) ?? path.FileName,
					IsWritable = false,
					Generation = editedFileIndices != null && editedFileIndices.TryGetValue(path, out var generation) ? generation : 0,
				};
				order.Add(target);
			}
			target.IsWritable |= writable || primary.Contains(path);
		}

		foreach (var scope in scopes ?? new ZalmeZa.Parsing.SemanticOutline.PersistentScope[0])
			Add(scope.FilePath, !scope.IsReadOnly);
		foreach (var path in primary)
			Add(path, true);
		return order.ToArray();
	}

	readonly ToolRegistry _Tools = new ToolRegistry();

	/// <summary>
	/// The tools that a step offers the model, as its template allows them; null when it allows
	/// none. The whole-file request is left out when the step quotes whole files already.
	/// </summary>
	public IContextSource2<ItemDescriptor> CreateToolSet(ObroVex.Templates.AIToolSets allowed, EditMode mode)
	{
		if (allowed == ObroVex.Templates.AIToolSets.None)
			return null;

		var registrar = _Tools.CreateRegistrar<ItemDescriptor>();
		if ((allowed & ObroVex.Templates.AIToolSets.Source) != 0)
		{
			registrar.AddFactory(c => new SourceRequests.SymbolDefinitionRequest(c));
			registrar.AddFactory(c => new SourceRequests.FunctionSourceRequest(c));
			if (mode != EditMode.PreferFullFiles)
				registrar.AddFactory(c => new SourceRequests.FileContentsRequest(c));
		}
		if ((allowed & ObroVex.Templates.AIToolSets.Debugger) != 0)
		{
			registrar.AddFactory(c => new DebuggerRequests.InstrumentBreakRequest(c));
			registrar.AddFactory(c => new DebuggerRequests.InstrumentRemoveRequest(c));
			registrar.AddFactory(c => new DebuggerRequests.ThreadIndexRequest(c));
			registrar.AddFactory(c => new DebuggerRequests.AllThreadsRequest(c));
			registrar.AddFactory(c => new DebuggerRequests.ThreadCountRequest(c));
			registrar.AddFactory(c => new DebuggerRequests.EvaluateRequest(c));
			registrar.AddFactory(c => new DebuggerRequests.StepRequest(c));
		}
		if ((allowed & ObroVex.Templates.AIToolSets.EditRequest) != 0)
			registrar.AddFactory(c => new EditRequestSource(c));
		return registrar.GetRoot();
	}

	/// <summary>
	/// Opens the techniques editor with the technique that a prompt's @-tag names selected (a click
	/// on the tag in the AI session window).
	/// </summary>
	public void RunQuery(TagQuery query) => Augmentations.ShowSnippetDialog(ContentTypeFlags.Techniques, query);

	/// <summary>
	/// The kinds of snippets that the sheets hold, as the snippet editors are opened for them.
	/// </summary>
	[System.Flags]
	public enum ContentTypeFlags
	{
		Guidelines = 1,
		Techniques = 2,
	}

	public class SolutionInfo
	{
		public readonly SessionStore Sessions;

		public SolutionInfo(IWorkspaceWithPreferences workspace)
		{
			Sessions = new SessionStore(workspace?.LoadPreferences<SavedSolutionSession>());
		}
	}

	/// <summary>
	/// The AI sessions' state that the solution keeps.
	/// </summary>
	public class SessionStore
	{
		readonly IEntityContainer<SavedSolutionSession> _Preferences;

		public SessionStore(IEntityContainer<SavedSolutionSession> preferences)
		{
			_Preferences = preferences;
		}

		/// <summary>
		/// The state saved for the solution; an empty one when the solution keeps none.
		/// </summary>
		public SavedSolutionSession SavedSession => _Preferences?.Item ?? new SavedSolutionSession();

		/// <summary>
		/// The state to change: the solution's own (which it saves), or, without a solution that
		/// keeps preferences, a new one that is not kept.
		/// </summary>
		public SavedSolutionSession GetOrCreateSavedSession() => _Preferences?.Item ?? new SavedSolutionSession();
	}

	public class SavedSolutionSession
	{
		/// <summary>
		/// The name of the error set that the prompt selected last (AIEngine.Solution's sessions;
		/// the prompt selects it again for the next template that fixes build errors).
		/// </summary>
		public string PreferredErrorSource;
	}

	public class WorkspaceInfo
	{
		/// <summary>
		/// The folder with the workspace's own sheets, or null when the workspace has none.
		/// </summary>
		public readonly string DownloadedWorkspaceRules;

		public WorkspaceInfo(string downloadedWorkspaceRules)
		{
			DownloadedWorkspaceRules = downloadedWorkspaceRules;
		}
	}

	/// <summary>
	/// Whether the engine takes requests (the package's Start/Stop commands set it).
	/// </summary>
	public enum EngineMode
	{
		Inactive,
		Active,
	}

	/// <summary>
	/// The engine's mode, switched by the package's commands.
	/// </summary>
	public readonly AIEngineController Controller = new AIEngineController();

	/// <summary>
	/// The package's Reset command: the record of the sessions starts again from nothing and the
	/// engine is active again.
	/// </summary>
	public void Reset()
	{
		Observers.Clear();
		Controller.SetMode(EngineMode.Active);
	}

	/// <summary>
	/// The solution was closed (the package's project load monitor): the sessions still open
	/// belonged to it, so their observers are dropped without adding to the totals.
	/// </summary>
	public void m1()
	{
		foreach (var observer in Observers.ActiveSessions)
			Observers.Forget(observer.Session);
	}

	/// <summary>
	/// The AI editing session that is open (the last one started and not closed yet); null when
	/// there is none.
	/// </summary>
	internal AIEditSession GetCurrentSession()
	{
		AIEditSession current = null;
		foreach (var observer in Observers.ActiveSessions)
			if (observer.Session is AIEditSession session)
				current = session;
		return current;
	}

	/// <summary>
	/// Opens an AI editing session on the document that the context names (the code sense's
	/// InitiateAIEdit) and gives its view; the session counts as open until it is closed.
	/// </summary>
	public AIChatView StartSession(IDocumentHost context)
	{
		var session = new AIEditSession(this, context);
		session.Activate();
		return session.View;
	}

	/// <summary>
	/// Brings up the AI session window with the open session (the IDE host shows the window that
	/// AIToolWindowType.Session names).
	/// </summary>
	public void ShowProgressWindow()
	{
		if (ToolWindowRoot?.ShowToolWindow(ObroVex.GUI.ToolWindows.AIToolWindowType.Session, GardaTec.ToolWindowActivationFlags.Activate) is ObroVex.GUI.ToolWindows.AdvancedLinearSessionWindow.ModelImpl window)
			window.SessionModel = GetCurrentSession()?.View;
	}

	/// <summary>
	/// The AI-edit button of an editor showing the document (the code sense only holds it).
	/// </summary>
	public Dravidor.Editor.DataModel.StructuredEditButton CreateStructuredEditButton(ZalmeZa.Documents.DocumentPath documentPath) => new DocumentEditButton(this, documentPath);

	public class DocumentEditButton : Dravidor.Editor.DataModel.StructuredEditButton
	{
		public readonly AIEngine Engine;
		public readonly ZalmeZa.Documents.DocumentPath Document;

		public DocumentEditButton(AIEngine engine, ZalmeZa.Documents.DocumentPath document)
		{
			Engine = engine;
			Document = document;
		}
	}
}
