namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
    /// <summary>
    /// An application built outside the Vitis workspace (an ELF file) that the project imports to
    /// debug on a CPU of one of the workspace's platforms.
    /// </summary>
    public class ExternallyBuiltXilinxApplication
    {
        /// <summary>
        /// The ELF file, relative to the project directory.
        /// </summary>
        public string RelativePath;
        public string PlatformName;
        public string CPUName;
        public string ToolchainTarget;
    }
}
