/// <summary>
/// The references of the symbol at the caret that the editor highlights (ParseRequestHandler's
/// brace matching): the ranges to mark, with the entities they refer to.
/// </summary>
public class ReferenceHighlight : ScopeInfo
{
	public readonly EntityReferences[] References;

	public ReferenceHighlight(EntityReferences[] references, ZalmeZa.Editor.Coordinates.SourceRange[] ranges)
		: base(ranges)
	{
		References = references;
	}
}
