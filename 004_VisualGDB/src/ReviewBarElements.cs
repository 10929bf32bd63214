/// <summary>
/// The elements that an AI session places at the ends of the changeset review bar above the
/// editor (CreateOptions.BarElements): the WPF elements to show, or null for an empty end.
/// </summary>
public struct ReviewBarElements
{
	public object Left;
	public object Right;
}
