using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The window of a model-based dialog: the model's control above a bottom button bar. A
	/// click asks the model for the result; if the model throws, the error is shown and the
	/// dialog stays open.
	/// </summary>
	public class ModalContentWindow : Window
	{
		readonly BottomButtonBar _Bar = new BottomButtonBar();
		bool _Completed;

		public ModalContentWindow()
		{
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ShowInTaskbar = false;
		}

		/// <summary>
		/// Shows the dialog and returns what the model made of the button that closed it.
		/// Closing the window from its title bar counts as None.
		/// </summary>
		public _Result Run<_Result>(PortableGUIService service, IModalViewModelWithResult<_Result> model)
		{
			var control = model.ConfigureWindowAndCreateControl(service, this, _Bar);

			// The control's attached values set the title, the OK text and its size.
			var title = ModalContentProperties.GetPresenterTitle(control);
			if (!string.IsNullOrEmpty(title))
				Title = title;
			var okText = ModalContentProperties.GetOKButtonText(control);
			if (!string.IsNullOrEmpty(okText))
				_Bar.OKButtonText = okText;
			var width = ModalContentProperties.GetPresenterWidth(control);
			if (!double.IsNaN(width))
				control.Width = width;
			var height = ModalContentProperties.GetPresenterHeight(control);
			if (!double.IsNaN(height))
				control.Height = height;

			var panel = new DockPanel();
			DockPanel.SetDock(_Bar, Dock.Bottom);
			panel.Children.Add(_Bar);
			panel.Children.Add(control);
			Content = panel;

			_Result result = default(_Result);
			_Bar.ButtonClicked += (s, e) =>
			{
				if (TryComplete(service, model, e, ref result))
				{
					_Completed = true;
					DialogResult = e.CommonButton == CommonBarButton.OK;
				}
			};

			CancelEventHandler onClosing = (s, e) =>
			{
				if (!_Completed && !TryComplete(service, model, new ModalDialogButtonClickedEventArgs(CommonBarButton.None), ref result))
					e.Cancel = true;
			};
			Closing += onClosing;

			service.ShowModalWindowSync(this);
			return result;
		}

		static bool TryComplete<_Result>(PortableGUIService service, IModalViewModelWithResult<_Result> model, ModalDialogButtonClickedEventArgs args, ref _Result result)
		{
			try
			{
				result = model.CompleteOrThrow(args);
				return true;
			}
			catch (Exception ex)
			{
				service.ReportException(ex);
				return false;
			}
		}
	}
}
