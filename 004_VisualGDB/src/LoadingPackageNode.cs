/// <summary>
/// Placeholder tree node for a package that is still loading: it shows the package name with a
/// loading suffix and refuses every drop.
/// </summary>
internal class LoadingPackageNode : SimpleProjectNode
{
    public LoadingPackageNode(MbedProject project, PackageInfo package) : base(project, false)
    {
        Id = new ItemId(package.UniqueID);
        Text = package.Name + " (loading...)";
        ImageIndex = ProjectImages.ExternalProjectImageIndex.Package;
    }

    public override bool CanAccept(object data)
    {
        return false;
    }
}
