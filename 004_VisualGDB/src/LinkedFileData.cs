/// <summary>
/// What a file node of a Vitis app's tree holds for a file that the app links from outside its
/// directory (a linked resource of its Eclipse project): the file's full path and the resource.
/// </summary>
internal class LinkedFileData
{
	public string FullPath;
	public VisualGDB.Backend.EclipseResource Resource;
}
