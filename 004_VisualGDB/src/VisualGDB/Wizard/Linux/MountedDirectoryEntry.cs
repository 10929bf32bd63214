using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.Wizard.Linux
{
	/// <summary>
	/// A folder that this computer and a Linux machine share: its path on each side and how it
	/// is shared.
	/// </summary>
	public class MountedDirectoryEntry
	{
		public string LocalDirectory;
		public string RemoteDirectory;
		public MountMode Mode;
		public RemoteHostSettings RemoteHost;
	}
}
