using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// A package offered for download (from a package list): what it is, where it goes and the
	/// mirrors it is fetched from.
	/// </summary>
	public class DownloadablePackage
	{
		public string PackageID;
		public string PackageVersion;
		public string PackageDescription;

		/// <summary>
		/// The directory under the package root that the package is installed in (the GNU target
		/// of a BSP).
		/// </summary>
		public string InstallSubdirectory;

		/// <summary>
		/// The mirrors of the package file, the preferred one first.
		/// </summary>
		public string[] URLs;

		public long PackageSize;
		public string PackageHash;

		public URLWithParameters[] BuildURLList()
		{
			return (URLs ?? new string[0]).Where(url => !string.IsNullOrEmpty(url)).Select(url => new URLWithParameters { URL = url }).ToArray();
		}

		public override string ToString() => PackageDescription ?? PackageID;
	}
}
