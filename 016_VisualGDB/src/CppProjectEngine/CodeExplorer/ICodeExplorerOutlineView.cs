namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The Code Explorer view of the current file's outline; the language service switches the
	/// window to it when it is asked to show the outline.
	/// </summary>
	public interface ICodeExplorerOutlineView : ICodeExplorerView
	{
	}
}
