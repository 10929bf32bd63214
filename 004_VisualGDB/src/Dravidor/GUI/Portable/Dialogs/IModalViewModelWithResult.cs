using System.Windows.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The model of a dialog shown by PortableGUIService.ShowModelBasedWindow: it creates the
	/// content (and may adjust the window and its button bar), and turns the clicked button into
	/// the dialog's result. CompleteOrThrow may throw to keep the dialog open.
	/// </summary>
	public interface IModalViewModelWithResult<_Result>
	{
		UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar);
		_Result CompleteOrThrow(ModalDialogButtonClickedEventArgs args);
	}
}
