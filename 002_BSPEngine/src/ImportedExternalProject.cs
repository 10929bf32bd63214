namespace BSPEngine
{
    /// <summary>
    /// A project read from another IDE's project file: its folder tree of source files.
    /// </summary>
    public class ImportedExternalProject
    {
        public string OriginalProjectFile;
        public VirtualDirectory RootDirectory;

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
