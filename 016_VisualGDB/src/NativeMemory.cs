using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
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

	static ushort _ProjectItemsFormat, _StorageItemsFormat, _ProjectPathFormat;

	/// <summary>
	/// The shell's format for project items moved between hierarchies as project references.
	/// </summary>
	internal static ushort ProjectItemsFormat => RegisterFormat(ref _ProjectItemsFormat, "CF_VSREFPROJECTITEMS");

	/// <summary>
	/// The shell's format for project items moved between hierarchies as file paths.
	/// </summary>
	internal static ushort StorageItemsFormat => RegisterFormat(ref _StorageItemsFormat, "CF_VSSTGPROJECTITEMS");

	/// <summary>
	/// The path of the project that the moved items come from.
	/// </summary>
	internal static ushort ProjectPathFormat => RegisterFormat(ref _ProjectPathFormat, "CF_PROJECTHIERARCHY_PROJECTPATH");

	static ushort RegisterFormat(ref ushort format, string name)
	{
		if (format == 0)
			format = (ushort)RegisterClipboardFormat(name);
		return format;
	}

	/// <summary>
	/// Reads the strings that a data object holds in the given format, in the layout that
	/// DataObject.AddStringFormat writes (a DROPFILES header, then NUL-separated strings ended by
	/// an empty one). Returns an empty list when the object lacks the format.
	/// </summary>
	internal static List<string> ReadStringList(ushort format, IDataObject dataObject)
	{
		var result = new List<string>();
		FORMATETC[] formats = { CreateFormatEtc(format) };
		if (dataObject == null || dataObject.QueryGetData(formats) != VSConstants.S_OK)
			return result;

		STGMEDIUM[] medium = new STGMEDIUM[1];
		dataObject.GetData(formats, medium);
		if (medium[0].unionmember == IntPtr.Zero)
			return result;

		try
		{
			IntPtr locked = NativeGlobalMemory.GlobalLock(medium[0].unionmember);
			try
			{
				DropFilesHeader header = Marshal.PtrToStructure<DropFilesHeader>(locked);
				bool wide = header.WideChars != 0;
				IntPtr text = new IntPtr((long)locked + header.FilesOffset);
				for (;;)
				{
					string entry = wide ? Marshal.PtrToStringUni(text) : Marshal.PtrToStringAnsi(text);
					if (string.IsNullOrEmpty(entry))
						break;
					result.Add(entry);
					text = new IntPtr((long)text + (entry.Length + 1) * (wide ? 2 : 1));
				}
			}
			finally
			{
				NativeGlobalMemory.GlobalUnLock(medium[0].unionmember);
			}
		}
		finally
		{
			ReleaseStgMedium(ref medium[0]);
		}
		return result;
	}

	/// <summary>
	/// The project that the items of a drag or clipboard object come from, or null.
	/// </summary>
	internal static string GetProjectFileName(IDataObject dataObject)
	{
		return ReadStringList(ProjectPathFormat, dataObject).FirstOrDefault();
	}

	[DllImport("ole32.dll")]
	internal static extern int OleSetClipboard(IDataObject dataObject);

	[DllImport("ole32.dll")]
	internal static extern int OleGetClipboard(out IDataObject dataObject);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern uint RegisterClipboardFormat(string format);

	[DllImport("ole32.dll")]
	static extern void ReleaseStgMedium(ref STGMEDIUM medium);
}
