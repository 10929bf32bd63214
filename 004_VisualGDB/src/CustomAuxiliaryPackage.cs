using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.Backend.Packages;

/// <summary>
/// The pre-packaged Python interpreters: installed side by side, one folder per version under the
/// tools directory, each with its package.xml.
/// </summary>
internal class CustomAuxiliaryPackage : PackageInstaller.IAuxiliaryPackage
{
	public static string BaseDirectory => Path.Combine(AppHost.ToolsDirectory, "Python");

	public static string GetInstallDirectory(string version) => Path.Combine(BaseDirectory, version);

	/// <summary>
	/// The folders of the packaged Pythons that are installed (one per version), none when there
	/// are none.
	/// </summary>
	public static string[] GetArchiveVolumes() => Directory.Exists(BaseDirectory) ? Directory.GetDirectories(BaseDirectory) : new string[0];

	public PackageInstaller.AuxiliaryPackageType PackageType => PackageInstaller.AuxiliaryPackageType.python;

	public bool IsSideBySide => true;

	string PackageInstaller.IAuxiliaryPackage.GetInstallDirectory(string version) => GetInstallDirectory(version);

	public IEnumerable<KeyValuePair<string, InstalledAuxiliaryPackageSummary>> GetInstalledPackages()
	{
		if (!Directory.Exists(BaseDirectory))
			yield break;

		foreach (string directory in Directory.GetDirectories(BaseDirectory))
		{
			string summaryFile = Path.Combine(directory, "package.xml");
			if (!File.Exists(summaryFile))
				continue;

			InstalledAuxiliaryPackageSummary summary = null;
			try
			{
				summary = XmlTools.LoadObject<InstalledAuxiliaryPackageSummary>(summaryFile, new System.Type[0]);
			}
			catch
			{
			}

			if (summary != null)
				yield return new KeyValuePair<string, InstalledAuxiliaryPackageSummary>(directory, summary);
		}
	}
}
