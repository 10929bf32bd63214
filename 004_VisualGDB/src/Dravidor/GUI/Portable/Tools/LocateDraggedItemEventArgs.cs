using System;
using System.Windows;

namespace Dravidor.GUI.Portable.Tools
{
	/// <summary>
	/// Raised when the user starts dragging an item: OriginalItem is the item under the pointer,
	/// and DraggedItem, what the drag carries, starts as the same item. A handler may replace it
	/// (the drag does not start when it is null) and narrow Effects.
	/// </summary>
	public class LocateDraggedItemEventArgs : EventArgs
	{
		public readonly object OriginalItem;
		public object DraggedItem { get; set; }
		public DragDropEffects Effects { get; set; } = DragDropEffects.Copy | DragDropEffects.Move;

		public LocateDraggedItemEventArgs(object originalItem)
		{
			OriginalItem = originalItem;
			DraggedItem = originalItem;
		}
	}
}
