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
        /// The mergeable extensions of every configuration entry that applies, in the order the
        /// entries are applied (the later ones have the final say); set at runtime like Extension.
        /// </summary>
        [XmlIgnore]
        public MergeableBuildSubsystemSettingsExtensionBase[] Extensions;
        /// <summary>
        /// Which output windows show the project's build log.
        /// </summary>
        public ProjectBuildLogMode BuildLogMode;
    }
}
