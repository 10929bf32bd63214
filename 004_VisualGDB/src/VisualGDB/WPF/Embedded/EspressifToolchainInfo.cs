using BSPEngine;
using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Embedded
{
public struct EspressifToolchainInfo
{
    public readonly bool IsESP32;
		public readonly bool IsCygwin;

    public readonly string ToolchainDir;
    public readonly string GCCVersion;
    public readonly bool SupportsCMake;
		public readonly bool UsesStandAloneTools;
		public readonly bool ManagesPythonEnvironments;
	public readonly string EspressifCheckoutDirectory;
	/// <summary>
	/// A consolidated toolchain keeps SDK checkouts in a separate directory instead of under the
	/// toolchain.
	/// </summary>
	public bool IsConsolidated => EspressifCheckoutDirectory != null;
	/// <summary>
	/// The folder that the toolchain's SDK checkouts sit in, and that keeps its list of
	/// compatible ESP-IDF versions (CompatibleIDFVersions.txt).
	/// </summary>
	public string VisualGDBUserDataDirectory => EspressifCheckoutDirectory ?? ToolchainDir;
	/// <summary>
	/// The toolchain's name as the toolchain list shows it.
	/// </summary>
	public readonly string Name;
	/// <summary>
	/// The folder that a consolidated toolchain keeps the extra components of its projects in (one
	/// subfolder per toolchain, see IdfNames.ToFolderName); null for other toolchains.
	/// </summary>
	public string ComponentsRoot => IsConsolidated ? Path.Combine(EspressifCheckoutDirectory, "components") : null;

	public string GetCheckoutDirectory(IDFCheckoutDatabase.IDFCheckout checkout)
	{
		// Falls back to the toolchain directory for non-consolidated toolchains.
		return Path.Combine(VisualGDBUserDataDirectory, checkout.Subdirectory);
	}

    EspressifToolchainInfo(FullToolchainInfo toolchain, LoadedToolchain bspToolchain, string location, bool isCygwin, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping)
    {
			IsCygwin = false;
			ToolchainDir = location;
			Name = toolchain?.Name;
			if(toolchain is EspressifToolchain tsc)
			{
				// Toolchains of this type always get every modern capability and take checkout
				// locations from the IDF location.
				IsESP32 = SupportsCMake = UsesStandAloneTools = ManagesPythonEnvironments = true;
				GCCVersion = null;
				EspressifCheckoutDirectory = tsc.IdfLocation;			
			}
			else
			{
				// Counts as ESP32 unless the ID is known and lacks "esp32"; a missing toolchain or
				// ID also yields true.
				IsESP32 = bspToolchain?.Toolchain?.ToolchainID?.Contains("esp32") != false;
				IsCygwin = isCygwin;

				GCCVersion = bspToolchain?.Toolchain?.GCCVersion;
				SupportsCMake = sourceDirMapping?.PathStyle == VisualGDBProjectHelpers.GDBPathStyle.MinGWSingleLetterFolder;
				// Comparisons with a null layout version are false, so unknown layouts get neither
				// capability.
				UsesStandAloneTools = bspToolchain?.Toolchain?.TargetSpecificLayoutVersion >= 3;
				ManagesPythonEnvironments = bspToolchain?.Toolchain?.TargetSpecificLayoutVersion >= 4;
				EspressifCheckoutDirectory = null;
			}
    }

	public static EspressifToolchainInfo FromToolchain(ToolchainInfo toolchain)
	{
		if (toolchain == null)
			return new EspressifToolchainInfo();
		else
			return new EspressifToolchainInfo(toolchain.Identity, toolchain.ToolchainBinding,
						toolchain.ToolchainDirectory, toolchain.Host == PathMode2.Cygwin, toolchain.SourceMapping);
	}

	public static EspressifToolchainInfo FromToolchain(ManagedToolchain toolchain)
	{
		if (toolchain == null)
			return new EspressifToolchainInfo();
		else
			return new EspressifToolchainInfo(toolchain, toolchain?.BSPToolchain, toolchain?.Location,
						toolchain.ComputedToolchain.IsCygwin, toolchain.ComputedToolchain.SourceDirMapping);
	}
}
}
