using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
    /// <summary>
    /// Settings of a Xilinx Vitis project ("com.visualgdb.project.external.xilinx.vitis"): the
    /// project mode settings, the Vitis version to use, the FPGA bitstream (relative to the project
    /// file) and whether the XSCT session is logged to XSCT.log.
    /// </summary>
    [XmlType("com.visualgdb.project.external.xilinx.vitis")]
    public class XilinxVitisProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        public XilinxVitisProjectModeSettings ProjectModeSettings;
        public string VitisVersionHint;
        public string BitstreamFile;
        public bool LogXSCTCommunication;
        public SccInformation SourceControl;
    }
}
