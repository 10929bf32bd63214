/// <summary>
/// The icons of the nodes that external (non-MSBuild) embedded projects show in the project tree,
/// and the property pages that the IDE package hands to each such project it opens (one for all
/// of them; part 016's project factory names it CodeModelProjectService).
/// </summary>
public class ExternalProjectImages
{
    /// <summary>
    /// The editor factory of the project's properties window and the types of its settings and
    /// debug pages.
    /// </summary>
    public class Settings
    {
        public System.Type DesignerFactoryType;
        public System.Type SettingsPageType;
        public System.Type DebugPageType;

        /// <summary>
        /// The property page types that the IDE package registers, by name (part 006's
        /// PageRegistry.PageTypesByName).
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Type> PageRegistry;
    }

    public readonly Settings Pages;

    public ExternalProjectImages(Settings settings = null)
    {
        Pages = settings;
    }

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

    VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories _Categories;

    /// <summary>
    /// The categories (filters) that the tree sorts a target's source files into, each with the
    /// tree image its Icon names (read from SourceFileCategories.xml when first asked for).
    /// </summary>
    public VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories Categories
    {
        get
        {
            if (_Categories == null)
            {
                var categories = KnownDataFiles.SourceFileCategories.Load();
                categories.AssignIcons(ExternalProjectImageIndex.File_Generic);
                _Categories = categories;
            }
            return _Categories;
        }
    }
}
