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
}
