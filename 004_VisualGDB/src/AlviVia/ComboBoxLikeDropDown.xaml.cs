/*
 * Presents a content control as a non-editable combo box. IsDropDownOpen binds two-way by default,
 * and each change of that property becomes a DropDownOpened or DropDownClosed event in
 * OnPropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AlviVia
{
	public partial class ComboBoxLikeDropDown : ContentControl, IComboBoxLikeControl
	{
		public ComboBoxLikeDropDown()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(ComboBoxLikeDropDown), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		/// <summary>
		/// No default value is given, so SelectionBoxContent is null until set or bound.
		/// </summary>
		public static readonly DependencyProperty SelectionBoxContentProperty = DependencyProperty.Register("SelectionBoxContent", typeof(object), typeof(ComboBoxLikeDropDown), new PropertyMetadata());

		public event EventHandler DropDownOpened;
		public event EventHandler DropDownClosed;
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// WPF calls OnPropertyChanged only when the effective value changes, so setting
			// IsDropDownOpen to its current value raises neither event; opening twice in a row
			// yields a single DropDownOpened.
			if (e.Property == IsDropDownOpenProperty && e.NewValue is bool)
			{
				if ((bool)e.NewValue)
				{
					if (DropDownOpened != null)
						DropDownOpened(this, EventArgs.Empty);
				}
				else
				{
					if (DropDownClosed != null)
						DropDownClosed(this, EventArgs.Empty);
				}
			}
		}
		public bool IsEditable { get { return false; } }
		public bool IsDropDownOpen
		{
			get { return (bool)GetValue(IsDropDownOpenProperty); }
			set { SetValue(IsDropDownOpenProperty, value); }
		}
		public object SelectionBoxContent
		{
			get { return GetValue(SelectionBoxContentProperty); }
			set { SetValue(SelectionBoxContentProperty, value); }
		}
	}
}
