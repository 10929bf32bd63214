using System.Collections.Generic;

internal class ComponentsNode : ProjectSettingsBase<FolderNodeSource>
{
	public ComponentsNode(BuildSystemBase buildSystem, FolderNodeSource source)
		: base(buildSystem, "Components", ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Packages_Open, source, true)
	{
		// Suffix keeps this identity distinct from the folder's own path; with no folder the key
		// is just ":components".
		Identity = new BrowseSettings(source.a?.FullPath + ":components");
		IsSelectable(source);
	}

	protected override string GetLabel(FolderNodeSource source)
	{
		return "Components";
	}

	protected override IEnumerable<IIdentifiable> GetChildren(FolderNodeSource source)
	{
		// Unlike the identity above, this does not guard against a null source.a.
		return source.a.h();
	}

	public override bool IsSelectable(object obj)
	{
		return base.IsSelectable(obj);
	}
}
