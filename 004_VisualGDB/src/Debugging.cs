public interface IBreakpointBinding
{
    ZalmeZa.Debugging.PortableBreakpointRequest Request { get; }
    BreakpointLocation Location { get; }
    IProjectNode[] Conditions { get; }
    int Id { get; set; }
}

public interface ISubscriptionHost
{
    EditorHost Owner { get; }
    void Refresh();
    System.IDisposable Subscribe(object target, bool enable);
}

public interface IHiddenWatchItem : VisualGDB.Backend.AdvancedAnalysis.IAdvancedWatchItem
{
    bool IsHidden { get; }
}

public interface ITracepointCache
{
    TracepointCacheState GetState();
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.CachedTracepointInfo GetTracepointInfo(ZalmeZa.FileFormats.TraceFiles.PersistentTracepointLocation location);
}

public enum ConnectionKind : int
{
    Default = 0,
    Custom = 1,
    Remote = 2,
}

/// <summary>
/// Each value is a distinct power of two, so flags combine with bitwise OR and None (zero) means no
/// flag set.
/// </summary>
[System.Flags]
public enum WatchFlags : int
{
    None = 0,
    Hidden = 1,
    Locked = 2,
    Modified = 4,
    Pinned = 8,
    Selected = 16,
    Expanded = 32,
    Dirty = 64,
    Internal = 128,
    Global = 256,
    Temporary = 512,
}
