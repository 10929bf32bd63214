using System.IO;
using System.Linq;
using BSPEngine;

/// <summary>
/// Keeps the paths that a project's settings hold valid when they move: a file named relative to
/// a directory that changes, and the paths of flags that go into a project template.
/// </summary>
internal static class ProjectValidator
{
	/// <summary>
	/// A file named by relativePath under oldBaseDir, when the base becomes newBaseDir: where the
	/// same relative path finds no file under the new base but does under the old one, adjustedPath
	/// becomes the path of the old file relative to the new base ("..\old\CMakeLists.txt");
	/// otherwise adjustedPath is left as it is.
	/// </summary>
	public static void MaybeAdjustMappedFile(string oldBaseDir, string newBaseDir, string relativePath, ref string adjustedPath)
	{
		if (oldBaseDir == null || newBaseDir == null || relativePath == null)
			return;
		// "\CMakeLists.txt" (an empty directory before it) is still relative to the base.
		string path = relativePath.TrimStart('\\', '/');
		if (File.Exists(Path.Combine(newBaseDir, path)))
			return;
		string oldFile = Path.GetFullPath(Path.Combine(oldBaseDir, path));
		if (File.Exists(oldFile))
			adjustedPath = NativePath.GetRelativePath2(newBaseDir, oldFile, false);
	}

	/// <summary>
	/// A copy of the flags with '/' as the separator of the include and library directories, the
	/// linker inputs and the linker script, so that a template made on one machine reads the same on
	/// another.
	/// </summary>
	public static ToolFlags NormalizePaths(ToolFlags flags)
	{
		if (flags == null)
			return null;
		var result = flags.Merge(null);
		result.IncludeDirectories = result.IncludeDirectories?.Select(ToForwardSlashes).ToArray();
		result.AdditionalLibraryDirectories = result.AdditionalLibraryDirectories?.Select(ToForwardSlashes).ToArray();
		result.AdditionalLinkerInputs = result.AdditionalLinkerInputs?.Select(ToForwardSlashes).ToArray();
		result.LinkerScript = ToForwardSlashes(result.LinkerScript);
		return result;
	}

	static string ToForwardSlashes(string path) => path?.Replace('\\', '/');

	/// <summary>
	/// Adds a template's files (paths with $$VARIABLES$$, e.g. a test framework's sources) to a
	/// project folder, relative to the project directory. A file named by one of the conditions is
	/// added only when its condition holds for the variables (and conditionVariables).
	/// </summary>
	public static void AddTemplateFiles(GalleRio.IProjectFolderEditContext folder, System.Collections.Generic.Dictionary<string, string> variables, string[] files, string projectDirectory, FileCondition[] conditions, System.Collections.Generic.IDictionary<string, string> conditionVariables)
	{
		if (files == null)
			return;
		foreach (string file in files)
		{
			FileCondition condition = conditions?.FirstOrDefault(c => c.FilePath == file);
			if (condition?.ConditionToInclude != null && !condition.ConditionToInclude.IsTrue(variables, conditionVariables))
				continue;
			string fullPath = VariableHelper.ExpandVariables(file, variables, null);
			folder.AddFile(NativePath.GetRelativePath2(projectDirectory, fullPath, false), null, false);
		}
	}
}
