/// <summary>
/// Placeholder tree node labelled with the name plus "(loading...)" and a package icon;
/// UpdateFilter always returns false.
/// </summary>
class LoadingProjectNode : EmbeddedTreeNode
{
 public override bool UpdateFilter(object item)
 {
 return false;
 }
 public LoadingProjectNode(BuildSystemBase buildSystem, zl info) : base(buildSystem, false)
 {
 Path2 = new BrowseSettings(info.UniqueID);
 ShortName = info.a + " (loading...)";
 IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Package;
 }
}
