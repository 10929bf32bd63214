using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Runs a script written in the action: as a .bat file on this computer, or as a shell script on
	/// a remote machine (in a temporary file, or at ExplicitPath when it is set).
	/// </summary>
	public class ScriptAction : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;
		public string ScriptFileContents;
		public string ExplicitPath;

		public ScriptAction ExpandVariables(BuildEnvironment env)
		{
			return new ScriptAction { RemoteHost = RemoteHost, ScriptFileContents = env.ExpandVariables(ScriptFileContents), ExplicitPath = env.ExpandVariables(ExplicitPath), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Run a script" + (RemoteHost?.HostName == null ? "" : " on " + RemoteHost.HostName);
	}
}
