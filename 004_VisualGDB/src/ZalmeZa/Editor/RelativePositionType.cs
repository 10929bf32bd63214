namespace ZalmeZa.Editor
{
	/// <summary>
	/// Where a caret step goes from the current position.
	/// </summary>
	public enum RelativePositionType
	{
		Left,
		Right,
		Up,
		Down,
		PageUp,
		PageDown,
		LineStart,
		LineEnd,
		DocumentStart,
		DocumentEnd,
	}
}
