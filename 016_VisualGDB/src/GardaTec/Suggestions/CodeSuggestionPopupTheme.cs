using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Suggestions
{
	/// <summary>
	/// The look of the code suggestion popup, as the theming engine hands it out (the package
	/// registers its factory, VisualStudioColorProvider.RegisterThemes): the IDE's font for
	/// completion lists, and the largest height of the popup that the user set for the language
	/// service (200 without one).
	/// </summary>
	public class CodeSuggestionPopupTheme
	{
		public PortableFontSpecifier Font;
		public int MaxHeight;
	}
}
