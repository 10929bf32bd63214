/*
 * Provides a combo-box-like drop-down state on a content control, without any items. Changing
 * IsDropDownOpen drives mouse capture and raises DropDownOpened or DropDownClosed. Opening
 * captures the mouse for the control's subtree. A later mouse-down whose original source is the
 * control itself sets IsDropDownOpen back to false, which goes through the same handler to release
 * capture and raise DropDownClosed. The remaining properties only store values for use by
 * templates or bindings.
 */
using System;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.WPF.Controls.ComboBoxes;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	public class ComboBoxLikeDropDown : System.Windows.Controls.ContentControl, IComboBoxLikeControl
	{
		public event EventHandler DropDownOpened;
		public event EventHandler DropDownClosed;

		protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (IsDropDownOpenProperty.MatchesProperty(e.Property))
			{
				if (e.NewValue is bool newOpen)
				{
					if (newOpen)
					{
						// With SubTree capture, descendants still receive their own input, but
						// mouse input outside the subtree is routed to this control. That is what
						// lets OnMouseDown detect outside clicks.
						System.Windows.Input.Mouse.Capture(this, System.Windows.Input.CaptureMode.SubTree);
						DropDownOpened?.Invoke(this, EventArgs.Empty);
					}
					else
					{
						// Capture is released only if this control still holds it, so capture
						// taken by another element in the meantime is left alone.
						if (System.Windows.Input.Mouse.Captured == this)
							System.Windows.Input.Mouse.Capture(null);
						DropDownClosed?.Invoke(this, EventArgs.Empty);
					}
				}
			}


		}

		protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Clicks on content inside the drop-down have a descendant as OriginalSource and keep
			// it open. Requiring capture means the check only applies while the drop-down opened
			// through this control.
			if(System.Windows.Input.Mouse.Captured == this && e.OriginalSource == this)
			{
				IsDropDownOpen = false;
			}
		}
		public static readonly StyledProperty<double> MaxPopupWidthProperty = PortablePropertyFactory<double>.Register<ComboBoxLikeDropDown>(nameof(MaxPopupWidth), double.NaN, PortablePropertyFlags.None);
		public static readonly StyledProperty<bool> IsDropDownOpenProperty = PortablePropertyFactory<bool>.Register<ComboBoxLikeDropDown>(nameof(IsDropDownOpen), default(bool), PortablePropertyFlags.IsTwoWay);
		public static readonly StyledProperty<object> SelectionBoxContentProperty = PortablePropertyFactory<object>.Register<ComboBoxLikeDropDown>(nameof(SelectionBoxContent), default(object), PortablePropertyFlags.None);
		public static readonly StyledProperty<bool> SelectionBoxContentIsClickableProperty = PortablePropertyFactory<bool>.Register<ComboBoxLikeDropDown>(nameof(SelectionBoxContentIsClickable), default(bool), PortablePropertyFlags.None);
	
		public double MaxPopupWidth { get => MaxPopupWidthProperty.GetValue(this); set => MaxPopupWidthProperty.SetValue(this, value); }

		/// <summary>
		/// Fixed at false to satisfy IComboBoxLikeControl.
		/// </summary>
		public bool IsEditable => false;

		public bool IsDropDownOpen { get => IsDropDownOpenProperty.GetValue(this); set => IsDropDownOpenProperty.SetValue(this, value); }
		public object SelectionBoxContent { get => SelectionBoxContentProperty.GetValue(this); set => SelectionBoxContentProperty.SetValue(this, value); }

		public bool SelectionBoxContentIsClickable {get=>SelectionBoxContentIsClickableProperty.GetValue(this);set=>SelectionBoxContentIsClickableProperty.SetValue(this,value);}
	}
}
