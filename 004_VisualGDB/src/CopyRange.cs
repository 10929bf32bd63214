/// <summary>
/// A range between two positions of an editor view (a selection). Start is where the selection
/// began, so it can come after End when the selection was made backwards.
/// </summary>
public struct CopyRange
{
	public readonly CharPosition Start;

	public readonly CharPosition End;

	public CopyRange(CharPosition start, CharPosition end)
	{
		Start = start;
		End = end;
	}

	public bool IsValid => Start.IsValid && End.IsValid;

	/// <summary>
	/// Valid, and the two ends are different places.
	/// </summary>
	public bool IsNonEmpty => IsValid && (Start.Line != End.Line || Start.Element != End.Element || Start.Offset != End.Offset);

	/// <summary>
	/// The same range with its ends in the view's order (Start first). A range whose ends the
	/// view cannot compare comes back unchanged.
	/// </summary>
	public CopyRange Clamped(TextEditorBase view)
	{
		if (view != null && view.CompareLocations(Start, End) > 0)
			return new CopyRange(End, Start);
		return this;
	}
}
