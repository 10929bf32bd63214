/*
 * Stands in for a combo box with text. It exposes a Text value alongside a two-way IsDropDownOpen,
 * and OnPropertyChanged turns each change of IsDropDownOpen into DropDownOpened or DropDownClosed.
 * It also keeps a reference to its popup once that popup has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace AlviVia
{
	public partial class EditableComboBoxLikeDropDown : ContentControl, IComboBoxLikeControl
	{
		public EditableComboBoxLikeDropDown()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(EditableComboBoxLikeDropDown), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		/// <summary>
		/// Text has no default, so it is null until assigned; unlike IsDropDownOpen, it binds
		/// one-way unless a binding asks for TwoWay.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditableComboBoxLikeDropDown), new PropertyMetadata());

		public event EventHandler DropDownOpened;
		public event EventHandler DropDownClosed;
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only real changes of IsDropDownOpen arrive here, so repeating the same value raises
			// no event.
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
		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		Popup _Popup;
		private void PART_Popup_Opened(object sender, EventArgs e)
		{
		}

		private void PART_Popup_Loaded(object sender, RoutedEventArgs e)
		{
			// Caches the popup that raised Loaded; _Popup is null before that point.
			_Popup = sender as Popup;
		}
	}
}
