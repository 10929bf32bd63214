using System;
using Dravidor.GUI.Portable.Controls.Basic;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The button of the bottom bar that closes a modal dialog; None when the window was closed
	/// from its title bar.
	/// </summary>
	public class ModalDialogButtonClickedEventArgs : EventArgs
	{
		public CommonBarButton CommonButton { get; }

		public ModalDialogButtonClickedEventArgs(CommonBarButton button)
		{
			CommonButton = button;
		}
	}
}
