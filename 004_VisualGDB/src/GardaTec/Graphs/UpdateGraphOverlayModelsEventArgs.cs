using System;
using System.Windows;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Raised by the presenter each time the mouse moves over the graph, so that the owner can
	/// update the overlays (highlighted point, range functions) of the document.
	/// </summary>
	public class UpdateGraphOverlayModelsEventArgs : EventArgs
	{
		public readonly PlacedGraphDocument Document;
		public readonly Point Position;

		public UpdateGraphOverlayModelsEventArgs(PlacedGraphDocument document, Point position)
		{
			Document = document;
			Position = position;
		}
	}
}
