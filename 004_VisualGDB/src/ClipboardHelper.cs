/*
 * Reads and writes Unicode text on the Windows clipboard through User32 and kernel32 calls. Each
 * method opens the clipboard for the given owner window and closes it in a finally block, so after
 * a successful open the clipboard is released on every path. GetText returns null when the
 * clipboard cannot be opened or holds no Unicode text. SetText throws InvalidOperationException
 * carrying the Win32 error code when a step fails.
 */
using System;
using System.Runtime.InteropServices;

public class ClipboardHelper
{
    /// <summary>
    /// Numbers follow the standard clipboard formats; the methods here only ever pass UnicodeText.
    /// </summary>
    private enum ClipboardFormat : uint {
	    // winuser.h
	    Text            = 1,
	    Bitmap          = 2,
	    MetafilePict    = 3,
	    Sylk            = 4,
	    Dif             = 5,
	    Tiff            = 6,
	    OemText         = 7,
	    Dib             = 8,
	    Palette         = 9,
	    PenData         = 10,
	    Riff            = 11,
	    Wave            = 12,
	    UnicodeText     = 13,
	    EnhMetafile     = 14,
	    HDrop           = 15,
	    Locale          = 16,
	    DibV5           = 17,

	    OwnerDisplay    = 128,
	    Private1        = 129,
	    Private2        = 130,
	    Private3        = 131,
	    Private4        = 142
    }
    [DllImport("User32.dll", SetLastError = true)]
	static extern bool OpenClipboard(IntPtr hWndNewOwner);
	[DllImport("User32.dll", SetLastError = true)]
	static extern bool EmptyClipboard();
	[DllImport("User32.dll", SetLastError = true)]
	static extern bool CloseClipboard();

	[DllImport("kernel32.dll", SetLastError = false)]
	static extern bool GlobalUnlock(IntPtr hMem);
	[DllImport("kernel32.dll", SetLastError = false)]
	static extern IntPtr GlobalLock(IntPtr hMem);
	[DllImport("User32.dll", SetLastError = false)]
	static extern IntPtr GetClipboardData(uint type);
	[DllImport("User32.dll", SetLastError = false)]
	static extern IntPtr SetClipboardData(uint type, IntPtr data);

	public static string GetText(IntPtr owner)
	{
	    IntPtr pointer = IntPtr.Zero;
	    IntPtr handle = IntPtr.Zero;

		if(!OpenClipboard(owner))
		    return null;

		try
		{
			handle = GetClipboardData((uint)ClipboardFormat.UnicodeText);
			if(handle == IntPtr.Zero)
				return null;

			pointer = GlobalLock(handle);

			return Marshal.PtrToStringUni(pointer);
		}
		finally
		{
			// GlobalUnlock runs only when GlobalLock produced a pointer, so each unlock pairs with
			// a lock; the handle stays with the clipboard and is not freed here.
			if(pointer != IntPtr.Zero)
				GlobalUnlock(handle);

			CloseClipboard();
		}
	}
	public static void SetText(IntPtr owner, string text)
	{
		if(!OpenClipboard(owner))
			throw new InvalidOperationException("Cannot open clipboard, error " + Marshal.GetLastWin32Error().ToString());

		try
		{
			// EmptyClipboard drops every format already on the clipboard, so afterwards it holds
			// only the text set below.
			if(!EmptyClipboard())
				throw new InvalidOperationException("EmptyClipboard() failed, error " + Marshal.GetLastWin32Error().ToString());

			if(text == null)
				text = "";

			IntPtr hGlobal = Marshal.StringToHGlobalUni(text);
			// On success the system takes over the global memory, so it is freed here only when
			// SetClipboardData returns zero.
			if(SetClipboardData((uint)ClipboardFormat.UnicodeText, hGlobal) == IntPtr.Zero)
			{
				Marshal.FreeHGlobal(hGlobal);
				throw new InvalidOperationException("Cannot set clipboard data, error" + Marshal.GetLastWin32Error().ToString());
			}
		}
		finally
		{
			CloseClipboard();
		}
	}

}
