/*
 * Toggles tracepoint side bars; SuspendSideBars is write-only, so its state cannot be read back.
 */
using VisualGDB.GUI.Portable.Analysis;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITracepointSideBarManager
    {
        bool ShowSideBars { get; set; }

        bool SuspendSideBars { set; }
    }
}
