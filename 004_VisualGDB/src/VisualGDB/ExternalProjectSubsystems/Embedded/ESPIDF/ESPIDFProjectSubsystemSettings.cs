using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
    /// <summary>
    /// Settings of an ESP-IDF project (ESPIDFProjectSubsystem,
    /// "com.visualgdb.project.external.esp-idf"): the project mode settings that the project
    /// engine creates (with a new ProjectGUID) when a project has none.
    /// </summary>
    [XmlType("com.visualgdb.project.external.esp-idf")]
    public class ESPIDFProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public ESPIDFProjectModeSettings ProjectModeSettings;
    }
}
