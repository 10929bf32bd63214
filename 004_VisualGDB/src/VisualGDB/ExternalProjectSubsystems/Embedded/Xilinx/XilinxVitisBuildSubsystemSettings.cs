using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
    /// <summary>
    /// Build settings of a Xilinx Vitis workspace (VitisBuildSubsystem,
    /// "com.visualgdb.build.external.xilinx.vitis"): what the user changed for each system
    /// project of the workspace.
    /// </summary>
    [XmlType("com.visualgdb.build.external.xilinx.vitis")]
    public class XilinxVitisBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// One entry per system project that has settings of its own; null when none has.
        /// </summary>
        public SystemProjectSettings[] SystemProjects;

        /// <summary>
        /// When false, changed settings leave the targets of the loaded workspace as they are.
        /// </summary>
        public bool InvalidateTargetsWhenSettingsChanged;

        /// <summary>
        /// Regenerates the BIF file of a system project on every build instead of only when it
        /// is missing.
        /// </summary>
        public bool AlwaysRebuildBIFFiles;

        /// <summary>
        /// The settings of one system project, found by its name.
        /// </summary>
        public class SystemProjectSettings
        {
            public string SystemName;

            /// <summary>
            /// Replaces the platform file that the workspace names; null for the workspace's own.
            /// </summary>
            public string PlatformFileOverride;

            /// <summary>
            /// The boot image description; null for system.bif in the configuration's output
            /// directory.
            /// </summary>
            public string BIFFile;
        }
    }
}
