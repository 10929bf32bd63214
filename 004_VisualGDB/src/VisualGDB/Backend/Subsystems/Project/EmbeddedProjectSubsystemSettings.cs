using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Project
{
    /// <summary>
    /// Settings of an embedded project (EmbeddedProjectSubsystemDescriptor,
    /// "com.visualgdb.project.embedded"): the file with the device profile (BSP, MCU, toolchain)
    /// and the project's memory-map and build-variable choices. Paths may hold build variables;
    /// the build expands them relative to the project directory.
    /// </summary>
    [XmlType("com.visualgdb.project.embedded")]
    public class EmbeddedProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        public string EmbeddedProfileFile;
        public string MainSourceDirectory;
        public string MemoryMapOverride;
        public string LinkerScriptIncludeSearchPath;
        public bool ExportAdvancedBuildVariables;
        public bool TroubleshootGeneratedConfigurationFiles;
        public bool ExcludeEntireFilesWithDefaultConfiguration;
        /// <summary>
        /// Whether the memories of the project come from the device definition or from the linker
        /// script.
        /// </summary>
        public EmbeddedMemoryListSource MemoryListSource;
        /// <summary>
        /// The profile of a project imported from another IDE's project file, kept in the settings
        /// instead of a profile file.
        /// </summary>
        public EmbeddedProfile ImportedProjectProfile;
        public bool SkipImportedProjectChecks;
        /// <summary>
        /// The profile of a quick-debug preset (a built binary debugged without a project); it comes
        /// before any other profile.
        /// </summary>
        public EmbeddedProfile QuickDebugProfile;
    }
}
