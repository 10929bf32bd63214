using System.Text;

/// <summary>
/// What the makefile updaters share when they write a list of words (sources, directories,
/// macros) into a make variable.
/// </summary>
internal static class FallbackUpdaters
{
	/// <summary>
	/// The words joined by spaces, itemsPerLine of them on each line: further lines start with a
	/// tab, and Makefile.Assignment writes the continuation backslash before each break. With
	/// itemsPerLine 0 (or less) all words stay on one line.
	/// </summary>
	public static string b(string[] items, int itemsPerLine)
	{
		StringBuilder result = new StringBuilder();
		for (int i = 0; i < items.Length; i++)
		{
			if (i > 0)
				result.Append(itemsPerLine > 0 && i % itemsPerLine == 0 ? " \r\n\t" : " ");
			result.Append(items[i]);
		}
		return result.ToString();
	}
}
