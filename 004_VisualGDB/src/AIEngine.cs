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
		GlobalSettings = new AISheetSet(dataDirectory);
		Workspace = new WorkspaceInfo(workspaceRulesDirectory);
		if (workspaceRulesDirectory != null)
			WorkspaceSettings = new AISheetSet(workspaceRulesDirectory);
		Augmentations = new AugmentationEditorHost(this);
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
}
