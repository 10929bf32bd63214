/// <summary>
/// What a tool told about itself when asked for its version: the version and, for compilers and
/// debuggers, the target they build or debug for (null where the tool names none).
/// </summary>
public class ToolProbeResult
{
	public string Version;
	public string Target;

	public override string ToString() => Target == null ? Version : Version + " (" + Target + ")";
}
