/// <summary>
/// What the editor asks the outline to fold: comment blocks only when IncludeComments is set.
/// </summary>
public class DocumentHighlightContext
{
	public bool IncludeComments;
}
