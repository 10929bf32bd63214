/*
 * Icons a navigation bar item can show, including a None choice.
 */
namespace CppProjectEngine.GUI.WPF.Bars.Models
{
	public enum AdvancedNavigationBarIcon
	{
		LoadInProgress,
		CppProject,
		CppSource,
		CppHeader,
		Warning,
		Folder,
		Error,
		None
	}
}
