/*
 * Lists the highlight states a semantic tree node can take: none, bottom or top.
 */
namespace CppProjectEngine.CodeExplorer
{
	public enum SemanticTreeNodeHighlight
	{
		None,
		Bottom,
		Top
	}
}
