/*
 * Pairs a button with an attached drop-down. When the toggle part is checked, the object in
 * DropDown opens below the control if it is a ContextMenu or a Popup, and closing it unchecks the
 * toggle again. _ToggleButton links the two halves by remembering which toggle opened the
 * drop-down, so the close handlers can reset it. An inner button either raises InnerButtonClicked
 * or, with InnerButtonShowsPopup set, checks the enclosing toggle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AlviVia
{
	public partial class DropDownButton : UserControl
	{
		public DropDownButton()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The four brush properties are registered without metadata, so each defaults to null.
		/// </summary>
		public static readonly DependencyProperty MouseOverForegroundProperty = DependencyProperty.Register("MouseOverForeground", typeof(Brush), typeof(DropDownButton));
		public Brush MouseOverBackground { get { return (Brush)GetValue(MouseOverBackgroundProperty); } set { SetValue(MouseOverBackgroundProperty, value); } }
		public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.Register("MouseOverBackground", typeof(Brush), typeof(DropDownButton));
		public Brush MouseOverForeground { get { return (Brush)GetValue(MouseOverForegroundProperty); } set { SetValue(MouseOverForegroundProperty, value); } }
		public static readonly DependencyProperty MouseOverBorderProperty = DependencyProperty.Register("MouseOverBorder", typeof(Brush), typeof(DropDownButton));
		public Brush MouseOverBorder { get { return (Brush)GetValue(MouseOverBorderProperty); } set { SetValue(MouseOverBorderProperty, value); } }
		public static readonly DependencyProperty MouseDownBackgroundProperty = DependencyProperty.Register("MouseDownBackground", typeof(Brush), typeof(DropDownButton));
		public Brush MouseDownBackground { get { return (Brush)GetValue(MouseDownBackgroundProperty); } set { SetValue(MouseDownBackgroundProperty, value); } }
		public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register("DropDown", typeof(object), typeof(DropDownButton), new PropertyMetadata());
		public object DropDown { get { return GetValue(DropDownProperty); } set { SetValue(DropDownProperty, value); } }

		/// <summary>
		/// Set on each check and read by OnDropDownClosed; it stays null until the first check,
		/// which the close path guards against.
		/// </summary>
		ToggleButton _ToggleButton;

		/// <summary>
		/// Any other DropDown value, including null, opens nothing and leaves the toggle checked.
		/// </summary>
		private void ToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			_ToggleButton = sender as ToggleButton;
			if (DropDown is ContextMenu)
			{
				var menu = DropDown as ContextMenu;
				menu.PlacementTarget = this;
				menu.Placement = PlacementMode.Bottom;
				// Detaching before attaching keeps a single handler however many times the menu is
				// opened, so each close runs the reset exactly once.
				menu.Closed -= DropDown_Closed;
				menu.Closed += DropDown_Closed;
				// While the drop-down is open, the toggle ignores mouse clicks; OnDropDownClosed
				// restores hit testing.
				_ToggleButton.IsHitTestVisible = false;
				menu.IsOpen = true;
			}
			else if (DropDown is Popup)
			{
				var popup = DropDown as Popup;
				popup.PlacementTarget = this;
				popup.Placement = PlacementMode.Bottom;
				popup.Closed -= DropDownPopup_Closed;
				popup.Closed += DropDownPopup_Closed;
				_ToggleButton.IsHitTestVisible = false;
				popup.IsOpen = true;
			}
		}

		private void DropDownPopup_Closed(object sender, EventArgs e)
		{
			OnDropDownClosed();
		}

		private void DropDown_Closed(object sender, RoutedEventArgs e)
		{
			OnDropDownClosed();
		}

		/// <summary>
		/// Shared by both close paths: unchecks the toggle and makes it clickable again, ready for
		/// the next opening.
		/// </summary>
		private void OnDropDownClosed()
		{
			var tb = _ToggleButton;
			if (tb != null)
			{
				tb.IsChecked = false;
				tb.IsHitTestVisible = true;
			}
		}

		public event RoutedEventHandler InnerButtonClicked;
		/// <summary>
		/// No default is given, so this is false and the inner button raises InnerButtonClicked
		/// unless it is set; InnerButtonEnabled, by contrast, defaults to true.
		/// </summary>
		public static readonly DependencyProperty InnerButtonShowsPopupProperty = DependencyProperty.Register("InnerButtonShowsPopup", typeof(bool), typeof(DropDownButton));
		public bool InnerButtonShowsPopup { get { return (bool)GetValue(InnerButtonShowsPopupProperty); } set { SetValue(InnerButtonShowsPopupProperty, value); } }
		public static readonly DependencyProperty InnerButtonEnabledProperty = DependencyProperty.Register("InnerButtonEnabled", typeof(bool), typeof(DropDownButton), new PropertyMetadata(true));
		public bool InnerButtonEnabled { get { return (bool)GetValue(InnerButtonEnabledProperty); } set { SetValue(InnerButtonEnabledProperty, value); } }

		private void OnInnerButtonClicked(object sender, RoutedEventArgs e)
		{
			if (InnerButtonShowsPopup)
			{
				var button = sender as Button;
				var container = button.Parent as FrameworkElement;
				// Expects the toggle three parent levels above the clicked button: the button's
				// parent is the container, and the container's parent's parent must be the
				// ToggleButton. With any other layout the casts yield null and the click does
				// nothing.
				var toggleButton = (container?.Parent as FrameworkElement)?.Parent as ToggleButton;
				if (toggleButton != null)
					toggleButton.IsChecked = true;
			}
			else
				InnerButtonClicked?.Invoke(this, e);
		}
	}
}
