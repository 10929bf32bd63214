using System.Collections.Generic;
using VisualGDB.Add_In;
using VisualTTY;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.TeamSettings
{
	/// <summary>
	/// The settings that a team shares through a common folder: SSH connections (with their
	/// passwords, if shared), template folders and the packages every member should have.
	/// </summary>
	public class VisualGDBTeamSettings
	{
		public class SharedSSHConnectionSettings
		{
			public SSHConnectionSettings Settings;
			public byte[] Password;
		}

		public class GlobalSettingsOverride
		{
			/// <summary>
			/// A null folder leaves the member's own setting in force.
			/// </summary>
			public string ProjectTemplateDirectory;
			public string CustomActionTemplateDirectory;
		}

		public List<SharedSSHConnectionSettings> SharedConnections = new List<SharedSSHConnectionSettings>();
		public GlobalSettingsOverride SharedGlobalSettings = new GlobalSettingsOverride();
		public List<SharedPackageID> SharedPackages = new List<SharedPackageID>();
		public List<AliasDatabase.AliasRecord> SharedAliases = new List<AliasDatabase.AliasRecord>();
		public List<QuickDebugPreset> SharedQuickDebugPresets = new List<QuickDebugPreset>();
		public List<SharedHostSettings> SharedHostSettings = new List<SharedHostSettings>();
	}
}
