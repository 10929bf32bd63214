/*
 * Builds an OLE data object that carries global-memory buffers, each starting with a
 * DROPFILES-style header, for data exchange through IDataObject. AddStringMedium lays out the
 * header followed by a wide string in a newly allocated global buffer, then registers it through
 * AddFormat as a FormatEntry. GetData and QueryGetData find entries by clipboard format alone.
 * Each FormatEntry owns its buffer and frees it on Dispose or on finalization.
 */
using System;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using System.Security.Permissions;
using Microsoft.VisualStudio;
using IDataObject = Microsoft.VisualStudio.OLE.Interop.IDataObject;

#pragma warning disable 1591 

/// <summary>
/// Owns the global buffer passed to it. The handle is stored as a long and turned back into an
/// IntPtr when it is read or freed.
/// </summary>
internal sealed class FormatEntry : IDisposable
{
    internal FORMATETC Format => formatEtc;
    internal long Handle => handle;
    internal DATADIR Direction => direction;

    internal FormatEntry(FORMATETC formatEtc, IntPtr handle, DATADIR direction)
    {
        this.formatEtc = formatEtc;
        this.handle = (long)handle;
        this.direction = direction;
    }

    /// <summary>
    /// Static, so disposals of every entry, finalizer runs included, happen one at a time.
    /// </summary>
    static private volatile object lockObject = new object();
    private FORMATETC formatEtc;
    private long handle;
    private DATADIR direction;
    private bool disposed = false;

    ~FormatEntry()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if(!this.disposed)
        {
            lock(lockObject)
            {
                // A zero handle has nothing to free, and it is zeroed after freeing so a second
                // pass does not free it again.
                if(this.handle != 0)
                {
                    Marshal.FreeHGlobal(new IntPtr(this.handle));
                    handle = 0;
                }
                // Indicate that we have already cleaned up.
                this.disposed = true;
            }
        }
    }
}

internal sealed class DataObject : IDataObject
{
    internal const int NotImplementedCode = 262448;

    EventSinkCollection dataExchangeAdviseSinkCollection;
    /// <summary>
    /// Holds FormatEntry items in insertion order; lookups use the first entry whose format
    /// matches.
    /// </summary>
    System.Collections.ArrayList associationFormatEtcs;

    internal DataObject()
    {
        dataExchangeAdviseSinkCollection = new EventSinkCollection();
        associationFormatEtcs = new System.Collections.ArrayList();
    }

    internal void AddFormat(FORMATETC formatEtc, IntPtr buffer)
    {
        associationFormatEtcs.Add(new FormatEntry(formatEtc, buffer, DATADIR.DATADIR_SET));
    }

    #region IDataObject Members

    /// <summary>
    /// Only the first FORMATETC is recorded. STATDATA is a struct, so the connection number
    /// returned by Add has to be written back by assigning the updated copy again.
    /// </summary>
    int IDataObject.DAdvise(FORMATETC[] formatetc, uint advf, IAdviseSink adviseSink, out uint pdwConnection)
    {
        if(formatetc == null)
            throw new ArgumentNullException("e");
        STATDATA dataAdvise = new STATDATA();

        dataAdvise.ADVF = advf;
        dataAdvise.FORMATETC = formatetc[0]; //Just initialize with the copy
        dataAdvise.pAdvSink = adviseSink;
        pdwConnection = dataExchangeAdviseSinkCollection.Add(dataAdvise);
        dataAdvise.dwConnection = pdwConnection;
        dataExchangeAdviseSinkCollection[pdwConnection] = dataAdvise;

        return VSConstants.S_OK;
    }

    void IDataObject.DUnadvise(uint dwConnection)
    {
        dataExchangeAdviseSinkCollection.RemoveAt(dwConnection);
    }

    int IDataObject.EnumDAdvise(out IEnumSTATDATA enumAdvise)
    {
        enumAdvise = new AdviseEnumerator(dataExchangeAdviseSinkCollection);
        return VSConstants.S_OK;
    }

    int IDataObject.EnumFormatEtc(uint direction, out IEnumFORMATETC enumFormatsEtc)
    {
        // The direction is passed on as a filter; every entry added through AddFormat is
        // DATADIR_SET.
        enumFormatsEtc = new FormatEnumerator((DATADIR)direction, associationFormatEtcs);
        return VSConstants.S_OK;
    }

