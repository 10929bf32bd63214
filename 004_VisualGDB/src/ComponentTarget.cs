/// <summary>
/// A component of an embedded project (a library built from one component folder) as a target of
/// the project tree.
/// </summary>
internal class ComponentTarget : BuildTarget2
{
	public ComponentTarget(ProjectAnalysisResult context, CodeModel2.ItemTreeNode node)
		: base(context, node)
	{
		DisplayName = (node.Source as ComponentFolderItem)?.DisplayName;
		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Module;
	}
}
