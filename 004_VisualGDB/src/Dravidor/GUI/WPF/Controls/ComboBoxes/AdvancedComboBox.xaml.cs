/*
 * A ComboBox with XAML-defined layout, item prefix and suffix templates, popup header, footer and
 * overlay elements, and per-item deletion. Deleting an item calls CustomDeleteHandler if one is
 * subscribed; otherwise it removes the item from ItemsSource when that source is an IList.
 * ReplaceResource records any previously resolved value before overriding a resource locally, and
 * FixPopupResources copies those saved values into a popup's resources. A focus workaround pulls
 * keyboard focus back when it moves to an ancestor AdornerDecorator whose child type is named
 * "AvalonAdapter".
 */
using Dravidor.GUI.Portable.Controls.RuleBased;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	/// <summary>
	/// Interaction logic for AdvancedComboBox.xaml
	/// </summary>
	public partial class AdvancedComboBox : ComboBox, IComboBoxLikeControl
	{
		public AdvancedComboBox()
		{
			InitializeComponent();
		}
		public static readonly DependencyProperty HighlightSelectionWhenFocusedProperty = DependencyProperty.Register(nameof(HighlightSelectionWhenFocused), typeof(bool), typeof(AdvancedComboBox), new PropertyMetadata(false));
		public bool HighlightSelectionWhenFocused
		{
			get { return (bool)GetValue(HighlightSelectionWhenFocusedProperty); }
			set { SetValue(HighlightSelectionWhenFocusedProperty, value); }
		}

		public DataTemplate ItemPrefixTemplate { get; set; } = new DataTemplate();
		public DataTemplate ItemSuffixTemplate { get; set; } = new DataTemplate();
		public bool LimitPopupWidth { get; set; }
		public FrameworkElement PopupHeader { get; set; }
		public FrameworkElement PopupFooter { get; set; }
		public FrameworkElement PopupOverlay { get; set; }

		bool IComboBoxLikeControl.IsEditable => IsEditable;

		public event Action<object> CustomDeleteHandler;

		void DeleteItem_Click(object sender, RoutedEventArgs e)
		{
			if (CustomDeleteHandler != null)
			{
				// The clicked element's DataContext is the item; a subscribed handler fully
				// replaces the default removal.
				CustomDeleteHandler(((FrameworkElement)sender).DataContext);
				return;
			}
			// A non-IList ItemsSource means nothing is removed.
			var list = ItemsSource as System.Collections.IList;
			if (list == null)
				return;

			var item = ((FrameworkElement)sender).DataContext;
			list.Remove(item);
		}

		/// <summary>
		/// Reentry guard: the Focus call below raises this override again, and a nonzero count
		/// skips the workaround on that nested call.
		/// </summary>
		int _FocusWorkaroundInProgress;

		System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<object, object>> _OldResources = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<object, object>>();
		private void ReplaceResource(object key, object value)
		{
			// TryFindResource also searches ancestors and application resources, so the saved
			// value may come from outside this control.
			var old = TryFindResource(key);
			if (old != null)
				_OldResources.Add(new System.Collections.Generic.KeyValuePair<object, object>(key, old));
			Resources.Remove(key);
			Resources.Add(key, value);
		}

		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			if (!IsKeyboardFocusWithin && _FocusWorkaroundInProgress == 0)
			{
				if (Keyboard.PrimaryDevice.FocusedElement is AdornerDecorator dec)
				{
					// IsParentOf confirms that the decorator holding focus encloses this combo
					// box.
					if (dec.Child?.GetType()?.Name == "AvalonAdapter" && IsParentOf(dec, this))
					{
						try
						{
							_FocusWorkaroundInProgress++;
							Keyboard.PrimaryDevice.Focus(this);
						}
						finally
						{
							_FocusWorkaroundInProgress--;
						}
						// Skipping base here hides the transient focus loss from the base
						// ComboBox.
						return;
					}
				}
			}
			base.OnIsKeyboardFocusWithinChanged(e);
		}

		void FixPopupResources(object sender, RoutedEventArgs e)
		{
			var popup = sender as Popup;
			foreach (var old in _OldResources)
			{
				// Removing first avoids the duplicate-key exception that Add would throw.
				popup.Resources.Remove(old.Key);
				popup.Resources.Add(old.Key, old.Value);
			}
		}

		static bool IsParentOf(DependencyObject potentialParent, DependencyObject child)
		{
			// The walk starts at the child itself, so an element counts as its own parent.
			for (var focusable = child; focusable != null; focusable = VisualTreeHelper.GetParent(focusable))
				if (focusable == potentialParent)
					return true;
			return false;
		}
	}
}
