using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded
{
    /// <summary>
    /// Common settings of the embedded projects whose sources and build come from an outside SDK
    /// (ESP-IDF, Arduino, ...): the file with the MCU definition, which may hold build variables
    /// such as $(ProjectDir). Each SDK's project subsystem stores a subclass of it.
    /// </summary>
    public abstract class ExternalEmbeddedProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        public string MCUDefinitionFile;
    }
}
