using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// Settings of an mbed project: its project mode (GUID, test case choices), the directory of
    /// its sources (null: the project directory, whose mbed-os checkout the project may restore),
    /// the frameworks it references and how its tests run on the board.
    /// </summary>
    public class MbedProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public MbedProjectModeSettings ProjectModeSettings;
        public string SourceDirectory;
        public ConfiguredFrameworkSet ReferencedFrameworks;
        public MbedUnitTestSettings TestSettings;
    }
}
