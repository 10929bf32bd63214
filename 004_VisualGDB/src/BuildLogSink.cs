using System;
using System.Collections.Generic;

/// <summary>
/// A plain set of build variables held in memory (names ignore case).
/// </summary>
public class BuildLogSink : BuildEnvironment
{
	readonly Dictionary<string, string> _Variables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

	public string ExpandVariables(string text)
	{
		return VariableExpander.ReplaceMatches(text, VariableExpander.DollarParenSyntax, name =>
		{
			string value;
			return _Variables.TryGetValue(name, out value) ? value : null;
		});
	}

	public void SetVariableValue(string name, string value)
	{
		_Variables[name] = value;
	}

	public Dictionary<string, string> BuiltinSubstitutionVariables => _Variables;

	public void UnsetVariableValue(string name)
	{
		_Variables.Remove(name);
	}

	/// <summary>
	/// A Windows path in the form that $(ProjectDirUnixStyle) stands for: forward slashes
	/// ("C:\Projects\App" gives "C:/Projects/App"). Null passes through.
	/// </summary>
	public static string WinPathToUnix(string path) => path?.Replace('\\', '/');
}
