/// <summary>
/// The kind of color theme the IDE shows, which picks the variant of a themed image
/// (ImageKeyMapper.GetTokenThemedIndex).
/// </summary>
public enum ThemeMode
{
	Light,
	Dark,
	HighContrast,
}
