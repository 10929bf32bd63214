using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Sets a project variable to the contents of a file (trimmed), read on the given machine.
	/// </summary>
	public class SetVariableFromFileAction : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;
		public string FilePath;
		public string VariableName;

		public SetVariableFromFileAction ExpandVariables(BuildEnvironment env)
		{
			return new SetVariableFromFileAction { RemoteHost = RemoteHost, FilePath = env.ExpandVariables(FilePath), VariableName = VariableName, SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Set $(" + VariableName + ") from " + FilePath;
	}
}
