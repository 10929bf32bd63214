/// <summary>
/// How the debugger matches the source paths that GDB reports with the files of the project.
/// </summary>
public class DebugSession3
{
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
