using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The contents of an ESP-IDF checkout's tools/tools.json: the tools it needs, their versions and
/// the per-host downloads. Field names follow the JSON keys.
/// </summary>
public class ESPIDFToolsDefinition
{
	public Tool[] tools;

	public class Tool
	{
		public string name;
		public string description;
		public string install;
		public string[][] export_paths;
		public Dictionary<string, string> export_vars;
		public int strip_container_dirs;
		public PlatformOverride[] platform_overrides;
		public ToolVersion[] versions;

		/// <summary>
		/// The first override that lists the host wins; otherwise the tool's own install mode applies.
		/// </summary>
		public string GetEffectiveInstallMode(string host)
		{
			foreach (var o in platform_overrides ?? new PlatformOverride[0])
				if (o.install != null && o.platforms != null && o.platforms.Contains(host))
					return o.install;
			return install;
		}
	}

	public class PlatformOverride
	{
		public string[] platforms;
		public string install;
	}

	public class ToolVersion
	{
		public string name;
		public string status;

		public DownloadSpecifier win64;
		[JsonName("win-arm64")]
		public DownloadSpecifier win_arm64;
		[JsonName("linux-amd64")]
		public DownloadSpecifier linux_amd64;
		[JsonName("linux-arm64")]
		public DownloadSpecifier linux_arm64;
		public DownloadSpecifier macos;
		[JsonName("macos-arm64")]
		public DownloadSpecifier macos_arm64;
		public DownloadSpecifier any;

		/// <summary>
		/// The download for the host platform, or the platform-independent one when the host has none.
		/// </summary>
		public DownloadSpecifier EffectiveSpecifier
		{
			get
			{
				DownloadSpecifier spec;
				switch (Platform2.CurrentPlatform)
				{
					case SessionState.Started:
						spec = Platform2.IsPortable ? linux_arm64 : linux_amd64;
						break;
					case SessionState.Stopped:
						spec = Platform2.IsPortable ? macos_arm64 : macos;
						break;
					default:
						spec = Platform2.IsPortable ? win_arm64 : win64;
						break;
				}
				return spec ?? any;
			}
		}
	}

	public class DownloadSpecifier
	{
		public string url;
		public string sha256;
		public long size;
	}
}
