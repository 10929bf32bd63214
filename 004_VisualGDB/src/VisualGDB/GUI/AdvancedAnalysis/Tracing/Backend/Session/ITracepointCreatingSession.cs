/*
 * Viewing session that can also create tracepoints: it holds the tracepoint cache, symbol manager,
 * target parameters, file manager, module controller and side bars. It begins tracepoint updates,
 * finds the side bar for a document URL, and updates tracepoint locations in a file from editor
 * documents.
 */
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITracepointCreatingSession : ITraceViewingSession, ISimplifiedTraceViewingSession, ITracepointSessionHost
    {
        TracepointCache Storage { get; }
        void BeginUpdatingTracepoints(PersistentTracepoint[] changes);
        ISimpleModuleController ModuleController { get; }
        ITracepointsSideBar GetSideBarForDocument(string documentURL);
        TraceableBase SymbolManager { get; }
        ReadSettings TargetParameters { get; }
        TraceFileManager FileManager { get; }
        ITracepointSideBarManager SideBars { get; }
        void UpdateTracepointLocations(string file, EditorDocument[] records);
    }
}
