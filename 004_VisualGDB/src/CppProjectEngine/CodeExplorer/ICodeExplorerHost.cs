namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// A Code Explorer view as the window and the language service that host it see it: they tell
	/// it when it is shown (Ready/Active) or hidden, and it refreshes or stops accordingly.
	/// </summary>
	public interface ICodeExplorerHost
	{
		void OnStateChanged(CodeExplorerState state);
	}
}
