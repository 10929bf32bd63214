/// <summary>
/// The icons of the nodes that external (non-MSBuild) embedded projects show in the project tree.
/// </summary>
public class ExternalProjectImages
{
    public enum ExternalProjectImageIndex
    {
        None,
        Folder_Normal_Closed,
        Folder_Normal_Open,
        Folder_Filter_Closed,
        Folder_Filter_Open,
        Folder_Packages_Closed,
        Folder_Packages_Open,
        File_Generic,
        File_CPP,
        File_Header,
        File_Arduino_Main,
        Archive,
        Library,
        Module,
        Package,
        Chip,
        GreenChip,
        Console,
        EmbeddedApp,
        GeneralApp,
        Test,
        ExcludedTest,
        Tree,
        Error,
        Xilinx,
    }
}
