using System.Collections.Generic;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx
{
    /// <summary>
    /// What a Vitis project keeps of its own in the project file: the application started for
    /// debugging, the imported applications and the folders pinned to its targets.
    /// </summary>
    public class XilinxVitisProjectModeSettings : AdvancedProjectModeSettingsBase
    {
        public string StartupAppName;
        public List<ExternallyBuiltXilinxApplication> ExternalApplications = new List<ExternallyBuiltXilinxApplication>();
        public List<PhysicalFolderReference> ResourceDirectories = new List<PhysicalFolderReference>();
    }
}
