/// <summary>
/// Cache that reports its overall state and gives the cached information for a persistent
/// tracepoint location.
/// </summary>
public interface ITracepointCache
{
    TracepointCacheState GetState();
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.CachedTracepointInfo GetTracepointInfo(ZalmeZa.FileFormats.TraceFiles.PersistentTracepointLocation location);
}
