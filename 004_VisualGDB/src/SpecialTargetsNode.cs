/*
 * Builds the "Special Targets" settings node, shown with the normal folder icons. Path2 is the
 * target's full path plus ":targets", and the children come from the target's GetSpecialTargets.
 * Apart from these values, it is built like the components node.
 */
using System.Collections.Generic;

internal class SpecialTargetsNode : ProjectSettingsBase<SpecialTargetsSource>
{
	public SpecialTargetsNode(BuildSystemBase buildSystem, SpecialTargetsSource source)
		: base(buildSystem, "Special Targets", ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Closed, ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Open, source, true)
	{
		// If Target is null, this path becomes just ":targets" instead of throwing.
		Path2 = new BrowseSettings(source.Target?.FullPath + ":targets");
		UpdateFilter(source);
	}

	protected override string GetItemName(SpecialTargetsSource source)
	{
		// The name that identifies the folder differs from the "Special Targets" label passed to the
		// base.
		return "Targets";
	}

	protected override IEnumerable<IIdentifiable> GetChildren(SpecialTargetsSource source)
	{
		// Here, by contrast, a null Target throws a NullReferenceException.
		return source.Target.GetSpecialTargets();
	}

	public override bool UpdateFilter(object obj)
	{
		return base.UpdateFilter(obj);
	}
}
