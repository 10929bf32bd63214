using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// The context of a remote CMake project's upload of its sources to the build machine before
/// CMake starts there (the CMake server reads them on that machine): the project context of the
/// configuration being loaded, with the uploader of its sources.
/// </summary>
internal class SourceUploadContext : PathSegments
{
	public readonly SourceUploader Uploader;

	public SourceUploadContext(VisualGDBProjectSettings2 settings, ConnectionPool connections, IDELevelProjectInfoForBuilding info, ActionRunnerBase output)
		: base(settings, connections, output, ContextKind.Configuration, ContextFlags.Default, info)
	{
		Uploader = new SourceUploader(this);
	}
}
