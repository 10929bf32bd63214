/*
 * Shows a watermark in an empty TextBox by passing its text to the native window with SendMessage.
 * Both the CueText setter and handle creation apply it, so text set before the handle exists still
 * takes effect.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class CueBannerTextBox : TextBox
{
	[DllImport("User32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, IntPtr wp, IntPtr lp);
	private string _Watermark;
	private IContainer components;

	public string CueText
	{
		get { return _Watermark; }
		set
		{
			_Watermark = value;
			ApplyCueText();
		}
	}

	public CueBannerTextBox()
	{
		InitializeComponent();
	}

	protected void ApplyCueText()
	{
		// Without a handle there is nothing to send to; OnHandleCreated retries later.
		if (!IsHandleCreated || string.IsNullOrEmpty(_Watermark))
			return;
		IntPtr pUniText = Marshal.StringToHGlobalUni(_Watermark);
		SendMessage(this.Handle, 0x1501, (IntPtr)1, pUniText);
		Marshal.FreeHGlobal(pUniText);
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		ApplyCueText();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		components = new Container();
	}
}
