/*
 * A WPF control base that keeps its own ordered list of child visuals and turns WPF keyboard, text
 * and preview mouse input into the portable event types. The nested ChildCollection holds the list
 * that backs GetVisualChild, VisualChildrenCount and LogicalChildren, and it registers or
 * unregisters each child with the control as it changes the list. The key and text overrides are
 * sealed: each calls the base handler first, then builds a portable event, passes it to
 * OnPortableKeyboardEvent, and copies a Handled flag back onto the WPF event. Property changes
 * reach subclasses as PortablePropertyChangedEventArgs before the base handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using VisualGDBExtensibility;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableAdvancedControl : Control
	{
		protected ChildCollection Children { get; }

		protected double GetActualWidth() => ActualWidth;
		protected double GetActualHeight() => ActualHeight;
		
		public PortableAdvancedControl()
		{
			Children = new ChildCollection(this);
		}

		/// <summary>
		/// Makes the control both the visual and the logical parent of v. It is private, and only
		/// the nested ChildCollection calls it.
		/// </summary>
		void DoAddChild(Visual v)
		{
			AddVisualChild(v);
			AddLogicalChild(v);
		}
		/// <summary>
		/// Enumerates the same list that serves as the visual children, so the logical tree and the
		/// visual tree hold the same items in the same order.
		/// </summary>
		protected override System.Collections.IEnumerator LogicalChildren
		{
			get
			{
				return Children.GetEnumerator();
			}
		}

		/// <summary>
		/// The index is a position in the ChildCollection list, and later entries are drawn over
		/// earlier ones. An index outside 0..Count-1 throws from the List indexer.
		/// </summary>
		protected sealed override Visual GetVisualChild(int index)
		{
			return  Children[index];
		}

		protected sealed override int VisualChildrenCount
		{
			get
			{
				return Children.Count;
			}
		}

		protected sealed override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// The portable override runs before base.OnPropertyChanged, so a subclass sees the
			// change before WPF's own handling of it.
			OnPropertyChanged(new PortablePropertyChangedEventArgs(e));
			base.OnPropertyChanged(e);
		}

		protected virtual void OnPropertyChanged(PortablePropertyChangedEventArgs e){}

		protected virtual void OnPortableKeyboardEvent(KeyHandledEventArgs evt)
		{
		}

		protected sealed override void OnKeyDown(KeyEventArgs e)
		{
			// A subclass that sets Handled marks the routed event handled, which stops the later
			// handlers that do not ask for handled events. A Handled value set elsewhere is never
			// cleared here.
			base.OnKeyDown(e);
			var evt = PortableKeyboard.TranslateKeyEvent(e);
			OnPortableKeyboardEvent(evt);
			if(evt.Handled)
				e.Handled = true;
		}

		protected sealed override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			// Builds the key-up event directly instead of through TranslateKeyEvent, so Key.System
			// is not swapped for SystemKey here, unlike in OnKeyDown.
			var evt = new KeyHandledEventArgs.KeyUpEventArgs(PortableKeyboard.TranslateKeyCode(e.Key), PortableKeyboard.GetKeyModifiers(e));
			OnPortableKeyboardEvent(evt);
			if (evt.Handled)
				e.Handled = true;
		}

		protected sealed override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			var evt = new KeyHandledEventArgs.TextInputEventArgs(e.Text);
			OnPortableKeyboardEvent(evt);
			if (evt.Handled)
				e.Handled = true;
		}
		/// <summary>
		/// Reads the keyboard state at the moment of access, not the state stored at an earlier
		/// event.
		/// </summary>
		protected Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers LastKnownKeyModifiers => PortableKeyboard.GetCurrentKeyModifiers();

		protected event EventHandler<PointerWheelEventArgs> PreviewMouseWheel;
		/// <summary>
		/// Sealed, unlike the other three mouse overrides. Each one raises its protected event
		/// after the base handler and wraps the WPF args; with no subscribers it does nothing more.
		/// </summary>
		protected sealed override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			base.OnPreviewMouseWheel(e);
			PreviewMouseWheel?.Invoke(this, new PointerWheelEventArgs(e));
		}

		protected event EventHandler<PointerPressedEventArgs> PreviewMouseDown;
		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseDown(e);
			PreviewMouseDown?.Invoke(this, new PointerPressedEventArgs(e));
		}

		protected event EventHandler<PointerReleasedEventArgs> PreviewMouseUp;
		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			base.OnPreviewMouseUp(e);
			PreviewMouseUp?.Invoke(this, new PointerReleasedEventArgs(e));
		}

		protected event EventHandler<PointerEventArgs> PreviewMouseMove;
		protected override void OnPreviewMouseMove(MouseEventArgs e)
		{
			base.OnPreviewMouseMove(e);
			PreviewMouseMove?.Invoke(this, new PointerEventArgs(e));
		}

		/// <summary>
		/// List order is the visual index order that GetVisualChild uses. Every change here keeps
		/// the list and the control's visual and logical parentage in step.
		/// </summary>
		public class ChildCollection : IEnumerable<Visual>
		{
			private readonly PortableAdvancedControl _Control;
			private List<Visual> _VisualChildren = new List<Visual>();
			public ChildCollection(PortableAdvancedControl control)
			{
				_Control = control;
			}

			public int Count => _VisualChildren.Count;
			public Visual this[int index] => _VisualChildren[index];
			public IEnumerator<Visual> GetEnumerator() => _VisualChildren.GetEnumerator();
			public void Clear()
			{
				// Detaches every child from both trees before emptying the list, while the items
				// can still be reached.
				foreach(var item in _VisualChildren)
				{
					_Control.RemoveVisualChild(item);
					_Control.RemoveLogicalChild(item);
				}
				_VisualChildren.Clear();
			}

			public void Remove(Visual visual)
			{
				_VisualChildren.Remove(visual);
				_Control.RemoveVisualChild(visual);
				_Control.RemoveLogicalChild(visual);
			}

			public void RemoveAll<ChildTy>(HashSet<ChildTy> items) where ChildTy : Visual
			{
				// Checks the type before the cast, so visuals of other types stay in the list. The
				// loop then detaches the members of the set.
				_VisualChildren.RemoveAll(x => (x is ChildTy) && items.Contains((ChildTy)x));
				foreach (var item in items)
				{
					_Control.RemoveVisualChild(item);
					_Control.RemoveLogicalChild(item);
				}
			}

			public void AddRange(IEnumerable<Visual> items)
			{
				// Appends all items, then registers each one with the control, in the same order.
				_VisualChildren.AddRange(items);
				foreach (var i in items)
					_Control.DoAddChild(i);
			}

			public void Add(Visual v)
			{
				_VisualChildren.Add(v);
				_Control.DoAddChild(v);
			}

			public void Insert(int index, Visual v)
			{
				// Index may range from 0 to Count. Inserting at 0 places the visual under all the
				// others.
				_VisualChildren.Insert(index, v);
				_Control.DoAddChild(v);
			}

			public void RemoveRange(int index, int count)
			{
				// Detaches the entries before removing them, because their positions are read from
				// the list. Example: index 2 and count 3 detach entries 2, 3 and 4. A count of 0
				// changes nothing.
				for(int i=0; i<count; i++)
				{
					_Control.RemoveVisualChild(_VisualChildren[index + i]);
					_Control.RemoveLogicalChild(_VisualChildren[index + i]);
				}
				_VisualChildren.RemoveRange(index, count);
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _VisualChildren.GetEnumerator();
		}
	}
}
