namespace VisualGDB.Backend.Subsystems
{
    /// <summary>
    /// Per-configuration debug data that a project mode hardcodes in place of the saved debug
    /// settings.
    /// </summary>
    public class DebugSubsystemSettingsExtensionBase
    {
    }
}
