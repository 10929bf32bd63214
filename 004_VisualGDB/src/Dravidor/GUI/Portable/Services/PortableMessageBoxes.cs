using System;
using Dravidor.GUI.Portable.Dialogs;
using MeldeTia.Settings;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// Message boxes of a GUI service. They are shown on the UI thread whatever thread asks, and
	/// through the host's message box (see PortableGUIService.TryShowFallbackMessageBox); a host
	/// without one answers None to every box.
	/// </summary>
	public class PortableMessageBoxes
	{
		private readonly PortableGUIService _Service;

		/// <summary>
		/// Called for every exception reported to the user, before it is shown.
		/// </summary>
		public event Action<Exception> ExceptionReportHook;

		public PortableMessageBoxes(PortableGUIService service)
		{
			_Service = service;
		}

		/// <summary>
		/// Shows the box and returns the button that closed it. The check box, if any, keeps its
		/// value when the host's box cannot show it.
		/// </summary>
		public CommonDialogResult Show(AdvancedMessageBoxRequest request, AdvancedMessageBoxCheckBoxContext checkBox)
		{
			if (request.Title == null)
				request.Title = _Service.ProductName;
			return _Service.Invoker.Invoke(() => _Service.TryShowFallbackMessageBox(request)) ?? CommonDialogResult.None;
		}

		public CommonDialogResult Show(string message, CommonMessageBoxImageType icon)
		{
			return Show(new AdvancedMessageBoxRequest(message, CommonMessageBoxButtons.OK, icon), null);
		}

		/// <summary>
		/// Asks a yes/no question; true means Yes.
		/// </summary>
		public bool Ask(string question, CommonMessageBoxImageType icon)
		{
			return Show(new AdvancedMessageBoxRequest(question, CommonMessageBoxButtons.YesNo, icon), null) == CommonDialogResult.Yes;
		}

		/// <summary>
		/// A stored Yes or No is kept without asking and gives false. Otherwise the user is asked
		/// and the answer goes into <paramref name="value"/>; the result is true when the user
		/// also chose to keep the answer for the next time.
		/// </summary>
		public bool ResolveYesNoAsk(ref YesNoAsk value, string question)
		{
			if (value == YesNoAsk.Yes || value == YesNoAsk.No)
				return false;

			var remember = new AdvancedMessageBoxCheckBoxContext("Remember my choice", false);
			var answer = Show(new AdvancedMessageBoxRequest(question, CommonMessageBoxButtons.YesNo, CommonMessageBoxImageType.Question), remember);
			value = answer == CommonDialogResult.Yes ? YesNoAsk.Yes : YesNoAsk.No;
			return remember.IsChecked;
		}

		/// <summary>
		/// Shows a box with the caller's buttons (over owner when it is a window, else over the
		/// window that the service finds) and returns the result of the button pressed; closing
		/// the box otherwise gives the result of its cancel button (null without one).
		/// </summary>
		public object ShowAdvanced(string message, object owner, CommonMessageBoxImageType icon, params AdvancedMessageBox.ButtonDescription[] buttons)
		{
			return _Service.Invoker.Invoke(() =>
			{
				var box = new AdvancedMessageBox(_Service, message, null, icon, null, buttons);
				if (owner is System.Windows.Window window)
				{
					box.Owner = window;
					box.ShowDialog();
				}
				else
					_Service.ShowModalWindowSync(box);
				return box.PressedButtonIndex >= 0 ? box.PressedButtonResult : Array.Find(buttons ?? new AdvancedMessageBox.ButtonDescription[0], b => b.IsCancel)?.Result;
			});
		}

		public void ShowException(Exception ex)
		{
			ExceptionReportHook?.Invoke(ex);
			Show(ex.Message, CommonMessageBoxImageType.Error);
		}
	}
}
