/// <summary>
/// The IDE's fonts and colours as the package's services read them (VisualStudioColorProvider,
/// the package's FontsAndColorsReader): the theme's colours for the code-sense views.
/// </summary>
public interface ThemeProviderBase
{
	FontColorTheme GetFontColorTheme();
}
