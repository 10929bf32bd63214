namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The details pane of the outline view (the symbols, relations or references of the entity at
	/// the caret).
	/// </summary>
	public interface ICodeExplorerOutlineDetailsView : ICodeExplorerDetailsView
	{
	}
}
