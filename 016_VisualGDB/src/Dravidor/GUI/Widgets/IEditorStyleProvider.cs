using CppProjectEngine.Interfaces;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace Dravidor.GUI.Widgets
{
	/// <summary>
	/// What the memory editor widgets are drawn with: the icon rules of their rows and the colour
	/// theme and font of the IDE's memory windows (the package's EditorThemeProvider).
	/// </summary>
	public interface IEditorStyleProvider
	{
		IPresentationRuleCollection PresentationRules { get; }

		EditorTheme LoadMemoryEditorTheme();
	}
}
