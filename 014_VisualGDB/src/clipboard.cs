using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// Represents FORMATETC and DATA entry for the <see cref="ClipboardDataObject"/> class
/// </summary>
/// <remarks>
/// This class encapsulates the memory resources of the data held from the <see cref="ClipboardDataObject"/>.
/// Only the HGLOBAL mechanism is held by this class.
/// </remarks>
internal sealed class FormatEtcEntry
: IDisposable
{
    /// <summary>
    /// Immutable COM FORMATETC reference
    /// </summary>
    internal FORMATETC Format
    {
        get { return formatEtc; }
    }

    /// <summary>
    /// HGLOBAL pointer for the data.
    /// </summary>
    internal long DataHandle
    {
        get { return this.data; }
    }

    /// <summary>
    /// Direction specifier
    /// </summary>
    internal DATADIR Direction
    {
        get { return direction; }
    }

    /// <summary>
    /// Constructs the FormatEtcEntry using a FORMATETC and memory pointer.
    /// </summary>
    /// <param name="formatetc">FORMATETC reference instance</param>
    /// <param name="data">Pointer reference instance</param>
    /// <param name="direction">Direction for the pointer</param>
    internal FormatEtcEntry(FORMATETC formatetc, IntPtr data, DATADIR direction)
    {
        this.formatEtc = formatetc;
        this.data = (long)data;
        this.direction = direction;
    }

    /// <summary>
    /// Finalizer
    /// </summary>
    ~FormatEtcEntry()
    {
        Dispose(false);
    }

    /// <summary>
    /// Disposes the pointer resources
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the pointer resources
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposed)
        {
            lock (lockObject)
            {
                // We only handle HGLOBAL pointers
                if (this.data != 0)
                {
                    // The HGLOBAL is freed on explicit Dispose or when the finalizer runs.
                    Marshal.FreeHGlobal((IntPtr)this.data);
                    this.data = 0;
                }

                disposed = true;
            }
        }
    }

    /// <summary> Lock object for the disposal method</summary>
    private static volatile object lockObject = new Object();

    /// <summary> COM FORMATETC</summary>
    private FORMATETC formatEtc;

    /// <summary> Memory pointer for handled data </summary>
    private long data;

    /// <summary> Indicates direction</summary>
    private DATADIR direction;

    /// <summary> Indicates if this object has been disposed</summary>
    private bool disposed;
}

