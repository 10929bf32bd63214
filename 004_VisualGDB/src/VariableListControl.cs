using System.Linq;
using VisualGDBProjectHelpers;

/// <summary>
/// A list of NAME=VALUE entries; VariableBindings gives the same entries as build variables
/// (an entry without '=' is a variable with an empty value).
/// </summary>
public class VariableListControl : StringListControl
{
	public VariableListControl()
	{
		columnHeader.Text = "Variable";
		Name = "VariableListControl";
	}

	public BuildVariable[] VariableBindings
	{
		get => Values.Select(v => KeyValueSplitter.SplitAtNearestSeparator(v, '=', v, "")).Select(kv => new BuildVariable { Name = kv.Key, Value = kv.Value }).ToArray();
		set => Values = value?.Select(v => v.ToString()).ToArray();
	}
}
