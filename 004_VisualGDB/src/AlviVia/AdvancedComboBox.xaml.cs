/*
 * Extends the WPF ComboBox with per-item deletion, popup header, footer and overlay properties,
 * and a way to swap its keyed brushes for system colours. ApplyRegularWindowsColors overrides each
 * brush in the control's own resources through ReplaceResource. ReplaceResource first records
 * whatever value that key resolved to. FixPopupResources later copies those recorded values into a
 * popup's resources. The _FocusWorkaroundInProgress counter is shared state that stops the
 * focus-restoring override from re-entering itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalleRio;

namespace AlviVia
{
	public partial class AdvancedComboBox : ComboBox, IComboBoxLikeControl
	{
		public DataTemplate ItemPrefixTemplate { get; set; } = new DataTemplate();
		public DataTemplate ItemSuffixTemplate { get; set; } = new DataTemplate();

		/// <summary>
		/// Key/value pairs captured by ReplaceResource before each override, in call order; the
		/// list only grows, and the same key can appear more than once.
		/// </summary>
		List<KeyValuePair<object, object>> _OldResources = new List<KeyValuePair<object, object>>();

		public AdvancedComboBox()
		{
			InitializeComponent();
		}

		public bool LimitPopupWidth { get; set; }
		public FrameworkElement PopupHeader { get; set; }
		public FrameworkElement PopupFooter { get; set; }
		public FrameworkElement PopupOverlay { get; set; }

		public static readonly DependencyProperty SolidDownArrowProperty = DependencyProperty.Register("SolidDownArrow", typeof(bool), typeof(AdvancedComboBox), new PropertyMetadata(false));
		public bool SolidDownArrow { get { return (bool)GetValue(SolidDownArrowProperty); } set { SetValue(SolidDownArrowProperty, value); } }

		public event Action<object> CustomDeleteHandler;

		/// <summary>
		/// Deletes the item behind the clicked element, identified by that element's DataContext. A
		/// subscribed CustomDeleteHandler takes over completely and the list is left alone.
		/// Otherwise the item is removed from ItemsSource only when the source implements IList;
		/// any other source is silently ignored.
		/// </summary>
		private void DeleteItem_Click(object sender, RoutedEventArgs e)
		{
			if (CustomDeleteHandler != null)
			{
				CustomDeleteHandler((sender as FrameworkElement).DataContext);
				return;
			}
			var list = ItemsSource as IList;
			if (list == null)
				return;
			object o = (sender as FrameworkElement).DataContext;
			list.Remove(o);
		}

		private void ReplaceResource(object key, object value)
		{
			// TryFindResource searches beyond this control's own dictionary, so an inherited or
			// application-level brush is captured too; a null result means nothing is recorded.
			object old = TryFindResource(key);
			if (old != null)
				_OldResources.Add(new KeyValuePair<object, object>(key, old));
			// Removing first is needed because ResourceDictionary.Add throws when the key already
			// exists, for example on a second call for the same key.
			this.Resources.Remove(key);
			this.Resources.Add(key, value);
		}

		public void ApplyRegularWindowsColors()
		{
			ReplaceResource(VsBrushKeys.ComboBoxMouseOverGlyphKey, SystemColors.HighlightTextBrush);
			ReplaceResource(VsBrushKeys.ComboBoxMouseOverBackgroundGradientKey, SystemColors.ControlBrush);
			ReplaceResource(VsBrushKeys.ComboBoxMouseOverBorderKey, SystemColors.HighlightBrush);
			ReplaceResource(VsBrushKeys.ComboBoxMouseDownBackgroundKey, SystemColors.HighlightBrush);
			ReplaceResource(VsBrushKeys.ComboBoxMouseDownBorderKey, SystemColors.ActiveBorderBrush);
			ReplaceResource(VsBrushKeys.ComboBoxPopupBackgroundBeginKey, SystemColors.ControlBrush);
			ReplaceResource(VsBrushKeys.ComboBoxGlyphKey, SystemColors.ControlTextBrush);
			ReplaceResource(VsBrushKeys.ComboBoxBackgroundKey, SystemColors.ControlBrush);
			ReplaceResource(VsBrushKeys.ComboBoxBorderKey, SystemColors.ActiveBorderBrush);
			ReplaceResource(VsBrushKeys.CommandBarSelectedKey, SystemColors.HighlightBrush);
			ReplaceResource(VsBrushKeys.CommandBarTextSelectedKey, SystemColors.ControlTextBrush);
			// This compares nullable colours: when both brushes are non-solid, both sides are null
			// and compare equal, so the border also turns black in that case, not only when the
			// two colours match.
			if (((BorderBrush as SolidColorBrush)?.Color) == ((Background as SolidColorBrush)?.Color))
				BorderBrush = Brushes.Black;
		}

		/// <summary>
		/// Walks upward through visual parents starting at the child itself, so an object counts as
		/// its own parent; reaching the root without a match returns false.
		/// </summary>
		private static bool IsParentOf(DependencyObject potentialParent, DependencyObject child)
		{
			for (DependencyObject cp = child; cp != null; cp = VisualTreeHelper.GetParent(cp))
				if (cp == potentialParent)
					return true;
			return false;
		}

		int _FocusWorkaroundInProgress;
		protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
		{
			// Applies only when focus has just left this control for an AdornerDecorator whose
			// child type is named AvalonAdapter and which contains this control in its visual
			// tree; any other focus change goes straight to the base ComboBox.
			if (!IsKeyboardFocusWithin && _FocusWorkaroundInProgress == 0 && Keyboard.PrimaryDevice.FocusedElement is AdornerDecorator && (Keyboard.PrimaryDevice.FocusedElement as AdornerDecorator)?.Child?.GetType()?.Name == "AvalonAdapter" && IsParentOf((DependencyObject)Keyboard.PrimaryDevice.FocusedElement, this))
			{
				//This is an annoying bug in VS2015 (and below?). When the popup is loaded, it removes the focus from the element, but doesn't immediately restore it.
				//As the result, the combo box loses focus, which sets its "IsDropDownOpen" to faltse and shows the popup only for an instant.
				//The workaround restores the focus to an appropriate element (while preventing re-entry).
				try
				{
					_FocusWorkaroundInProgress++;
					// Focus(this) re-enters this override synchronously; the counter is then
					// non-zero, so the nested call falls through to the base handler instead of
					// looping. Returning afterwards keeps the base class from seeing the focus
					// loss at all.
					Keyboard.PrimaryDevice.Focus(this);
				}
				finally { _FocusWorkaroundInProgress--;  }
				return;
			}

			base.OnIsKeyboardFocusWithinChanged(e);
		}

		/// <summary>
		/// Copies every recorded pre-override value into the sender popup's resources, so content
		/// inside the popup resolves the brushes that were in effect before
		/// ApplyRegularWindowsColors ran. Entries are applied in order, so for a key recorded twice
		/// the later entry wins.
		/// </summary>
		private void FixPopupResources(object sender, RoutedEventArgs e)
		{
			Popup popup = sender as Popup;
			foreach (var kv in _OldResources)
			{
				popup.Resources.Remove(kv.Key);
				popup.Resources.Add(kv.Key, kv.Value);
			}
		}

		/// <summary>
		/// Explicit interface member that forwards to ComboBox.IsEditable.
		/// </summary>
		bool IComboBoxLikeControl.IsEditable { get { return IsEditable; } }
	}
}
