namespace VisualGDB.Backend.Subsystems
{
    /// <summary>
    /// Per-configuration build data that a project mode adds to the build settings.
    /// </summary>
    public class BuildSubsystemSettingsExtensionBase
    {
    }
}
