/// <summary>
/// Follows the lines of a document as its language tokenizes them (to add icons next to tokens,
/// for example).
/// </summary>
public interface IEditorBackend
{
	void OnLineTokenized(LineTokenizedContext context);
}
