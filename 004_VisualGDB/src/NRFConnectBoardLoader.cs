using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The device of an nRF Connect board, as the new project wizard's debug page needs it to offer
/// debug methods: the SoC that the board's defconfig selects (the rules' MCUConfigurationEntry,
/// named by the first matching MCUNameRule), on a BSP made for the toolchain and rooted at the
/// board directory, with the SoC's SVD file from the SDK when there is one.
/// </summary>
internal static class NRFConnectBoardLoader
{
	public static LoadedBSP.ConfiguredMCU LoadMCU(ManagedToolchain toolchain, string boardDirectory, string sdkVersion)
	{
		var rules = AppHost.FrameworkCatalog.NrfTools.Rules.Value;
		string mcuName = FindMCUName(rules, boardDirectory) ?? Path.GetFileName(boardDirectory);
		var mcu = new MCU { ID = mcuName, UserFriendlyName = mcuName };

		if (rules.SVDFileDirectory != null)
		{
			string sdkDirectory = NrfConnectSdk.GetOrInstallSdk(sdkVersion, toolchain is ToolchainList.SdkToolchain).Path;
			string svd = sdkDirectory == null ? null : Path.Combine(sdkDirectory, rules.SVDFileDirectory, mcuName.ToLower() + ".svd");
			if (svd != null && File.Exists(svd))
				mcu.MCUDefinitionFile = svd;
		}

		return BspConfigurator.CreateConfiguredMcu(mcu, toolchain?.BSPToolchain, null, boardDirectory, null);
	}

	/// <summary>
	/// The SoC of the first CONFIG line of the board's _defconfig files that the rules know;
	/// null for a board directory without one.
	/// </summary>
	static string FindMCUName(VendorSDKManager.Backend.NRFConnect.NRFConnectRules rules, string boardDirectory)
	{
		if (rules.MCUConfigurationEntry == null || boardDirectory == null || !Directory.Exists(boardDirectory))
			return null;

		foreach (var defconfig in Directory.GetFiles(boardDirectory, "*_defconfig"))
			foreach (var line in File.ReadAllLines(defconfig))
			{
				var m = rules.MCUConfigurationEntry.Match(line);
				if (!m.Success)
					continue;

				string soc = m.Groups.Length > 1 ? m.Groups[1].Value : m.Value;
				foreach (var rule in rules.MCUNameRules ?? new VendorSDKManager.Backend.NRFConnect.NRFConnectRules.MCUNameRule[0])
				{
					var nm = rule.Regex?.Match(soc);
					if (nm != null && nm.Success)
						return string.Format(rule.Format, nm.Groups.Select(g => (object)g.Value).ToArray());
				}
				return soc;
			}
		return null;
	}
}
