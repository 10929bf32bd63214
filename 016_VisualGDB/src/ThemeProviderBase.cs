/// <summary>
/// The IDE's fonts and colours as the package's services read them (VisualStudioColorProvider,
/// the package's FontsAndColorsReader): the theme's colours for the code-sense views.
/// </summary>
public interface ThemeProviderBase
{
	FontColorTheme GetFontColorTheme();

	/// <summary>
	/// The editor's text colours (Data: plain text, Selection) and the memory windows' colours and font.
	/// </summary>
	CppProjectEngine.Interfaces.EditorTheme GetMemoryViewTheme();
}
