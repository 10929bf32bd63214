/*
 * Contract for a host that applies a tracepoint state to any number of tracepoint groups passed as
 * params, and exposes the tracepoint collection.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Controllers
{
    public interface ITracepointNodeHost
    {
        void RequestTracepointUpdate(TracepointState tracepointState, params TracepointGroup[] tracepoints);
        ITracepointCollection TracepointCollection { get; }
    }
}
