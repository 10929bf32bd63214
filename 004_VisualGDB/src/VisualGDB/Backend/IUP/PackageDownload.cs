using VisualGDB.Backend.Packages;

namespace VisualGDB.Backend.IUP
{
	/// <summary>
	/// One archive to download and unpack into an installation directory, with the package that it
	/// installs named for the package log.
	/// </summary>
	public class PackageDownload
	{
		public readonly TrackablePackageActionSummary Summary;
		public string InstallationPath;
		public string AcceptedChecksum;
		public string DownloadURL;

		public PackageDownload(TrackablePackageActionSummary summary)
		{
			Summary = summary;
		}

		public override string ToString() => Summary?.ToString() ?? DownloadURL;
	}
}
