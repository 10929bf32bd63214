using System.Xml.Serialization;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
    /// <summary>
    /// What a Vitis project tells its build and debugger: the open project with its parsed
    /// workspace (the builder runs XSCT through them, so a build without the open project, as
    /// from the command line, has neither), the project file, the Vitis version and the item that
    /// was asked to be built (the toolchain directory and prefix are in the base).
    /// </summary>
    public class XilinxVitisProjectIDEInfo : ExternalEmbeddedSpecificIDEInfo
    {
        [XmlIgnore]
        public ParsedVitisWorkspace Workspace;
        [XmlIgnore]
        internal XilinxVitisProject Project;
        public string ProjectFilePath;
        public string VitisVersion;
        [XmlIgnore]
        public ProjectEntry Request;
    }
}
