/*
 * Event-argument types for a HyperGrid list: item clicks carry the item container and pointer
 * kind, selection changes carry an array of selected items, and drops wrap the drag event with the
 * container under the pointer.
 */
using System;


using System.Windows;
using System.Windows.Controls;

using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	public class HyperListBoxItemClickedEventArgs : EventArgs
	{
		public readonly HyperGridBoxItem Item;
		public readonly PointerUpdateKind Kind;

		public HyperListBoxItemClickedEventArgs(HyperGridBoxItem item, PointerUpdateKind kind)
		{
			Item = item;
			Kind = kind;

		}
	}

	public class HyperListBoxSelectionChangedEventArgs : EventArgs
	{
		public object[] AllSelectedItems;

		public HyperListBoxSelectionChangedEventArgs(object[] allSelectedItems)
		{
			AllSelectedItems = allSelectedItems;
		}
	}

	public class HyperListBoxDropEventArgs : EventArgs
	{
		private readonly DragEventArgs _OriginalEvent;
		private readonly HyperGridBoxItem _TargetItemPresenter;

		public HyperListBoxDropEventArgs(DragEventArgs e, HyperGridBoxItem item)
		{
			_OriginalEvent = e;
			_TargetItemPresenter = item;
		}

		public DragEventArgs OriginalEvent => _OriginalEvent;
		public HyperGridBoxItem TargetItemPresenter => _TargetItemPresenter;

		/// <summary>
		/// GetTarget returns null when there is no target container or its DataContext is not a Ty.
		/// </summary>
		public Ty GetData<Ty>() where Ty : class => PortableDragDrop.GetDataPortable<Ty>(OriginalEvent);
		public Ty GetTarget<Ty>() where Ty : class => _TargetItemPresenter?.DataContext as Ty;
	}
}
