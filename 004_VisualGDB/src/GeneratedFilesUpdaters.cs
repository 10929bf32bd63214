using System;
using System.IO;
using VisualGDBExtensibility;

/// <summary>
/// The makefile updaters for projects whose build generates sources into a folder beside the
/// makefile (moc, uic and the like of a QMake project).
/// </summary>
internal static class GeneratedFilesUpdaters
{
	/// <summary>
	/// Updates the given makefile; a source inside the generated-files folder is written by its
	/// path relative to the makefile's directory (forward slashes), so that the generated sources
	/// keep their place when the project is moved.
	/// </summary>
	public class GeneratedFilesUpdater : IMakeFileUpdater
	{
		readonly string _MakeFileName;
		readonly string _GeneratedFilesFolder;

		public GeneratedFilesUpdater(string makeFileName, string generatedFilesFolder)
		{
			_MakeFileName = makeFileName;
			_GeneratedFilesFolder = generatedFilesFolder;
		}

		public string MakeFileName => _MakeFileName;

		public bool PerformsPathSubstitution => !string.IsNullOrEmpty(_GeneratedFilesFolder) && Path.IsPathRooted(_MakeFileName ?? "");

		public string PerformPathSubstitution(string path)
		{
			string makefileDir = Path.GetFullPath(Path.GetDirectoryName(_MakeFileName));
			string folder = Path.GetFullPath(Path.Combine(makefileDir, _GeneratedFilesFolder)).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			if (!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
				return null;
			return fullPath.Substring(makefileDir.TrimEnd('\\', '/').Length + 1).Replace('\\', '/');
		}
	}
}
