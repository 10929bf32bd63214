namespace BSPEngine
{
    /// <summary>
    /// A project read from another IDE's project file: its folder tree of source files.
    /// </summary>
    public class ImportedExternalProject
    {
        public string OriginalProjectFile;
        /// <summary>
        /// The project's name in the other tool; null: the name of its project file.
        /// </summary>
        public string ProjectName;
        public VirtualDirectory RootDirectory;
        /// <summary>
        /// The build settings of the original project, one entry per configuration (a single
        /// entry with no name where the tool has one set of settings for all).
        /// </summary>
        public ImportedConfiguration[] Configurations;

        /// <summary>
        /// The importer that read the project (IExternalProjectImporter.UniqueID), and its settings
        /// at the time, so that a re-import repeats the original import.
        /// </summary>
        public string ImporterID;
        public System.Xml.XmlElement ImporterSettings;

        /// <summary>
        /// The devices the original project can be built for (a regular expression over device
        /// IDs; null: any), and the values of the device's properties it sets.
        /// </summary>
        public string DeviceNameMask;
        public PropertyDictionary MCUConfiguration;

        /// <summary>
        /// The GNU target of the toolchains that build the project (such as arm-none-eabi; null:
        /// any), and the kinds of those toolchains it supports (null: any).
        /// </summary>
        public string GNUTargetID;
        public ToolchainSubtype[] SupportedToolchainSubtypes;

        /// <summary>
        /// The frameworks of the device's BSP that the original project uses (framework IDs), and
        /// the values of their properties (name to value).
        /// </summary>
        public string[] ReferencedFrameworks;
        public System.Collections.Generic.Dictionary<string, string> FrameworkConfiguration;

        public class ImportedConfiguration
        {
            public string Name;
            public InvariantProjectBuildSettings Settings;
        }

        /// <summary>
        /// The compiler and linker settings of the original project, independent of the toolchain:
        /// full paths, macro definitions, libraries and the flags that have no equivalent.
        /// </summary>
        public class InvariantProjectBuildSettings
        {
            public string[] IncludeDirectories;
            public string[] PreprocessorMacros;
            public string[] LibraryDirectories;
            public string[] LibraryNames;
            public string[] AdditionalLinkerInputs;
            public string LinkerScript;
            public bool GeneratePreprocessorOutput;
            public string[] ExtraCFLAGS;
            public string[] ExtraLDFLAGS;
            /// <summary>
            /// The language standards as the compiler's -std= option names them (gnu99, c++11).
            /// </summary>
            public string CStandard;
            public string CXXStandard;
        }

        public class VirtualDirectory
        {
            public string Name;
            public ImportedFile[] Files;
            public VirtualDirectory[] Subdirectories;
        }

        public class ImportedFile
        {
            public string FullPath;
            public bool IsHeader;
            /// <summary>
            /// The object file name that the original project gave, relative to the intermediate
            /// folder; null for the default.
            /// </summary>
            public string ObjectFilePath;
            public FileConfiguration[] Configurations;
        }

        /// <summary>
        /// The settings of one file in one configuration of the project.
        /// </summary>
        public class FileConfiguration
        {
            public string ConfigurationName;
            public bool IsExcludedFromBuild;
        }
    }
}
