using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;

/// <summary>
/// HGLOBAL helpers for the clipboard and drag-and-drop data objects.
/// </summary>
internal static class NativeMemory
{
	/// <summary>
	/// The DROPFILES header that precedes a file list in an HGLOBAL.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct DropFilesHeader
	{
		public int FilesOffset;
		public int X;
		public int Y;
		public int NonClient;
		public int WideChars;
	}

	/// <summary>
	/// Returns a new HGLOBAL holding a copy of the given one (IntPtr.Zero for IntPtr.Zero).
	/// </summary>
	internal static IntPtr CopyHGlobal(IntPtr source)
	{
		if (source == IntPtr.Zero)
			return IntPtr.Zero;

		int size = (int)NativeGlobalMemory.GlobalSize(source);
		IntPtr copy = Marshal.AllocHGlobal(size);
		IntPtr from = NativeGlobalMemory.GlobalLock(source);
		try
		{
			IntPtr to = NativeGlobalMemory.GlobalLock(copy);
			try
			{
				byte[] buffer = new byte[size];
				Marshal.Copy(from, buffer, 0, size);
				Marshal.Copy(buffer, 0, to, size);
			}
			finally
			{
				NativeGlobalMemory.GlobalUnLock(copy);
			}
		}
		finally
		{
			NativeGlobalMemory.GlobalUnLock(source);
		}
		return copy;
	}

	/// <summary>
	/// Writes the string as UTF-16 followed by a NUL char, never past the given number of bytes.
	/// </summary>
	internal static void CopyStringToMemory(string text, IntPtr destination, int maxBytes)
	{
		byte[] bytes = System.Text.Encoding.Unicode.GetBytes(text + "\0");
		Marshal.Copy(bytes, 0, destination, Math.Min(bytes.Length, maxBytes));
	}

	internal static FORMATETC CreateFormatEtc(ushort format)
	{
		return new FORMATETC
		{
			cfFormat = format,
			ptd = IntPtr.Zero,
			dwAspect = (uint)DVASPECT.DVASPECT_CONTENT,
			lindex = -1,
			tymed = (uint)TYMED.TYMED_HGLOBAL,
		};
	}
}
