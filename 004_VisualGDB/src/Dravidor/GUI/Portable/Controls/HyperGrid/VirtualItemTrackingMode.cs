namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	public enum VirtualItemTrackingMode
	{
		/// <summary>
		/// Stays at the same index (moved back to the last item when the list shrinks).
		/// </summary>
		KeepPosition,
		/// <summary>
		/// Follows the item; refers to nothing once the item is removed.
		/// </summary>
		SameItemOrNone,
	}
}
