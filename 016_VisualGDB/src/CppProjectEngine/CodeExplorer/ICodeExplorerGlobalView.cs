namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The Code Explorer view of the solution's global symbols; the language service looks for it
	/// among the window's view modes when it is asked to show a symbol globally.
	/// </summary>
	public interface ICodeExplorerGlobalView : ICodeExplorerView
	{
	}
}
