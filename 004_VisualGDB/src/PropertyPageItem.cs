/*
 * Component node for a Raspberry Pi subsystem target. Its property refresh just passes the entries
 * on to the base implementation.
 */
using ImageIndex = ProjectIcons.ImageIndex;

internal class PropertyPageItem : ComponentNode
{
	public PropertyPageItem(RaspberryPiSubsystem subsystem, ExtendedCodeModel.BspTarget target) : base(subsystem, target, false)
	{
	}

	protected override void RefreshProperties(ref HierarchyNodeBase<ProjectContext3, ImageIndex, ExtendedCodeModel.BspTarget>.FileEntry[] entries)
	{
		base.RefreshProperties(ref entries);
	}
}
