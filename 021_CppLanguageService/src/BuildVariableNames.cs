/// <summary>
/// Holds the makefile variable names TARGETNAME and BINARYDIR as static, non-constant strings.
/// </summary>
public class BuildVariableNames
{
	public BuildVariableNames()
	{
	}

	public static string TargetNameVariable = "TARGETNAME";

	public static string BinaryDirVariable = "BINARYDIR";
}
