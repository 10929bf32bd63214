/// <summary>
/// The build variables of a project or a tool run, referenced as $(Name) in paths and command
/// lines.
/// </summary>
public interface BuildEnvironment
{
	/// <summary>
	/// Replaces each $(Name) whose variable is set; references to unknown variables stay as they
	/// are.
	/// </summary>
	string ExpandVariables(string text);
	void SetVariableValue(string name, string value);
}
