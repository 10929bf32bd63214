/// <summary>
/// Paths that name a directory on the build machine as a remote URL
/// (ProjectConfiguration.RemoteUriPrefix followed by the path there).
/// </summary>
internal partial class PathSegments
{
	/// <summary>
	/// True for a remote URL, with the path on the build machine in remotePath; false (and null)
	/// for any other path.
	/// </summary>
	public static bool TryParseRemoteUri(string path, out string remotePath)
	{
		if (path != null && path.StartsWith(ProjectConfiguration.RemoteUriPrefix))
		{
			remotePath = path.Substring(ProjectConfiguration.RemoteUriPrefix.Length);
			return true;
		}
		remotePath = null;
		return false;
	}
}
