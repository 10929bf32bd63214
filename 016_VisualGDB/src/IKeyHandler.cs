using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The editor side of the package's own completion popup (CompletionSetAdapter's key handler):
/// where completion started, the text typed since, and each character typed while the popup is
/// open, which commits the selected entry where it is a commit key.
/// </summary>
public interface IKeyHandler
{
	SourceCoordinates StartCoordinates { get; }

	bool IsDisposed { get; }

	/// <summary>
	/// ch typed after text with the entry at index selected (-1: none; suppressSelection: the
	/// selection is not to be committed); committed tells whether an entry was committed.
	/// </summary>
	CharacterInterceptResult ProcessTypedChar(string text, char ch, int index, bool suppressSelection, out bool committed);

	TextResult GetCurrentTextRange();
}
