using ObroVex.GUI.Models;
using ZalmeZa.Documents;

/// <summary>
/// A view of one file that shows which of its code an AI session's request takes in (an editor's
/// marks of the scopes; AIChatView.ScopeWatchers): Workspace2 tells it when an auxiliary scope in
/// its file is added, removed or changed, and when the annotation of the primary scope changed.
/// </summary>
public interface IScopeWatcher
{
	/// <summary>
	/// The file that the view shows.
	/// </summary>
	DocumentPath FilePath { get; }

	/// <summary>
	/// An auxiliary scope of the file changed; a null item means that every scope may have.
	/// </summary>
	void OnScopeChanged(AuxiliaryScopeItem item, ScopeChangeKind kind);

	/// <summary>
	/// The text about the primary scope (Workspace2.PrimaryScopeAnnotationText) changed.
	/// </summary>
	void OnAnnotationChanged();
}
