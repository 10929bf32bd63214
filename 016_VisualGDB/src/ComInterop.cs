/*
 * Declares COM interfaces and the structs they pass, each interface bound to a fixed IID and
 * derived only from IUnknown. The first has the IID and the three methods of COM's IMessageFilter.
 * The two public interfaces are exposed to COM and hand out file records by index through out
 * structs.
 */
using System;
using System.Runtime.InteropServices;

[ComImport]
[Guid("00000016-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleSyncUnknown
{
    /// <summary>
    /// PreserveSig makes each method return its HRESULT as an int instead of the runtime throwing
    /// on failure codes, so callers must check the value.
    /// </summary>
    [PreserveSig]
    int HandleInComingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo);

    [PreserveSig]
    int RetryRejectedCall(IntPtr taskCallee, int tickCount, int rejectType);

    [PreserveSig]
    int MessagePending(IntPtr taskCallee, int tickCount, int pendingType);
}

/// <summary>
/// As an IUnknown-based interface, its vtable follows declaration order, so reordering or inserting
/// methods changes the slots that native callers use.
/// </summary>
[ComVisible(true)]
[Guid("8590DD4C-BF52-4AEF-8348-E0DAC9C65268")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProjectConfigurationStore
{
    [PreserveSig]
    int GetFileDetails(uint index, out ProjectFileDetails details);

    [PreserveSig]
    int GetFileCount(out uint count);

    [PreserveSig]
    int SelectFile(uint index);

    [PreserveSig]
    int Reset();

    [PreserveSig]
    int GetRootPath(out string path);

    [PreserveSig]
    int SetRootPath(string path);
}

[ComVisible(true)]
[Guid("8FD7F3BB-C09E-4c0c-830F-114FFA8BF4F8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOleSettingsStore
{
    [PreserveSig]
    int GetFileEntry(uint index, out FileEntryInfo entry);
}

public struct FileEntryInfo
{
    public ProjectItemFlags Flags;
    public uint Id;
    public uint ParentId;
    public uint Attributes;
    [MarshalAs(UnmanagedType.BStr)]
    public string Name;
    [MarshalAs(UnmanagedType.BStr)]
    public string FullPath;
    [MarshalAs(UnmanagedType.BStr)]
    public string RelativePath;
    [MarshalAs(UnmanagedType.BStr)]
    public string DisplayName;
    public uint ItemType;
    public ProjectItemKind Kind;
}

public struct ProjectFileDetails
{
    public ProjectItemFlags Flags;
    public uint Id;
    public uint ParentId;
    public uint Attributes;
    [MarshalAs(UnmanagedType.BStr)]
    public string Name;
    [MarshalAs(UnmanagedType.BStr)]
    public string FullPath;
    [MarshalAs(UnmanagedType.BStr)]
    public string RelativePath;
    [MarshalAs(UnmanagedType.BStr)]
    public string DisplayName;
    public uint ItemType;
    public ProjectItemKind Kind;
    /// <summary>
    /// The fields up to Kind repeat FileEntryInfo in the same order. Size, Timestamp and Status
    /// follow after them.
    /// </summary>
    public ulong Size;
    public uint Timestamp;
    public int Status;
}
