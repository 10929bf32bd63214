using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The value of a makefile variable: its text, read as a list of words separated by white space.
/// </summary>
public struct ItemValue
{
	public readonly string Text;

	public ItemValue(string text)
	{
		Text = text;
	}

	public ItemValue(IEnumerable<string> values)
	{
		Text = string.Join(" ", values);
	}

	public string[] GetValues() => (Text ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

	public static ItemValue FromString(string text) => new ItemValue(text);

	public static ItemValue FromValues(string[] values) => new ItemValue(values);

	/// <summary>
	/// The words of the value followed by the given ones.
	/// </summary>
	public static ItemValue Append(ItemValue value, string[] values) => new ItemValue(value.GetValues().Concat(values));

	/// <summary>
	/// The words of the value followed by those of the given ones it does not hold yet.
	/// </summary>
	public static ItemValue Combine(ItemValue value, IEnumerable<string> values)
	{
		string[] existing = value.GetValues();
		return new ItemValue(existing.Concat(values.Where(x => !existing.Contains(x)).Distinct()));
	}

	/// <summary>
	/// The value without the given word.
	/// </summary>
	public static ItemValue Remove(ItemValue value, string word) => new ItemValue(value.GetValues().Where(x => x != word));
}
