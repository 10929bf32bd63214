using ZalmeZa.Commands;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Packs a directory of a remote machine into a tarball and brings it to a local file (kept for
	/// old projects: the folder synchronization action replaces it).
	/// </summary>
	public class CreateTarballAction : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;
		public string RemoteDirectory;
		public string LocalFile;

		public CreateTarballAction ExpandVariables(BuildEnvironment env)
		{
			return new CreateTarballAction { RemoteHost = RemoteHost, RemoteDirectory = env.ExpandVariables(RemoteDirectory), LocalFile = env.ExpandVariables(LocalFile), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Create a tarball of " + RemoteDirectory + " in " + LocalFile;
	}
}
