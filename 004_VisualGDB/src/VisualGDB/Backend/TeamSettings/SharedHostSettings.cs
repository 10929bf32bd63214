using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.Backend.TeamSettings
{
	/// <summary>
	/// What a team shares about one host: its host-wide settings (null when only its toolchains
	/// are shared) and the toolchains set up for it.
	/// </summary>
	public class SharedHostSettings
	{
		public string HostName;
		public HostConfiguration.HostSettings RelatedSettings;
		public List<CustomToolchain> Toolchains = new List<CustomToolchain>();
	}
}
