/// <summary>
/// What a completion popup did with a character typed while it was open (IEditorView):
/// SuppressInput keeps the character out of the document.
/// </summary>
public struct CharacterInterceptResult
{
	public bool SuppressInput;

	/// <summary>
	/// Tab and Enter commit the selected item and close the popup.
	/// </summary>
	public static bool IsCommitKey(char ch)
	{
		return ch == '\t' || ch == '\r' || ch == '\n';
	}

	/// <summary>
	/// The result of a commit made by the character: a commit key that inserted the selected item
	/// is swallowed; any other character (a '(' or '.' that commits) is still typed.
	/// </summary>
	public static CharacterInterceptResult Accept(char ch, bool itemSelected)
	{
		return new CharacterInterceptResult { SuppressInput = itemSelected && IsCommitKey(ch) };
	}
}
