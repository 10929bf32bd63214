using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.Tools
{
	/// <summary>
	/// Starts drag-and-drop of the items shown as direct children of an area: a left press on an
	/// item followed by a move past the system drag distance asks LocateDraggedItem what to drag,
	/// then runs the drag. Disposing detaches it from the area.
	/// </summary>
	public class DragController : IDisposable
	{
		readonly FrameworkElement _Area;
		Point? _PressPoint;
		object _PressedItem;

		public event EventHandler<LocateDraggedItemEventArgs> LocateDraggedItem;

		public DragController(FrameworkElement area)
		{
			_Area = area;
			_Area.PreviewMouseLeftButtonDown += Area_PreviewMouseLeftButtonDown;
			_Area.PreviewMouseMove += Area_PreviewMouseMove;
			_Area.PreviewMouseLeftButtonUp += Area_PreviewMouseLeftButtonUp;
		}

		/// <summary>
		/// The data of the child of the area that contains the element, or null outside any child.
		/// </summary>
		object FindItem(DependencyObject element)
		{
			while (element != null && element != _Area)
			{
				var parent = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
				if (parent == _Area)
					return (element as FrameworkElement)?.DataContext;
				element = parent;
			}
			return null;
		}

		void Area_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_PressPoint = e.GetPosition(_Area);
			_PressedItem = FindItem(e.OriginalSource as DependencyObject);
		}

		void Area_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_PressPoint = null;
			_PressedItem = null;
		}

		void Area_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (_PressPoint == null || e.LeftButton != MouseButtonState.Pressed)
				return;
			var offset = e.GetPosition(_Area) - _PressPoint.Value;
			if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;

			// One press starts at most one drag.
			var item = _PressedItem;
			_PressPoint = null;
			_PressedItem = null;
			if (item == null)
				return;

			var args = new LocateDraggedItemEventArgs(item);
			LocateDraggedItem?.Invoke(this, args);
			if (args.DraggedItem != null && args.Effects != DragDropEffects.None)
				PortableDragDrop.DoDragDrop(_Area, e, args.DraggedItem, args.Effects);
		}

		public void Dispose()
		{
			_Area.PreviewMouseLeftButtonDown -= Area_PreviewMouseLeftButtonDown;
			_Area.PreviewMouseMove -= Area_PreviewMouseMove;
			_Area.PreviewMouseLeftButtonUp -= Area_PreviewMouseLeftButtonUp;
		}
	}
}
