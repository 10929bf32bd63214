/*
 * Popup tracepoint contract that exposes a trace item configurator and a Commit method.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface IPopupTracepointConfigurator
    {
        ITraceItemConfigurator Configurator { get; }

        void Commit();
    }
}
