namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// Shows the details pane of the active Code Explorer view in the details window (bringing the
	/// window to the front when activate is set); a null view disables the window.
	/// </summary>
	public delegate void CodeExplorerDetailsCallback(ICodeExplorerDetailsView view, bool activate);
}
