/*
 * Disposable trace viewing session: it loads structured data for an event and exposes the
 * tracepoints, annotation manager, view manager, edit controller, stopper and memory reader, along
 * with a TracingStarted event.
 */
using System;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITraceViewingSession : ISimplifiedTraceViewingSession, ITraceSessionBase, IDisposable
    {
        StructuredTraceData LoadEventData(ITraceEvent firstEvent);
        ITracepointCollection Tracepoints { get; }
        ITraceAnnotationManager AnnotationManager { get; }
        ITraceDataViewManager ViewManager { get; }
        event EventHandler TracingStarted;
        ITracepointEditController EditController { get; }
        ITraceSessionStopper Stopper { get; }
        IMemoryReader DataAnnotator { get; }
    }
}
