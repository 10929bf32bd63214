/*
 * WinformsAdapter translates between WinForms DialogResult and the portable CommonDialogResult in
 * both directions. It also shows a portable message box request through WinForms MessageBox.Show,
 * mapping buttons and icons and translating the pressed button back. Values without a mapping fall
 * back to None, OK or no icon.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using WFS = System.Windows.Forms;

namespace Dravidor.GUI.WPF
{
    public class WinformsAdapter
	{
		/// <summary>
		/// Only the eight listed results map one to one; any other DialogResult becomes None.
		/// </summary>
		public static CommonDialogResult TranslateDialogResult(WFS.DialogResult dr)
		{
			switch (dr)
			{
				case WFS.DialogResult.None: return CommonDialogResult.None;
				case WFS.DialogResult.OK: return CommonDialogResult.OK;
				case WFS.DialogResult.Cancel: return CommonDialogResult.Cancel;
				case WFS.DialogResult.Abort: return CommonDialogResult.Abort;
				case WFS.DialogResult.Retry: return CommonDialogResult.Retry;
				case WFS.DialogResult.Ignore: return CommonDialogResult.Ignore;
				case WFS.DialogResult.Yes: return CommonDialogResult.Yes;
				case WFS.DialogResult.No: return CommonDialogResult.No;
				default:
					return CommonDialogResult.None;
			}
		}

		/// <summary>
		/// This is the inverse of the overload above; an unlisted CommonDialogResult becomes
		/// DialogResult.None.
		/// </summary>
		public static WFS.DialogResult TranslateDialogResult(CommonDialogResult cdr)
		{
			switch (cdr)
			{
				case CommonDialogResult.None: return WFS.DialogResult.None;
				case CommonDialogResult.OK: return WFS.DialogResult.OK;
				case CommonDialogResult.Cancel: return WFS.DialogResult.Cancel;
				case CommonDialogResult.Abort: return WFS.DialogResult.Abort;
				case CommonDialogResult.Retry: return WFS.DialogResult.Retry;
				case CommonDialogResult.Ignore: return WFS.DialogResult.Ignore;
				case CommonDialogResult.Yes: return WFS.DialogResult.Yes;
				case CommonDialogResult.No: return WFS.DialogResult.No;
				default:
					return WFS.DialogResult.None;
			}
		}


		public static CommonDialogResult ShowWinformsMessageBox(AdvancedMessageBoxRequest rq)
        {

			WFS.MessageBoxButtons bt;
            // An unknown button set falls back to a single OK button.
            switch (rq.Buttons)
            {
                case CommonMessageBoxButtons.OK: bt = WFS.MessageBoxButtons.OK; break;
                case CommonMessageBoxButtons.OKCancel: bt = WFS.MessageBoxButtons.OKCancel; break;
                case CommonMessageBoxButtons.AbortRetryIgnore: bt = WFS.MessageBoxButtons.AbortRetryIgnore; break;
                case CommonMessageBoxButtons.YesNoCancel: bt = WFS.MessageBoxButtons.YesNoCancel; break;
                case CommonMessageBoxButtons.YesNo: bt = WFS.MessageBoxButtons.YesNo; break;
                case CommonMessageBoxButtons.RetryCancel: bt = WFS.MessageBoxButtons.RetryCancel; break;
                default: bt = WFS.MessageBoxButtons.OK; break;
            }
			WFS.MessageBoxIcon icon;
            // Info, Warning and Error map to Asterisk, Exclamation and Hand. Success has no
            // WinForms counterpart and shows no icon.
            switch (rq.Icon)
            {
                case CommonMessageBoxImageType.None: icon = WFS.MessageBoxIcon.None; break;
                case CommonMessageBoxImageType.Info: icon = WFS.MessageBoxIcon.Asterisk;break;
                case CommonMessageBoxImageType.Question: icon = WFS.MessageBoxIcon.Question;break;
                case CommonMessageBoxImageType.Warning: icon = WFS.MessageBoxIcon.Exclamation; break;
                case CommonMessageBoxImageType.Error: icon = WFS.MessageBoxIcon.Hand; break;
                case CommonMessageBoxImageType.Success: icon = WFS.MessageBoxIcon.None; break;
                default:icon = WFS.MessageBoxIcon.None; break;
            }
            // The box is shown without an owner window, and the button the user presses is
            // converted back to a CommonDialogResult.
            return TranslateDialogResult(System.Windows.Forms.MessageBox.Show(rq.Message, rq.Title, bt, icon));
        }
	}
}
