using System;

/// <summary>
/// The examples repository of an SDK as a tool it needs: installed when its directory exists,
/// installed by cloning the given tag of the repository there.
/// </summary>
public class ExamplesPackage : BuildToolItem, IInstallable
{
	readonly Func<GitCommand> _GetGit;
	readonly string _Url, _Directory, _Tag;
	readonly RepoRef _Identity;

	public ExamplesPackage(Func<GitCommand> getGit, string url, string directory, RepoRef identity, string tag)
	{
		_GetGit = getGit;
		_Url = url;
		_Directory = directory;
		_Identity = identity;
		_Tag = tag;
	}

	public RepoRef Identity => _Identity;

	public IInstallable[] Installs => new IInstallable[] { this };

	public string ToolRoot => _Directory;

	public string Version => _Tag;

	public string InstallPath => System.IO.Directory.Exists(_Directory) ? _Directory : null;

	public Asset GetAsset()
	{
		return new SvdFetchAction("Cloning " + _Identity.Name + " (" + _Tag + ")...", progress => _GetGit().Clone(_Url, _Directory, _Tag, true).Execute(progress));
	}
}
