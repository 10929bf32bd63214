using System.Collections.Generic;

/// <summary>
/// The AI assistant's model behind its editors and sessions: the global sheets (guidelines,
/// techniques and quick-edit templates) kept in the assistant's data folder, the workspace sheets
/// kept in the workspace's rules folder when the workspace has one, and the languages that
/// snippets can be limited to.
/// </summary>
public class AIEngine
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
	public readonly ObroVex.Engine.ChatLog ChatLog = new ObroVex.Engine.ChatLog(new ObroVex.Interfaces.HttpTransport());

	public AIEngine(string dataDirectory, string workspaceRulesDirectory, GardaTec.IGenericIDEWithGUI editor = null)
	{
		Editor = editor;
		GlobalSettings = new AISheetSet(dataDirectory);
		Workspace = new WorkspaceInfo(workspaceRulesDirectory);
		if (workspaceRulesDirectory != null)
			WorkspaceSettings = new AISheetSet(workspaceRulesDirectory);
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
