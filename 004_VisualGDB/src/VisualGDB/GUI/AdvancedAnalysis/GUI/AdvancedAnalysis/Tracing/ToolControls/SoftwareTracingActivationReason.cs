/*
 * Software tracing activation reasons, each with an attribute holding a display label and a flag:
 * a started session uses None, a loaded traceable project ImplicitByDefault, and an enabled trace
 * data window DelayedByDefault.
 */
using ZalmeZa.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
    [ActivationReason("Software Tracing", ActivationReasonFlags.None)]
    public enum SoftwareTracingActivationReason
    {
        [ActivationReason("Tracing Session Started", ActivationReasonFlags.None)]
        SessionStarted,

        [ActivationReason("Traceable Project Loaded", ActivationReasonFlags.ImplicitByDefault)]
        TraceableProjectOpened,

        [ActivationReason("Trace Data Window Enabled", ActivationReasonFlags.DelayedByDefault)]
        TraceDataWindow
    }
}
