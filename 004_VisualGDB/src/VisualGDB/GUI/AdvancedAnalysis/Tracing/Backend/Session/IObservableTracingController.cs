/*
 * Observable tracing controller that exposes the symbol manager and the tracepoints, flags for
 * retrying and for a pending start or tracepoint update, and a call to begin updating tracepoints.
 */
using ZalmeZa.FileFormats.TraceFiles;
using System.ComponentModel;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface IObservableTracingController : INotifyPropertyChanged
    {
        TraceableBase TraceSymbolManager { get; }
        ITracepointCollection Tracepoints { get; }
        bool CanRetryStarting { get; }
        bool TraceStartPending { get; }
        bool TracepointUpdatePending { get; }
        void BeginUpdatingTracepoints(PersistentTracepoint[] tracepoints);
    }
}
