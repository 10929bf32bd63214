/*
 * CMake project node shown as a gear folder titled "Pico SDK Targets". Its properties page wraps a
 * browse object that adds nothing to the CMake project one.
 */
using ImageIndex = ProjectIcons.ImageIndex;

internal class SdkTargetFolder : CMakeProjectNode
{
	public SdkTargetFolder(RaspberryPiSubsystem subsystem, ExtendedCodeModel.ProjectItemInfo item) : base(subsystem, item)
	{
		OpenImageIndex = ImageIndex.Folder_Gear_Open;
		ImageIndex = ImageIndex.Folder_Gear_Closed;
		_Title = "Pico SDK Targets";
	}

	public override ItemProperties GetProperties()
	{
		return new CustomProperties(new BrowseObject(this), _Context, "SDK Properties");
	}

	public class BrowseObject : CMakeProjectNode.BrowseObject
	{
		public BrowseObject(CMakeProjectNode sourceFileItem)
			: base(sourceFileItem)
		{ }
	}
}