/// <summary>
/// IDataObject class that is used during clipboard operations
/// </summary>
internal sealed class ClipboardDataObject
: IDataObject
{
    /// <summary>
    /// Returned from GetCanonicalFormatEtc to mean the canonical format is the same as the one
    /// passed in.
    /// </summary>
    internal const int ResultCode = 262448;

    /// <summary>
    /// Constructs the ClipboardDataObject
    /// </summary>
    internal ClipboardDataObject()
    {
        this.eventSinks = new EventSinkCollection();
        this.dataPointers = new ArrayList();
    }

    /// <summary>
    /// Adds the data pointer specified to the data list of the object.
    /// </summary>
    internal void AddFormat(FORMATETC format, IntPtr data)
    {
        this.dataPointers.Add(new FormatEtcEntry(format, data, DATADIR.DATADIR_SET ));
    }

    #region IDataObject Members

    int IDataObject.DAdvise(FORMATETC[] d, uint b, IAdviseSink a, out uint c)
    {
        // Only the first FORMATETC is registered for advise.
        if (d == null)
            throw new ArgumentNullException("e");

        STATDATA statdata = new STATDATA();
        statdata.ADVF = b;
        statdata.FORMATETC = d[0];        // no need to copy, FORMATETC is a struct
        statdata.pAdvSink = a;

        c = this.eventSinks.Add(statdata);

        // statdata is a struct already copied into the collection, so the entry is stored again
        // once the connection is set.
        statdata.dwConnection = c;
        this.eventSinks[c] = statdata;

        return VSConstants.S_OK;
    }

    void IDataObject.DUnadvise(uint connection)
    {
        this.eventSinks.RemoveAt(connection);
    }

    int IDataObject.EnumDAdvise(out IEnumSTATDATA enumAdvise)
    {
        enumAdvise = new EnumSTATDATA(this.eventSinks);
        return VSConstants.S_OK;
    }

    int IDataObject.EnumFormatEtc(uint b, out IEnumFORMATETC c)
    {
        c = new EnumFORMATETC((DATADIR)b, this.dataPointers);
        return VSConstants.S_OK;
    }

    int IDataObject.GetCanonicalFormatEtc(FORMATETC[] pFormatetcIn, FORMATETC[] pFormatetcOut)
    {
        throw new COMException( "", ResultCode );  // means that pFormatetcIn and pFormatetcOut are the same, and thus OLE should set the value itself
    }

    void IDataObject.GetData(FORMATETC[] a, STGMEDIUM[] b)
    {
        STGMEDIUM storageMedium = new STGMEDIUM();

        // Only the first requested format is matched, by clipboard format alone. When nothing
        // matches, an empty medium is returned.
        if(a==null || a.Length < 1)
            return;

        foreach(FormatEtcEntry entry in this.dataPointers)
        {
            if( entry.Format.cfFormat == a[0].cfFormat )
            {
                storageMedium.tymed = entry.Format.tymed;
                // The caller gets its own copy of the HGLOBAL, so releasing that medium leaves
                // this entry's memory untouched.
                storageMedium.unionmember = MarshalToCOM.CopyHGlobal(new System.IntPtr(entry.DataHandle));
                break;
            }
        }

        if(b != null && b.Length > 0)
            b[0] = storageMedium;
    }

    void IDataObject.GetDataHere(FORMATETC[] b, STGMEDIUM[] a)
    {
        // Do nothing
    }

    int IDataObject.QueryGetData(FORMATETC[] a)
    {
        if ((a == null) || (a.Length < 1))
            return VSConstants.S_FALSE;

        foreach (FormatEtcEntry entry in this.dataPointers)
            if (entry.Format.cfFormat == a[0].cfFormat)
                return VSConstants.S_OK;

        return VSConstants.S_FALSE;
    }

    void IDataObject.SetData(FORMATETC[] c, STGMEDIUM[] a, int b)
    {
        // Do nothing
    }

    #endregion

    internal void SetTextData( ushort format, StringBuilder buffer, bool isText )
    {
        if( ( null == buffer ) || ( 0 == buffer.ToString().Length ) )
            return;
        // Text buffers get a terminating NUL when they lack one. Empty or null buffers add no
        // format at all.
        if( isText && ( '\0' != buffer.ToString()[buffer.Length-1] ) )
            buffer.Append( '\0' );
        new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Demand();
        MarshalToCOM.WINTEXTINFO textInfo = new MarshalToCOM.WINTEXTINFO();
        int textInfoSz = Marshal.SizeOf( textInfo );
        int szUnicodeCharSz = Marshal.SizeOf( (short)0 );
        // Layout is the WINTEXTINFO header followed by UTF-16 text, with one extra character slot.
        // Example: 5 characters with an 8-byte header gives 8 + 6*2 = 20 bytes.
        int dwCBData = textInfoSz + ( ( buffer.Length + 1 ) * szUnicodeCharSz );
        IntPtr pData = Marshal.AllocHGlobal( dwCBData );
        textInfo.cbSize = textInfoSz;
        textInfo.wcCF = 1;
        IntPtr pLocked = IntPtr.Zero;
        try
        {
            pLocked = UnsafeNativeMethods.GlobalLock(pData);
            Marshal.StructureToPtr( textInfo, pLocked, false );
            IntPtr pDataOut = new System.IntPtr( (long)pLocked + textInfoSz );
            MarshalToCOM.StringToHGLOBAL( buffer.ToString(), pDataOut, dwCBData );
        }
        finally
        {
            // Release our lock on this memory 
            if( IntPtr.Zero != pLocked )
                UnsafeNativeMethods.GlobalUnLock( pLocked );
        }
        // The entry takes ownership of pData and frees it when it is disposed.
        AddFormat( MarshalToCOM.CreateFormatEtc( format ), pData );
    }

    /// <summary> Collection of events that this object is a source </summary>
    private EventSinkCollection eventSinks;

    /// <summary> Collection of data pointers held by this class </summary>
    private ArrayList dataPointers;
}
