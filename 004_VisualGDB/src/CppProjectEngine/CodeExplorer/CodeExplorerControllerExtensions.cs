namespace CppProjectEngine.CodeExplorer
{
	public static class CodeExplorerControllerExtensions
	{
		/// <summary>
		/// True while the explorer shows a view that is enabled (the symbol browser is in use, so the
		/// code-sense host holds back its code jumps).
		/// </summary>
		public static bool IsActiveOrPending(this ICodeExplorerController controller) => controller?.ActiveView?.IsEnabled ?? false;
	}
}
