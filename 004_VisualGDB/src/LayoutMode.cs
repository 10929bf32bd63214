/// <summary>
/// Orientation choice. Unset is zero, the default for a new field.
/// </summary>
public enum LayoutMode
{
	Unset,
	Horizontal,
	Vertical,
}
