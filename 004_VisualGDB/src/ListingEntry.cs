using System;

/// <summary>
/// One tool found on disk by a vendor tool manager: where it is, its version and which tool it is.
/// </summary>
public class ListingEntry
{
	public readonly string Location;
	public readonly string Version;
	public readonly RepoRef Repo;

	public ListingEntry(string location, string version, RepoRef repo)
	{
		Location = location;
		Version = version;
		Repo = repo;
	}
}
