/*
 * Pairs a configured debug method with optional tracing and FLASH patching settings; Export copies
 * them into a given or new embedded debug subsystem settings object and returns it.
 */
using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.WPF.Wizards.Embedded
{
    public struct DebugMethodWithAdditionalSettings
    {
        public ConfiguredDebugMethod Method;
        public EmbeddedSoftwareTracingSettings TracingSettings;
        public FLASHPatcherSettings FLASHPatchingSettings;

        /// <summary>
        /// False when no tracing settings are set.
        /// </summary>
        public bool RequiresRelocationRecords { get { return TracingSettings?.TraceWhileDebugging ?? false; } }

        public EmbeddedDebugSubsystemSettings Export(EmbeddedDebugSubsystemSettings settings)
        {
            if(settings == null)
                settings = new EmbeddedDebugSubsystemSettings();
            // A null Method leaves the existing debug method in place, but the tracing and patcher
            // settings below are overwritten even when null.
            if(Method != null)
                settings.DebugMethod = Method.Context;
            settings.SoftwareTracingSettings = TracingSettings;
            settings.FLASHPatcher = FLASHPatchingSettings;
            return settings;
        }
    }
}
