using System;

/// <summary>
/// The native window that the dialogs of an IUserInterfaceHost belong to (IntPtr.Zero: none, the
/// dialogs go over the program's main window).
/// </summary>
internal class MainWindowHandle
{
	public readonly IntPtr Handle;

	public MainWindowHandle(IntPtr handle)
	{
		Handle = handle;
	}
}
