/// <summary>
/// Shortens text for titles and captions.
/// </summary>
public static class TextUtil
{
	/// <summary>
	/// The text cut to maxLength characters with "..." after it when it is longer; null stays
	/// null.
	/// </summary>
	public static string Truncate(string text, int maxLength)
	{
		if (text == null || text.Length <= maxLength)
			return text;
		return text.Substring(0, maxLength) + "...";
	}
}
