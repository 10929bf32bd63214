/*
 * Tree container node for a board directory; its tooltip names the board, and it owns local files
 * only when the board root is external.
 */
using VisualGDB.CMakeClient;

class BoardTarget : SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode
{
	public BoardTarget(string boardDir, string boardName, bool boardRootIsExternal) : base(new ComponentEntry(new FolderInfo(boardDir, PathKind.Directory), "."), null, null)
	{
		Tooltip = "Board (" + boardName + ")";
		CollapsedIcon = CMakeImageIndex.File_Generic;
		ExpandedIcon = CMakeImageIndex.Chip;
		OwnsLocalFiles = boardRootIsExternal;
	}
}
