using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems
{
    public class BuildSubsystemSettingsBase
    {
        /// <summary>
        /// Set at runtime from the configuration and never written to the settings file.
        /// </summary>
        [XmlIgnore]
        public BuildSubsystemSettingsExtensionBase Extension;
        /// <summary>
        /// Which output windows show the project's build log.
        /// </summary>
        public ProjectBuildLogMode BuildLogMode;
    }
}
