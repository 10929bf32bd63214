namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The details pane of a Code Explorer view (the members, callers and references of the symbol
	/// chosen in it), shown in a tool window of its own. The window tells the view when it is shown
	/// or hidden, so that a hidden pane does not compute its nodes.
	/// </summary>
	public interface ICodeExplorerDetailsView
	{
		void OnIsVisibleChanged(bool isVisible);
	}
}
