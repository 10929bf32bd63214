/*
 * Represents a release as a build tool item whose install entries are version subfolders of one
 * root directory. Create builds one download item per asset, each targeting a subfolder of the
 * download directory named after the asset version. That same directory becomes the root, so an
 * entry reports an install path once its download folder exists.
 */
using Dravidor;
using MeldeTia.Tools;
using System.Linq;
using System;

class ReleasePackage : BuildToolItem
{
	readonly IExtractionHost _host;
	readonly RepoRef _repo;
	readonly string _tag;
	readonly IInstallable[] _installs;

	public RepoRef Identity
	{
		get { return _repo; }
	}

	public string ToolRoot
	{
		get { return _tag; }
	}

	public IInstallable[] Installs
	{
		get { return _installs; }
	}

	public ReleasePackage(IExtractionHost host, RepoRef repo, string tag, DownloadItem[] items, string commonPrefix = null)
	{
		_host = host;
		_repo = repo;
		_tag = tag;
		_installs = items.Select(i => new InstalledVersion(this, i)).ToArray();
		// A commonPrefix folder that exists under the root but matches no asset version is added
		// as an extra entry at the front, and that entry has no download item.
		if (commonPrefix != null && !_installs.Any(f => f.Version == commonPrefix) && System.IO.Directory.Exists(System.IO.Path.Combine(tag, commonPrefix)))
			_installs = MeldeTia.Tools.DataExtensions.PrependSlow<IInstallable>(Installs, new InstalledVersion(this, commonPrefix)).ToArray();
	}

	public override string ToString()
	{
		return Identity.ToString();
	}

	public static ReleasePackage Create(IExtractionHost host, RepoRef repo, string downloadDirectory, string extractDirectory, ReleaseAssetInfo[] assets, string commonPrefix = null, bool prerelease = false)
	{
		// Cached archive names come from the normalized download URL under extractDirectory, and
		// prerelease assets strip container directories when extracted.
		DownloadItem[] items = assets.Select(a => new DownloadItem(host, repo.Name, a.Version) { TargetDirectory = System.IO.Path.Combine(downloadDirectory, a.Version), Url = a.Asset.browser_download_url, CachedFilePath = System.IO.Path.Combine(extractDirectory, PathUtil2.Normalize(a.Asset.browser_download_url)), ExtractArchive = true, StripContainerDirs = prerelease }).ToArray();
		return new ReleasePackage(host, repo, downloadDirectory, items, commonPrefix);
	}

	public class InstalledVersion : IInstallable
	{
		readonly ReleasePackage _owner;
		readonly DownloadItem _item;
		readonly string _name;
		readonly string _installPath;

		public InstalledVersion(ReleasePackage owner, DownloadItem item)
		{
			_owner = owner;
			_item = item;
			_name = _item.Version;
			string localPath = System.IO.Path.Combine(owner.ToolRoot, Version);
			if (System.IO.Directory.Exists(localPath))
				_installPath = localPath;
		}

		/// <summary>
		/// This is an entry for a folder with no download: its path is set without checking the
		/// disk, and GetAsset returns null for it.
		/// </summary>
		public InstalledVersion(ReleasePackage owner, string name)
		{
			_owner = owner;
			_name = name;
			_installPath = System.IO.Path.Combine(owner.ToolRoot, Version);
		}

		public string Version
		{
			get { return _name; }
		}

		public string InstallPath
		{
			get { return _installPath; }
		}

		public Asset GetAsset()
		{
			return _item;
		}
	}
}

