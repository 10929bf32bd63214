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
