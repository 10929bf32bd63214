/*
 * Shows Windows' system caret on the owner's window: each show creates it anew at the given size
 * and position, moves apply only while it exists, and hiding destroys it. _Created records whether
 * it exists.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

/// <summary>
/// The system caret of Windows, created on the view's window while it shows.
/// </summary>
public class WindowsCaret : CaretBase
{
	private bool _Created;

	public WindowsCaret(ReadonlyTextBrowser owner) : base(owner)
	{
	}

	protected override void ShowCaret(Point position, Size size)
	{
		if (_Created)
			DestroyCaret();
		// A null bitmap gives a solid caret of this size.
		_Created = CreateCaret(Owner.Handle, IntPtr.Zero, size.Width, size.Height);
		// If creation failed, nothing shows, and later moves and hides do nothing.
		if (!_Created)
			return;
		SetCaretPos(position.X, position.Y);
		ShowCaret(Owner.Handle);
	}

	protected override void MoveCaret(Point position)
	{
		if (_Created)
			SetCaretPos(position.X, position.Y);
	}

	protected override void HideCaret()
	{
		if (!_Created)
			return;
		HideCaret(Owner.Handle);
		DestroyCaret();
		_Created = false;
	}

	[DllImport("user32.dll")]
	static extern bool CreateCaret(IntPtr hWnd, IntPtr hBitmap, int nWidth, int nHeight);

	[DllImport("user32.dll")]
	static extern bool SetCaretPos(int x, int y);

	[DllImport("user32.dll")]
	static extern bool ShowCaret(IntPtr hWnd);

	[DllImport("user32.dll")]
	static extern bool HideCaret(IntPtr hWnd);

	[DllImport("user32.dll")]
	static extern bool DestroyCaret();
}
