using System;

internal class LibraryNode : BuildTarget2
{
	public readonly FileItem Extension;

	/// <summary>
	/// The directory that the library's sources are compiled from; added sources must lie inside it.
	/// </summary>
	public FolderInfo SourceFolder => new FolderInfo(Extension.Library.SourceDirectory, PathKind.Absolute);

	public LibraryNode(ProjectNodeContext context, CodeModel2.ItemTreeNode item, bool isDevice) : base(context, item)
	{
		// The tree item must carry a FileItem extension; otherwise construction fails with an
		// exception.
		Extension = item.Extension as FileItem;
		if (Extension == null)
			throw new Exception("Failed to locate the library extension object");

		DisplayName = Extension?.Library?.Name;
		// Devices use the chip icon and libraries the package icon.
		if (isDevice)
		{
			ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Chip;
			return;
		}

		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Package;
	}
}
