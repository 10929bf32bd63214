namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// The details pane of the global symbols view (the members, callers and references of the
	/// chosen symbols).
	/// </summary>
	public interface ICodeExplorerGlobalDetailsView : ICodeExplorerDetailsView
	{
	}
}
