namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// A scroll bar anchor of a memory view given as the address that the view starts at.
	/// </summary>
	public class VisualStudioScrollbarPosition
	{
		public readonly ulong Position;

		public VisualStudioScrollbarPosition(ulong position)
		{
			Position = position;
		}
	}
}