    int IDataObject.GetCanonicalFormatEtc(FORMATETC[] pFormatetcIn, FORMATETC[] pFormatetcOut)
    {
        throw new COMException("", NotImplementedCode);
    }

    void IDataObject.GetData(FORMATETC[] pFormatetcIn, STGMEDIUM[] pMedium)
    {
        STGMEDIUM medium = new STGMEDIUM();
        // A null or empty request returns without touching pMedium.
        if(pFormatetcIn == null || pFormatetcIn.Length < 1)
            return;

        // Only cfFormat is compared, and tymed is taken from the stored entry. The medium receives
        // ClipboardFormat.CopyHGlobal of the stored handle.
        foreach(FormatEntry association in associationFormatEtcs)
        {
            if(association.Format.cfFormat == pFormatetcIn[0].cfFormat)
            {
                medium.tymed = association.Format.tymed;
                medium.unionmember = ClipboardFormat.CopyHGlobal(new IntPtr(association.Handle));
                break;
            }
        }

        // With no matching entry, an empty medium is still written back.
        if(pMedium != null && pMedium.Length > 0)
            pMedium[0] = medium;
    }

    void IDataObject.GetDataHere(FORMATETC[] pFormatetcIn, STGMEDIUM[] pMedium)
    {
    }

    int IDataObject.QueryGetData(FORMATETC [] pFormatetcIn)
    {
        if(pFormatetcIn == null || pFormatetcIn.Length < 1)
            return VSConstants.S_FALSE;

        foreach(FormatEntry association in associationFormatEtcs)
        {
            if(association.Format.cfFormat == pFormatetcIn[0].cfFormat)
                return VSConstants.S_OK;
        }

        return VSConstants.S_FALSE;
    }

    void IDataObject.SetData(FORMATETC[] pFormatetcIn, STGMEDIUM[] pMedium, int fRelease)
    {
    }

    #endregion

    internal void AddStringMedium(ushort cf, System.Text.StringBuilder stringBuilder, bool bTerminateString)
    {
        // A null or empty builder adds no format.
        if(stringBuilder == null || stringBuilder.ToString().Length == 0)
            return;

        // A terminating null is appended only when asked for and not already there. For example,
        // "a.c" becomes "a.c\0", and the size below then leaves room for one more character.
        if(bTerminateString && (stringBuilder.ToString())[stringBuilder.Length - 1] != '\0')
            stringBuilder.Append('\0');

        // for security:
        new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Demand();

        // create the HGLOBAL:
        ClipboardFormat.DropFiles dropFiles = new ClipboardFormat.DropFiles();
        int sizeOfDropFiles = Marshal.SizeOf(dropFiles);
        int charSize = Marshal.SizeOf((short)0);
        // The size is the header plus two bytes for each character and one extra character. For
        // example, a 4-character string with a 20-byte header needs 20 + 5*2 = 30 bytes.
        int nSize = sizeOfDropFiles + (stringBuilder.Length + 1)*charSize; // all of the file names separeted with \0 + one additional \0 at the end
        IntPtr hGlobal = Marshal.AllocHGlobal(nSize);

        // create the file array inside the global buffer:
        dropFiles.pFiles = sizeOfDropFiles;
        // Marks the text after the header as wide characters.
        dropFiles.fWide = 1;
        IntPtr pv = IntPtr.Zero;
        try
        {
            // The buffer is locked only while the header and text are written, and it is unlocked
            // in finally even if copying throws.
            pv = GlobalMemory.GlobalLock(hGlobal);
            Marshal.StructureToPtr(dropFiles, pv, false);

            // Copy the Invocation string right after the DROPFILE structure:
            IntPtr pvData = new IntPtr((long)pv + sizeOfDropFiles);
            // The text starts at pFiles, directly after the header.
            ClipboardFormat.CopyMemory(stringBuilder.ToString(), pvData, nSize - sizeOfDropFiles);
        }
        finally
        {
            if(pv != IntPtr.Zero)
                GlobalMemory.GlobalUnLock(pv);
        }

        // add the association
        this.AddFormat(ClipboardFormat.MakeFORMATETC(cf), hGlobal);
    }
}
#pragma warning restore 1591
