/// <summary>
/// How the debugger matches the source paths that GDB reports with the files of the project.
/// </summary>
public class DebugSession3
{
	/// <summary>
	/// The toolchain whose GDB debugs the program; null where the session brings its own.
	/// </summary>
	public readonly VisualGDB.Backend.NewToolchainEngine.ManagedToolchain Toolchain;

	/// <summary>
	/// The project's directory, which relative source paths that GDB reports are taken from.
	/// </summary>
	public string ProjectPath;

	/// <summary>
	/// Older NDKs build the sources under paths such as project//jni/file.c; with this set, the
	/// double slash is taken as one when such a path is matched with the project's files.
	/// </summary>
	public bool DoubleSlashWorkaround;

	public DebugSession3(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain)
	{
		Toolchain = toolchain;
	}

	/// <summary>
	/// How closely a path that GDB reports must match a file of the project: Default takes any
	/// file of the same name when the path itself does not exist here; Strict only takes files whose
	/// path ends with the whole reported path.
	/// </summary>
	public enum LookupStrictness
	{
		Default,
		Strict,
	}
}
