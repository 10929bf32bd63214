/*
 * Holds the tracing enable flag and settings, builds its editor control as a plain object, and
 * reports validation errors on request.
 */
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Interfaces
{
    public interface IEmbeddedTracingConfigurator
    {
        bool EnableTracing { get; set; }
        EmbeddedSoftwareTracingSettings TracingSettings { get; set; }
        object CreateConfiguratorControl();
        EmbeddedSoftwareTracingSettings GetTracingSettings(bool suspendRaisingErrors);
        void ThrowIfHasErrors();
    }
}
