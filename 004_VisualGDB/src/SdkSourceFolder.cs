/*
 * Source folder node that sets its own title and icons each time ShouldShow accepts a path entry.
 * The folder equal to the subsystem's SDK directory plus \src becomes "Pico SDK" with the
 * Raspberry Pi icon. Any other folder keeps its own name and the normal folder icons.
 */
using ImageIndex = ProjectIcons.ImageIndex;

internal class SdkSourceFolder : SourceFolderNodeBase
{
	public SdkSourceFolder(ProjectContext3 context, HierarchyNodeBase<ProjectContext3, ImageIndex, ExtendedCodeModel.BspTarget>.PathEntry entry, ItemServices services) : base(context, entry, services)
	{
	}

	public override bool ShouldShow(object item)
	{
		if (!base.ShouldShow(item))
			return false;

		var entry = item as HierarchyNodeBase<ProjectContext3, ImageIndex, ExtendedCodeModel.BspTarget>.PathEntry;
		if (entry != null)
		{
			RaspberryPiSubsystem f = _Config as RaspberryPiSubsystem;
			// A config that is not a Raspberry Pi subsystem, or has no SdkDirectory, falls through
			// to the plain-folder branch.
			if (f != null && f.SdkDirectory != null && PathHelper.ArePathsEqual(f.SdkDirectory + @"\src", entry.FullPath))
			{
				this._Title = "Pico SDK";
				ImageIndex = ImageIndex.RaspberryPi;
				OpenImageIndex = ImageIndex.RaspberryPi;
			}
			else
			{
				this._Title = entry.Name;
				ImageIndex = ImageIndex.Folder_Normal_Closed;
				OpenImageIndex = ImageIndex.Folder_Normal_Open;
			}
		}

		return true;
	}
}
