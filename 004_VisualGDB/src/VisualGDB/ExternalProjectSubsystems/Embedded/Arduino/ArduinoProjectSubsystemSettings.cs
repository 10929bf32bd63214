using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// Settings of an Arduino project ("com.visualgdb.project.external.arduino", named like its
    /// build extension "com.visualgdb.build.external.arduino.extension"): the sketch layout that
    /// the project engine creates (with a new ProjectGUID) when a project has none.
    /// AutoProgramSPIFFSPartition comes from ProjectSubsystemSettingsBase.
    /// </summary>
    [XmlType("com.visualgdb.project.external.arduino")]
    public class ArduinoProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public ArduinoProjectModeSettings ProjectModeSettings;
    }
}
