/// <summary>
/// Tree node rooted at the given path: sets i to the label "Board (boardName)", g and k to
/// generic-file and chip images, and stores showVendorPackages in b.
/// </summary>
internal class BoardNode : xd2<db5, VisualGDB.CMakeClient.CMakeImageIndex, ep3.x>.asj
{
	public BoardNode(string path, string boardName, bool showVendorPackages)
		: base(new zr1(new z1(path, ey4.c), "."), null, null)
	{
		i = "Board (" + boardName + ")";
		g = VisualGDB.CMakeClient.CMakeImageIndex.File_Generic;
		k = VisualGDB.CMakeClient.CMakeImageIndex.Chip;
		b = showVendorPackages;
	}
}
