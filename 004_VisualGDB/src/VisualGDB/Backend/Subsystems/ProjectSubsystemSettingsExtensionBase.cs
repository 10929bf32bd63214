namespace VisualGDB.Backend.Subsystems
{
    /// <summary>
    /// Per-configuration project data that a project mode adds to the project settings.
    /// </summary>
    public class ProjectSubsystemSettingsExtensionBase
    {
    }
}
