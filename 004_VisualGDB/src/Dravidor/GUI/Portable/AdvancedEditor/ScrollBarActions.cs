namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// A step the user asks a scroll bar for; Minus moves toward the start, Plus toward the end.
	/// </summary>
	public enum ScrollBarActions
	{
		None,
		SmallMinus,
		SmallPlus,
		ViewportMinus,
		ViewportPlus,
		WheelMinus,
		WheelPlus,
	}
}
