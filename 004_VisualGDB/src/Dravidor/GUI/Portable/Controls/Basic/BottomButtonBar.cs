using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// The row of OK/Cancel/Apply buttons at the bottom of a modal dialog. Buttons selects which
	/// are shown; each click raises ButtonClicked with the button.
	/// </summary>
	public class BottomButtonBar : StackPanel
	{
		readonly Button _OK, _Cancel, _Apply;
		CommonBarButton _Buttons;

		public event EventHandler<ModalDialogButtonClickedEventArgs> ButtonClicked;

		public BottomButtonBar()
		{
			Orientation = Orientation.Horizontal;
			HorizontalAlignment = HorizontalAlignment.Right;
			Margin = new Thickness(5);
			_OK = AddButton("OK", CommonBarButton.OK);
			_OK.IsDefault = true;
			_Cancel = AddButton("Cancel", CommonBarButton.Cancel);
			_Apply = AddButton("Apply", CommonBarButton.Apply);
			Buttons = CommonBarButton.OKCancel;
		}

		Button AddButton(string text, CommonBarButton id)
		{
			var button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
			button.Click += (s, e) => ButtonClicked?.Invoke(this, new ModalDialogButtonClickedEventArgs(id));
			Children.Add(button);
			return button;
		}

		/// <summary>
		/// A combination of OK, Cancel and Apply.
		/// </summary>
		public CommonBarButton Buttons
		{
			get => _Buttons;
			set
			{
				_Buttons = value;
				_OK.Visibility = (value & CommonBarButton.OK) != 0 ? Visibility.Visible : Visibility.Collapsed;
				_Cancel.Visibility = (value & CommonBarButton.Cancel) != 0 ? Visibility.Visible : Visibility.Collapsed;
				_Apply.Visibility = (value & CommonBarButton.Apply) != 0 ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public string OKButtonText
		{
			get => _OK.Content as string;
			set => _OK.Content = value;
		}
	}
}
