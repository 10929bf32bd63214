/// <summary>
/// How the lines of a command that the build runs reach the build log (PathSegments.RunCommandAndWait).
/// </summary>
public enum BuildMessages2
{
	/// <summary>
	/// The command line is reported, then each line of output as it comes, with its kind.
	/// </summary>
	Normal,
}
