/*
 * Extends ComboBox with prefix and suffix item templates, popup header, footer and overlay
 * elements, per-item deletion and a keyboard focus workaround. Deletion goes to
 * CustomDeleteHandler when one is attached, otherwise it removes the item from ItemsSource. When
 * keyboard focus leaves for a particular adorner host that encloses the control, focus is pulled
 * back instead of letting the base class react.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Resources;
using System.Windows.Documents;
using System.Windows.Input;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	public partial class ComboBoxWithMargins : ComboBox, IComboBoxLikeControl
	{
		public DataTemplate ItemPrefixTemplate { get; set; } = new DataTemplate();
		public DataTemplate ItemSuffixTemplate { get; set; } = new DataTemplate();

		List<KeyValuePair<object, object>> _OldResources = new List<KeyValuePair<object, object>>();

		public ComboBoxWithMargins()
		{
			InitializeComponent();
		}

		public bool LimitPopupWidth { get; set; }

		public FrameworkElement PopupHeader { get; set; }
		public FrameworkElement PopupFooter { get; set; }
		public FrameworkElement PopupOverlay { get; set; }
		public event Action<object> CustomDeleteHandler;

		public static readonly DependencyProperty HighlightSelectionWhenFocusedProperty
			= DependencyProperty.Register("HighlightSelectionWhenFocused", typeof(bool), typeof(ComboBoxWithMargins), new PropertyMetadata(false));

		public bool HighlightSelectionWhenFocused
		{
			get { return (bool)GetValue(HighlightSelectionWhenFocusedProperty); }
			set { SetValue(HighlightSelectionWhenFocusedProperty, value); }
		}

		private void DeleteItem_Click(object sender, RoutedEventArgs e)
		{
			// A subscribed handler replaces the default removal completely and receives the
			// clicked element's DataContext; without one, an ItemsSource that is not an IList is
			// left untouched.
			if (CustomDeleteHandler != null)
			{
				CustomDeleteHandler((sender as FrameworkElement).DataContext);
				return;
			}
			IList list = ItemsSource as IList;
			if (list == null)
				return;
			var itemToDelete = (sender as FrameworkElement).DataContext;
			list.Remove(itemToDelete);
		}

		bool IComboBoxLikeControl.IsEditable => IsEditable;

		static bool IsParentOf(DependencyObject potentialParent, DependencyObject child)
		{
			// The walk starts at the child itself, so an element counts as its own parent.
			for (var current = child; current != null; current = VisualTreeHelper.GetParent(current))
				if (current == potentialParent)
					return true;
			return false;
		}

		int _FocusWorkaroundInProgress;

		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			if (!IsKeyboardFocusWithin && _FocusWorkaroundInProgress == 0)
			{
				// Applies only when the focused element is an AdornerDecorator whose child's type
				// is named AvalonAdapter and which contains this control; focus is then moved back
				// here and the base handler is skipped. The counter keeps a re-entrant call during
				// Focus from starting the workaround again.
				if (((Keyboard.PrimaryDevice.FocusedElement as AdornerDecorator)?.Child?.GetType())?.Name == "AvalonAdapter" && IsParentOf((DependencyObject)Keyboard.PrimaryDevice.FocusedElement, this))
				{
					try
					{
						_FocusWorkaroundInProgress++;
						Keyboard.PrimaryDevice.Focus(this);
						return;
					}
					finally
					{
						_FocusWorkaroundInProgress--;
					}
				}
			}
			base.OnIsKeyboardFocusWithinChanged(e);
		}

		private void FixPopupResources(object sender, RoutedEventArgs e)
		{
			var popup = sender as Popup;
			foreach (var kv in _OldResources)
			{
				// Removing first keeps Add from failing on a key already present in the popup's
				// resources.
				popup.Resources.Remove(kv.Key);
				popup.Resources.Add(kv.Key, kv.Value);
			}
		}
	}
}
