/*
 * Binds the shared folder and source node bases to CMakeProject, CMakeImageIndex and
 * ProjectTarget, and passes every node the project's SourceFileSettings. It also adds a
 * placeholder node for packages that are still loading.
 */
using VisualGDB.CMakeClient;

abstract class FolderItemBase<_UnderlyingType> : FolderNodeBase<_UnderlyingType, CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget> where _UnderlyingType : class
{
    protected FolderItemBase(CMakeProject builder, string name, CMakeImageIndex closedImage, CMakeImageIndex openImage, _UnderlyingType backendObject)
        : base(builder, name, closedImage, openImage, builder.SourceFileSettings, backendObject, false)
    {
    }
}

abstract class FileItemBase : SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>
{
    protected FileItemBase(CMakeProject builder, bool isExpandable = true) : base(builder, builder.SourceFileSettings, isExpandable)
    {
    }
}

class LoadingPlaceholderItem : FileItemBase
{
    public LoadingPlaceholderItem(CMakeProject builder, PendingPackage package) : base(builder, false)
    {
        Path2 = new BrowseSettings(package.UniqueID);
        ShortName = package.Name + " (loading...)";
        IconIndex = CMakeImageIndex.Package;
    }

    public override bool UpdateFilter(object backendObject)
    {
        return false;
    }
}
