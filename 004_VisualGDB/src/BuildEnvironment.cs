using System.Collections.Generic;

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

	/// <summary>
	/// The variables that are set, by name.
	/// </summary>
	Dictionary<string, string> BuiltinSubstitutionVariables { get; }
}
