/// <summary>
/// Holds the makefile variable names TARGET and DESTDIR as static, non-constant strings.
/// </summary>
public class OutputVariableNames
{
	public OutputVariableNames()
	{
	}

	public static string TargetVariable = "TARGET";

	public static string DestDirVariable = "DESTDIR";
}
