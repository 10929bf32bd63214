using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The CMakeLists.txt of a new project that the wizards make (the build file whose settings
/// CMakeProjectProvider makes).
/// </summary>
internal static partial class CMakeConfigurationFactory
{
	/// <summary>
	/// What CreateProject does with a CMakeLists.txt that the project directory already has.
	/// </summary>
	public enum CMakeGeneratorKind
	{
		/// <summary>
		/// A new CMakeLists.txt replaces it.
		/// </summary>
		Default,
		/// <summary>
		/// It is kept (a template brought its own).
		/// </summary>
		DontOverride,
	}

	/// <summary>
	/// Makes the CMakeLists.txt of a new project: one target named after the project, of the
	/// given type, built from the source files that the project directory holds, and adds it to
	/// the project's CMake files folder. The returned build file makes the configurations' build
	/// settings (the toolchain file, the flags and a non-null ninja path as the generator); the
	/// extra flags go there too, so they are not written here.
	/// </summary>
	public static IBuildConfiguration CreateProject(IProjectEditContext context, string projectDirectory, string projectName, ProjectTargetType targetType, ToolFlags extraFlags, string ninjaPath, CMakeGeneratorKind kind)
	{
		string path = Path.Combine(projectDirectory, "CMakeLists.txt");
		if (kind == CMakeGeneratorKind.Default || !File.Exists(path))
		{
			Directory.CreateDirectory(projectDirectory);
			string name = MakeFileNamePart(projectName);
			var sources = Directory.GetFiles(projectDirectory, "*", SearchOption.AllDirectories)
				.Where(f => CMakeProjectModel.IsSourceFile(f))
				.Select(f => f.Substring(projectDirectory.TrimEnd('\\', '/').Length + 1).Replace('\\', '/'))
				.OrderBy(f => f)
				.ToArray();
			string command;
			if (targetType == ProjectTargetType.StaticLibrary)
				command = "add_library(" + name + " STATIC";
			else if (targetType == ProjectTargetType.SharedLibrary)
				command = "add_library(" + name + " SHARED";
			else
				command = "add_executable(" + name;

			var sb = new StringBuilder();
			sb.AppendLine("cmake_minimum_required(VERSION " + AppHost.ActionRunner.Settings.CMake.MinimumVersion + ")");
			sb.AppendLine();
			sb.AppendLine("project(" + name + ")");
			sb.AppendLine();
			sb.Append(command);
			foreach (var src in sources)
				sb.Append(" " + src);
			sb.AppendLine(")");
			File.WriteAllText(path, sb.ToString());
		}

		if (context != null)
			context.RootFolder.AddFolder(CMakeProjectProvider.CMakeFolderName, null).AddFileByFullPath(path, null);

		return new CMakeProjectProvider(projectDirectory, null, ninjaPath, false);
	}
}
