/// <summary>
/// The entries of a completion list, as a completion result hands them to the editor.
/// </summary>
public interface ISuggestionSource
{
	ILimitBase[] GetItems();
}
