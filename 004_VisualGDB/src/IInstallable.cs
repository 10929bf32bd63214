/// <summary>
/// One version of a tool: its version, the directory it is installed in (null while it is not
/// installed) and the download that installs it.
/// </summary>
public interface IInstallable
{
	string Version { get; }

	string InstallPath { get; }

	Asset GetAsset();
}
