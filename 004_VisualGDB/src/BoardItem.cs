/*
 * Builds a board node over a project file for the given path, with no extra targets and no parent,
 * and stores the label "Board (name)" in its f field.
 */
using VisualGDB.CMakeClient;

internal class BoardItem : IndexedItems<BoardKey, CMakeImageIndex, BuildModel.BuildTarget>.ItemNodeBase
{
    public BoardItem(string path, string boardName, bool flag)
        : base(new ProjectFile(new PathResolver(path, PathOptions.a), "."), (ExtraTargets[])null, (ParentNode)null)
    {
        this.f = string.Concat("Board (", boardName, ")");
        this.r = CMakeImageIndex.File_Generic;
        this.n = CMakeImageIndex.Chip;
        this.a = flag;
    }
}
