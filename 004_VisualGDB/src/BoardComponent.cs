/// <summary>
/// Folder node for a board directory resolved as an absolute path, captioned with the board name
/// and flagged external by its caller.
/// </summary>
internal class BoardComponent : HierarchyNodeBase<ProjectContext3, ProjectHost.ImageIndex, ExtendedCodeModel.BspTarget>.FolderEntry
{
	public BoardComponent(string boardDirectory, string boardName, bool isExternal)
		: base(new SourceReference(new PathResolver(boardDirectory, PathMode.Absolute), "."), null, null)
	{
		Caption = "Board (" + boardName + ")";
		ImageIndex = ProjectHost.ImageIndex.File_Generic;
		ExpandedImageIndex = ProjectHost.ImageIndex.Chip;
		IsExternal = isExternal;
	}
}
