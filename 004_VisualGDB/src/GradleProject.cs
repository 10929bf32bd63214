using System.IO;

/// <summary>
/// The layout of a Gradle-built Android project: the modules (such as "app") in subfolders, each
/// with its manifest under src/main.
/// </summary>
internal static class GradleProject
{
	/// <summary>
	/// The AndroidManifest.xml of a module of the project (MODULE/src/main, or an older module's
	/// own folder); null when the module has none.
	/// </summary>
	public static string FindManifest(string projectDirectory, string moduleSubdirectory)
	{
		string moduleDirectory = Path.Combine(projectDirectory, moduleSubdirectory);
		foreach (string candidate in new[] { Path.Combine(moduleDirectory, "src", "main", "AndroidManifest.xml"), Path.Combine(moduleDirectory, "AndroidManifest.xml") })
		{
			if (File.Exists(candidate))
				return candidate;
		}
		return null;
	}
}
