/// <summary>
/// Declares native calls that take COM-marshalled arguments: objects marked IUnknown cross as COM
/// interface pointers, and Guids marked LPStruct are passed as pointers to the Guid value. Open
/// yields an IntPtr handle, and Close, TryLock and MatchPattern each take such a handle;
/// MatchPattern also takes a group array with a count.
/// </summary>
interface INativeFactory
{
    int CreateInstance([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object owner, IDocumentHost2 host, IClassInfo classInfo, string name, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] System.Guid classId, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] System.Guid interfaceId);
    string GetDisplayName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object bv, System.IntPtr ts);
    int Subscribe(object source, System.Guid first, System.Guid second, System.Guid third, string name, IMarshalTarget target);
    System.IntPtr Open(string path, IResolver resolver);
    int Close(System.IntPtr ps);
    bool TryLock(System.IntPtr ps, string name);
    bool MatchPattern(System.IntPtr ps, string text, MeldeTia.BasicRegexGroup[] groups, int count);
}
