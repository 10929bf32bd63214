using System.Windows;
using System.Windows.Controls;
using VisualGDB;
using VisualGDB.CMakeClient;
using ZalmeZa;

/// <summary>
/// Folder node for CMake projects. Shows the "src" directory of the Pico SDK
/// under a fixed name and icon.
/// </summary>
class PicoSdkFolderNode : FolderItem
{
    public PicoSdkFolderNode(CMakeProject cfg, SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode s, ProjectItemFactory gt) : base(cfg, s, gt) { }

    public override bool UpdateFilter(object a)
    {
        // When the base filter rejects the item, the label and icons are left as they were.
        if (!base.UpdateFilter(a))
            return false;
        SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode s = a as SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.GroupNode;
        if (s != null)
        {
            PicoSDKProjectSubsystem rp = project as PicoSDKProjectSubsystem;
            // Only the "src" subdirectory of the SDK path is matched, so other SDK folders get the
            // normal folder look.
            if (rp != null && rp.SdkDirectory != null && NativePath.IsSamePath(rp.SdkDirectory + @"\src", s.FilePath))
            {
                // This folder is the source directory of the Pico SDK
                ShortName = "Pico SDK";
                IconIndex = CMakeImageIndex.RaspberryPi;
                overlayIconIndex = CMakeImageIndex.RaspberryPi;
            }
            else
            {
                // The default branch resets name and icons so a node reused for another folder
                // does not keep the SDK label.
                ShortName = s.Name;
                IconIndex = CMakeImageIndex.Folder_Normal_Closed;
                overlayIconIndex = CMakeImageIndex.Folder_Normal_Open;
            }
        }
        // Items that are not group nodes pass the filter unchanged.
        return true;
    }
}
