using System;
using System.IO;
using System.Linq;

/// <summary>
/// The base of every project model that the project tree, the build and the project-load checks
/// work on (CMake projects, Vitis workspaces, and through BuildSystemBase the embedded projects
/// that read their code model from a build).
/// </summary>
internal abstract class CMakeProjectModel
{
	/// <summary>
	/// The project file's settings (SavedFileName is the project file).
	/// </summary>
	public readonly VisualGDB.VisualGDBProjectSettings2 ProjectSettings;

	protected CMakeProjectModel(VisualGDB.VisualGDBProjectSettings2 settings)
	{
		ProjectSettings = settings;
	}

	public string ProjectFilePath => ProjectSettings?.SavedFileName;

	/// <summary>
	/// Where the project stands in loading its structure (the tree and the configure and build
	/// commands follow it).
	/// </summary>
	public ProjectLoadState LoadState { get; protected set; }

	static readonly string[] SourceFileExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".s", ".asm" };

	static readonly string[] HeaderFileExtensions = { ".h", ".hpp", ".hh", ".hxx", ".h++", ".inl", ".tcc" };

	static bool HasExtension(string path, string[] extensions)
	{
		string extension = Path.GetExtension(path ?? "");
		return extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// A file that the compiler builds (C, C++ or assembly); headers are not source files.
	/// </summary>
	public static bool IsSourceFile(string path) => HasExtension(path, SourceFileExtensions);

	public static bool IsHeaderFile(string path) => HasExtension(path, HeaderFileExtensions);

	/// <summary>
	/// The filter of the dialog that adds files to the project: its source files, then its header
	/// files ("Source Files|*.c;*.cpp;...|Header Files|*.h;...").
	/// </summary>
	public virtual string FileFilter => "Source Files|" + string.Join(";", SourceFileExtensions.Select(e => "*" + e)) + "|Header Files|" + string.Join(";", HeaderFileExtensions.Select(e => "*" + e));

	/// <summary>
	/// The project's directory (for an Arduino project, its sketch directory).
	/// </summary>
	public abstract BrowseSettings ProjectLocation { get; }

	/// <summary>
	/// The configuration that the IDE has made active (null until it sets one).
	/// </summary>
	public abstract DeviceInfo ActiveConfiguration { get; }

	/// <summary>
	/// The source-control binding stored with the project; assigning it saves the project file.
	/// </summary>
	public abstract VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SourceControlInfo { get; set; }

	/// <summary>
	/// What the debugger is told about the project in its active configuration (the startup
	/// target, its arguments and working directory, what is deployed with it).
	/// </summary>
	public abstract VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetDebuggingInfo();

	/// <summary>
	/// What the property pages are told about the project in the given configuration (the active
	/// one when none is given).
	/// </summary>
	public abstract VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(DeviceInfo requestedConfig = null);

	/// <summary>
	/// The context that the project's property pages edit the settings of the project in.
	/// </summary>
	public abstract ProjectConfiguration CreateProjectEditor();

	/// <summary>
	/// The project's files that end with the extension (its Natvis files, for one), as full paths.
	/// </summary>
	public abstract string[] GetFilesWithExtension(string extension);

	/// <summary>
	/// The contents of a file taken before a build step that may overwrite it; Restore puts them
	/// back (with the old time stamp, so that make does not see the file as changed). A file that
	/// did not exist when the snapshot was taken is left as it is.
	/// </summary>
	public class FileSnapshot
	{
		public readonly string FullPath;

		readonly byte[] _Contents;

		readonly DateTime _LastWriteTimeUtc;

		public FileSnapshot(string fullPath)
		{
			FullPath = fullPath;
			if (File.Exists(fullPath))
			{
				_Contents = File.ReadAllBytes(fullPath);
				_LastWriteTimeUtc = File.GetLastWriteTimeUtc(fullPath);
			}
		}

		public void Restore()
		{
			if (_Contents == null)
				return;
			if (File.Exists(FullPath) && File.ReadAllBytes(FullPath).SequenceEqual(_Contents))
				return;
			File.WriteAllBytes(FullPath, _Contents);
			File.SetLastWriteTimeUtc(FullPath, _LastWriteTimeUtc);
		}
	}
}
