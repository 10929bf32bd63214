namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The Code Explorer window's switch between its views (globals, outline...): the views it
	/// offers, the one chosen and the view it shows.
	/// </summary>
	public interface ICodeExplorerController
	{
		ICodeExplorerViewMode[] ViewModes { get; }
		ICodeExplorerViewMode SelectedViewMode { get; set; }
		ICodeExplorerView ActiveView { get; }
	}
}
