/// <summary>
/// Shell command helpers of the remote file system layer.
/// </summary>
public partial class FileSystemProvider
{
	/// <summary>
	/// The prefix that runs a command with the C locale, so that tools print the untranslated
	/// text that parsers look for ("LANG=C " for POSIX shells, "env LANG=C " for csh).
	/// </summary>
	public static string AttachEnvironmentVariables(EnvironmentVariables syntax)
	{
		return syntax == EnvironmentVariables.CShell ? "env LANG=C " : "LANG=C ";
	}

	/// <summary>
	/// A line of a shell script that sets and exports one variable: "export NAME="value"" for POSIX
	/// shells, "setenv NAME "value"" for csh. The value is double-quoted, so references to other
	/// variables ($PATH) still expand.
	/// </summary>
	public static string FormatVariableAssignment(EnvironmentVariables syntax, string name, string value)
	{
		string quoted = "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`") + "\"";
		return syntax == EnvironmentVariables.CShell ? "setenv " + name + " " + quoted : "export " + name + "=" + quoted;
	}

	/// <summary>
	/// The assignment as a statement that a command line can start with ("export NAME="value"; ").
	/// </summary>
	public static string FormatAssignment(EnvironmentVariables syntax, string name, string value)
	{
		return FormatVariableAssignment(syntax, name, value) + "; ";
	}
}
