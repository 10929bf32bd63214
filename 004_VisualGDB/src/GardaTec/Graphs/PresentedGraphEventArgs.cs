using System;

namespace GardaTec.Graphs
{
	/// <summary>
	/// What changed in the visual state of a placed graph document; each kind is a nested class.
	/// </summary>
	public abstract class PresentedGraphEventArgs : EventArgs
	{
		/// <summary>
		/// The X bounds of the document's data changed (new samples or series).
		/// </summary>
		public class DataBoundsChanged : PresentedGraphEventArgs
		{
		}

		/// <summary>
		/// A forced X range of the document or a forced Y range of one of its bands was set.
		/// </summary>
		public class ForcedRangeChanged : PresentedGraphEventArgs
		{
			public readonly PlacedGraphDocument.PlacedBand Band;

			public ForcedRangeChanged(PlacedGraphDocument.PlacedBand bandIfY)
			{
				Band = bandIfY;
			}
		}
	}
}
