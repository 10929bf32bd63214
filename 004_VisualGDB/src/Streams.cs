/// <summary>
/// Declares stream and result factories built on blob interfaces, plus a native callback interface.
/// </summary>
public interface IStreamProvider2 : IBlobWriter, IBlobSource
{
    /// <summary>
    /// The length parameter is optional and defaults to -1L when omitted.
    /// </summary>
    System.IO.Stream OpenStream(int id, long length = -1L);
}

public interface IResultFactory : IBlobSource
{
    CommandMessage Create(int id, IDataSource source);
}

/// <summary>
/// The fixed GUID and IUnknown-only layout let native code call Notify through COM without
/// IDispatch.
/// </summary>
[System.Runtime.InteropServices.Guid("C67267D1-52ED-4656-8877-990BC157A281")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
public interface INativeCallback
{
    void Notify(Severity2 severity, int code, int detail);
}
