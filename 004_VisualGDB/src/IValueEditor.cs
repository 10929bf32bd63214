/// <summary>
/// A property whose value is edited as text with an optional drop-down of suggested values (the
/// property grids of the option pages and PropertyDescriptors' value descriptor show it).
/// </summary>
public interface IValueEditor
{
	/// <summary>
	/// Null when the property has no drop-down.
	/// </summary>
	object[] SuggestedValues { get; }

	object Value { get; set; }

	/// <summary>
	/// False when only the suggested values may be chosen.
	/// </summary>
	bool SupportsCustomValues { get; }

	bool IsDefaultValue(object value);
}
