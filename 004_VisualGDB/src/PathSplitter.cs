/// <summary>
/// Splits and trims the text of paths and command lines.
/// </summary>
public static class PathSplitter
{
	/// <summary>
	/// Trim that lets null through.
	/// </summary>
	public static string SafeTrim(string text) => text?.Trim();

	/// <summary>
	/// The text after the first separator ("break main" gives "main" for ' '); defaultValue when
	/// the text is null or has no separator.
	/// </summary>
	public static string GetTextAfterFirst(string text, char separator, string defaultValue)
	{
		int index = text?.IndexOf(separator) ?? -1;
		return index < 0 ? defaultValue : text.Substring(index + 1);
	}
}
