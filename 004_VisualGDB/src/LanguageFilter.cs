/// <summary>
/// A language a snippet is limited to: Value is stored in the item's Description, and a null
/// Value stands for all languages.
/// </summary>
public class LanguageFilter
{
	public readonly string Value;
	public readonly string DisplayName;

	public LanguageFilter(string value, string displayName)
	{
		Value = value;
		DisplayName = displayName;
	}

	public override string ToString() => DisplayName;
}
