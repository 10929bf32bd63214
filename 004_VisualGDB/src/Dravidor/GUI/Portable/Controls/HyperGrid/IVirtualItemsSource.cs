namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// A list that a virtualizing box walks item by item instead of reading it whole. Generation
	/// changes whenever the items change, so layouts made for an older generation are stale.
	/// </summary>
	public interface IVirtualItemsSource
	{
		int Generation { get; }

		/// <summary>
		/// A null position starts at the first item; returns null when nothing stands there.
		/// </summary>
		ITemporaryVirtualItemWalker WalkItems(VirtualItemPosition position);

		VirtualListScrollBarModel OnLayoutCompleted(bool isReverse, LayoutCompletedSummary summary);

		event ArgsEventHandler<IVirtualItemsSource, VirtualItemsSourceEventArgs> HandleEvent;
	}
}
