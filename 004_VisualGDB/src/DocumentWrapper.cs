using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The outline of one version of a document, with the resolver of positions in that version and
/// the edit generation it was made for.
/// </summary>
public class DocumentWrapper : IReconstructedSemanticOutline
{
	public ISemanticOutlineNode[] TopLevelNodes { get; }
	public ISemanticOutlineParser Parser { get; }
	public string AILanguageHint { get; }
	public readonly ICoordinateResolver Resolver;
	public readonly int EditGeneration;

	public DocumentWrapper(ISemanticOutlineNode[] topLevelNodes, ISemanticOutlineParser parser, string languageHint, ICoordinateResolver resolver, int editGeneration)
	{
		TopLevelNodes = topLevelNodes;
		Parser = parser;
		AILanguageHint = languageHint;
		Resolver = resolver;
		EditGeneration = editGeneration;
	}
}
