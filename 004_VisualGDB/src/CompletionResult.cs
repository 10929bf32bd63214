using ZalmeZa.Editor.Coordinates;
using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// What a completion request gives the editor: the entries, where they apply, who commits them and
/// the member-access fix to make first. A default value holds no entries.
/// </summary>
public struct CompletionResult
{
	public readonly ISuggestionSource Properties;
	public readonly SourceCoordinates CaretPosition;
	public readonly ICompletionInserter Committer;
	public readonly IPreviewGenerator Preview;
	public readonly ILogger Logger;
	public readonly TriggerState State;

	public CompletionResult(ISuggestionSource items, SourceCoordinates position, ICompletionInserter committer, IPreviewGenerator preview, ILogger logger, TriggerState state)
	{
		Properties = items;
		CaretPosition = position;
		Committer = committer;
		Preview = preview;
		Logger = logger;
		State = state;
	}
}
