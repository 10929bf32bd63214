namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// What a memory view asks its document for when it lays out its first row: the row at a
	/// scroll bar anchor, the row that a row shown before is now, or the row at a relative position
	/// of the scroll bar (0 to 1); the row at address 0 when none of them is given.
	/// </summary>
	public class LayoutRowRequest
	{
		public object ScrollbarAnchor;
		public ILayoutPass ReferenceRow;
		public double? RelativePosition;
		public MemoryLayoutParameters Parameters;
	}
}
