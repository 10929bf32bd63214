/*
 * Shows a board support package library as a tree item with an archive icon, and gives it a
 * property object that reports the library's name, version and base directory. CreateBrowseObject
 * builds that object and annotates it with the item's label under "Library".
 */
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

class BspLibraryFolder : TargetItemBase<BSPLibrary>
{
    public BspLibraryFolder(XilinxVitisProject engine, BSPLibrary library)
        : base(engine, library, true)
    {
        IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Archive;
    }

    protected override BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, BSPLibrary>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(Label, "Library");
    }

    public class BrowseObjectImpl : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedTarget, ProjectViewFactory, BSPLibrary>.BrowseObjectBase<BspLibraryFolder>
    {
        /// <summary>
        /// Each property reads through a null-conditional, so it returns null rather than throwing
        /// when no library object is attached.
        /// </summary>
        public string Name => Object?.Name;
        public string Version => Object?.Version;
        public string Location => Object?.BaseDirectory;

        public BrowseObjectImpl(BspLibraryFolder item) : base(item)
        {
        }
    }
}
