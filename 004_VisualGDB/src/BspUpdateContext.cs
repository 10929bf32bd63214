/// <summary>
/// What a vendor BSP's update task is given about the project it updates
/// (BspCMakeProject.CreateBuildContext): the project's CMake cache, the vendor's configuration
/// project and the BSP version that the translator was made from, and the startup target's output.
/// </summary>
public class BspUpdateContext
{
	public readonly IArtifactSource Cache;
	public readonly FilePathInfo VendorProject;
	public readonly string Version;
	/// <summary>
	/// The full path of the startup target's output; null when the project has no startup target.
	/// </summary>
	public readonly string StartupTargetPath;

	public BspUpdateContext(IArtifactSource cache, FilePathInfo vendorProject, string version, string startupTargetPath)
	{
		Cache = cache;
		VendorProject = vendorProject;
		Version = version;
		StartupTargetPath = startupTargetPath;
	}
}
