/// <summary>
/// A BSP folder that holds several versions of one BSP, each in its own subfolder
/// (MultipleBSPVersions.txt marks it).
/// </summary>
internal class MultiVersionContext
{
	public string Directory;
}
