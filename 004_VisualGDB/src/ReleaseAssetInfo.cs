using ZalmeZa.REST;

/// <summary>
/// The file of a release chosen for a tool, with the version it installs.
/// </summary>
public struct ReleaseAssetInfo
{
	public readonly string Version;
	public readonly GithubRelease.Asset Asset;

	public ReleaseAssetInfo(string version, GithubRelease.Asset asset)
	{
		Version = version;
		Asset = asset;
	}
}
