/*
 * Holds clipboard-style data as a list of format entries, each pairing a FORMATETC with a global
 * memory handle, and serves them through the OLE IDataObject interface. AddStringFormat builds a
 * header-plus-text block and passes it to AddFormat. QueryGetData and GetData then match requests
 * on the clipboard format id alone. Advise sinks live in a separate collection shared by DAdvise,
 * DUnadvise and EnumDAdvise.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;

internal sealed class DataObject : IDataObject
{
	internal const int DefaultErrorCode = 262448;

	private EventSinkCollection m_Sinks;
	private ArrayList m_Entries;

	internal DataObject()
	{
		m_Sinks = new EventSinkCollection();
		m_Entries = new ArrayList();
	}

	internal void AddFormat(FORMATETC formatEtc, IntPtr handle)
	{
		// Entries added here are always tagged DATADIR_SET.
		m_Entries.Add(new FormatEtcEntry(formatEtc, handle, DATADIR.DATADIR_SET));
	}

	int IDataObject.DAdvise(FORMATETC[] pFormatetc, uint ADVF, IAdviseSink pAdvSink, out uint pdwConnection)
	{
		if (pFormatetc == null)
			throw new ArgumentNullException("e");

		STATDATA data = new STATDATA();
		data.ADVF = ADVF;
		// Only the first FORMATETC of the array is recorded.
		data.FORMATETC = pFormatetc[0];
		data.pAdvSink = pAdvSink;
		pdwConnection = m_Sinks.Add(data);
		data.dwConnection = pdwConnection;
		// Stores the record again so the saved entry carries the connection number that Add
		// returned.
		m_Sinks[pdwConnection] = data;
		return 0;
	}

	void IDataObject.DUnadvise(uint dwConnection)
	{
		m_Sinks.RemoveAt(dwConnection);
	}

	int IDataObject.EnumDAdvise(out IEnumSTATDATA ppenumAdvise)
	{
		ppenumAdvise = new AdviseEnumerator(m_Sinks);
		return 0;
	}

	int IDataObject.EnumFormatEtc(uint dwDirection, out IEnumFORMATETC ppenumFormatEtc)
	{
		ppenumFormatEtc = new FormatEnumerator((DATADIR)dwDirection, m_Entries);
		return 0;
	}

	int IDataObject.GetCanonicalFormatEtc(FORMATETC[] pformatectIn, FORMATETC[] pformatetcOut)
	{
		throw new COMException("", DefaultErrorCode);
	}

	void IDataObject.GetData(FORMATETC[] pformatetcIn, STGMEDIUM[] pRemoteMedium)
	{
		STGMEDIUM medium = new STGMEDIUM();
		if (pformatetcIn == null || pformatetcIn.Length < 1)
			return;

		// The first entry whose cfFormat matches wins, and the request's tymed and aspect are not
		// compared. If nothing matches, the empty medium is still written out.
		foreach (FormatEtcEntry entry in m_Entries)
		{
			if (entry.FormatEtc.cfFormat == pformatetcIn[0].cfFormat)
			{
				medium.tymed = entry.FormatEtc.tymed;
				// The caller receives a copy of the stored block, so the entry keeps its own
				// handle.
				medium.unionmember = NativeMemory.CopyHGlobal(new IntPtr(entry.Handle));
				break;
			}
		}

		if (pRemoteMedium != null && pRemoteMedium.Length != 0)
			pRemoteMedium[0] = medium;
	}

	void IDataObject.GetDataHere(FORMATETC[] pFormatetc, STGMEDIUM[] pRemoteMedium)
	{
	}

	int IDataObject.QueryGetData(FORMATETC[] pFormatetc)
	{
		if (pFormatetc == null || pFormatetc.Length < 1)
			return 1;

		foreach (object entry in m_Entries)
		{
			if (((FormatEtcEntry)entry).FormatEtc.cfFormat == pFormatetc[0].cfFormat)
				return 0;
		}

		return 1;
	}

	void IDataObject.SetData(FORMATETC[] pFormatetc, STGMEDIUM[] pmedium, int fRelease)
	{
	}

	internal void AddStringFormat(ushort format, StringBuilder text, bool addTerminator)
	{
		// Null or empty text adds no format.
		if (text == null || text.ToString().Length == 0)
			return;

		// With addTerminator, "ab" becomes "ab\0", while text already ending in '\0' is left as
		// is.
		if (addTerminator && text.ToString()[text.Length - 1] != 0)
			text.Append('\0');

		new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Demand();

		NativeMemory.DropFilesHeader header = new NativeMemory.DropFilesHeader();
		int headerSize = Marshal.SizeOf(header);
		int charSize = Marshal.SizeOf<short>(0);
		// One character more than the text is reserved. For "ab\0" (length 3) with 2-byte
		// characters, the block is headerSize + 8 bytes.
		int totalSize = headerSize + (text.Length + 1) * charSize;
		IntPtr handle = Marshal.AllocHGlobal(totalSize);
		// FilesOffset points just past the header, where the text is written below.
		header.FilesOffset = headerSize;
		header.WideChars = 1;
		IntPtr locked = IntPtr.Zero;
		try
		{
			locked = NativeGlobalMemory.GlobalLock(handle);
			Marshal.StructureToPtr(header, locked, false);
			IntPtr data = new IntPtr((long)locked + headerSize);
			NativeMemory.CopyStringToMemory(text.ToString(), data, totalSize);
		}
		finally
		{
			// Only the lock is released here; the handle stays allocated and is handed to
			// AddFormat.
			if (locked != IntPtr.Zero)
				NativeGlobalMemory.GlobalUnLock(locked);
		}

		AddFormat(NativeMemory.CreateFormatEtc(format), handle);
	}
}
