namespace VisualTTY
{
	/// <summary>
	/// One package of a Linux package manager, as its list command reports it.
	/// </summary>
	public class LinuxPackageInfo
	{
		public enum PackageState
		{
			Available,
			Installed,
			Upgradeable,
		}

		public enum PackageAction
		{
			Install,
			Remove,
		}

		public string ID;
		public string Version;
		public PackageState State;
		/// <summary>
		/// The state text as the package manager printed it (e.g. "installed,automatic").
		/// </summary>
		public string RawState;

		public override string ToString() => ID + " " + Version;
	}

	/// <summary>
	/// How a package command is run: NoPrompt answers the package manager's questions with yes.
	/// </summary>
	public class PackageCommitOptions
	{
		public bool NoPrompt;
	}
}
