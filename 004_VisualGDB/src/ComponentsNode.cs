/*
 * Builds the "Components" settings node for a folder source. The base receives that label and the
 * closed and open package folder icons. Path2 is the target's full path plus ":components", and
 * the children come from the target's GetComponents.
 */
using System.Collections.Generic;

internal class ComponentsNode : ProjectSettingsBase<FolderNodeSource>
{
	public ComponentsNode(BuildSystemBase buildSystem, FolderNodeSource source)
		: base(buildSystem, "Components", ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Open, source, true)
	{
		// If Target is null, the null-conditional gives null, which concatenates as empty, so the
		// path is just ":components".
		Path2 = new BrowseSettings(source.Target?.FullPath + ":components");
		UpdateFilter(source);
	}

	protected override string GetItemName(FolderNodeSource source)
	{
		return "Components";
	}

	protected override IEnumerable<IIdentifiable> GetChildren(FolderNodeSource source)
	{
		// Unlike the identity above, this does not guard against a null source.Target.
		return source.Target.GetComponents();
	}

	public override bool UpdateFilter(object obj)
	{
		return base.UpdateFilter(obj);
	}
}
