namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// A position in an IVirtualItemsSource that is valid only until the source changes; to keep a
	/// position over changes, start tracking it.
	/// </summary>
	public interface ITemporaryVirtualItemWalker
	{
		object Item { get; }
		bool IsFirstItem { get; }
		IVirtualItemsSource Collection { get; }

		/// <summary>
		/// Returns null past either end.
		/// </summary>
		ITemporaryVirtualItemWalker Advance(bool forward);

		ITrackedVirtualItemReference StartTracking(VirtualItemTrackingMode mode, string debugHint);

		/// <summary>
		/// A selection set that starts with this item as its only member and its range anchor.
		/// </summary>
		ITrackedVirtualItemSet CreateTrackingSet();
	}
}
