/*
 * Bridges the portable message box model to System.Windows.Forms. A request's buttons and icon are
 * mapped to WinForms enums, MessageBox.Show displays it without an owner window, and the clicked
 * button is mapped back. The two TranslateDialogResult overloads are inverses over their eight
 * shared values, and any other value becomes None.
 */
using System.Windows.Forms;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.WPF
{
	public class WinformsAdapter
	{
		public static CommonDialogResult ShowWinformsMessageBox(AdvancedMessageBoxRequest rq)
		{
			MessageBoxButtons buttons;
			// Unrecognised button sets fall back to a single OK button.
			switch (rq.Buttons)
			{
				case CommonMessageBoxButtons.OK:
					buttons = MessageBoxButtons.OK;
					break;
				case CommonMessageBoxButtons.OKCancel:
					buttons = MessageBoxButtons.OKCancel;
					break;
				case CommonMessageBoxButtons.AbortRetryIgnore:
					buttons = MessageBoxButtons.AbortRetryIgnore;
					break;
				case CommonMessageBoxButtons.YesNoCancel:
					buttons = MessageBoxButtons.YesNoCancel;
					break;
				case CommonMessageBoxButtons.YesNo:
					buttons = MessageBoxButtons.YesNo;
					break;
				case CommonMessageBoxButtons.RetryCancel:
					buttons = MessageBoxButtons.RetryCancel;
					break;
				default:
					buttons = MessageBoxButtons.OK;
					break;
			}
			MessageBoxIcon icon;
			// Info, Warning and Error map to the WinForms Asterisk, Exclamation and Hand icons.
			// Hint has no counterpart and, like unknown values, shows no icon.
			switch (rq.Icon)
			{
				case CommonMessageBoxImageType.None:
					icon = MessageBoxIcon.None;
					break;
				case CommonMessageBoxImageType.Info:
					icon = MessageBoxIcon.Asterisk;
					break;
				case CommonMessageBoxImageType.Question:
					icon = MessageBoxIcon.Question;
					break;
				case CommonMessageBoxImageType.Warning:
					icon = MessageBoxIcon.Exclamation;
					break;
				case CommonMessageBoxImageType.Error:
					icon = MessageBoxIcon.Hand;
					break;
				case CommonMessageBoxImageType.Hint:
					icon = MessageBoxIcon.None;
					break;
				default:
					icon = MessageBoxIcon.None;
					break;
			}
			// MessageBox.Show blocks the calling thread until the user closes the box.
			return TranslateDialogResult(MessageBox.Show(rq.Message, rq.Title, buttons, icon));
		}

		public static CommonDialogResult TranslateDialogResult(DialogResult dr)
		{
			// Values outside the listed cases map to None rather than throwing.
			switch (dr)
			{
				case DialogResult.None:
					return CommonDialogResult.None;
				case DialogResult.OK:
					return CommonDialogResult.OK;
				case DialogResult.Cancel:
					return CommonDialogResult.Cancel;
				case DialogResult.Abort:
					return CommonDialogResult.Abort;
				case DialogResult.Retry:
					return CommonDialogResult.Retry;
				case DialogResult.Ignore:
					return CommonDialogResult.Ignore;
				case DialogResult.Yes:
					return CommonDialogResult.Yes;
				case DialogResult.No:
					return CommonDialogResult.No;
				default:
					return CommonDialogResult.None;
			}
		}

		/// <summary>
		/// Mirror of the overload above: unknown values map to DialogResult.None.
		/// </summary>
		public static DialogResult TranslateDialogResult(CommonDialogResult cdr)
		{
			switch (cdr)
			{
				case CommonDialogResult.None:
					return DialogResult.None;
				case CommonDialogResult.OK:
					return DialogResult.OK;
				case CommonDialogResult.Cancel:
					return DialogResult.Cancel;
				case CommonDialogResult.Abort:
					return DialogResult.Abort;
				case CommonDialogResult.Retry:
					return DialogResult.Retry;
				case CommonDialogResult.Ignore:
					return DialogResult.Ignore;
				case CommonDialogResult.Yes:
					return DialogResult.Yes;
				case CommonDialogResult.No:
					return DialogResult.No;
				default:
					return DialogResult.None;
			}
		}
	}
}
