using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// Finds the toolchains of this machine: those registered under the toolchain registry keys or
/// by their installers, and those found at the known locations (KnownToolchains-*.xml).
/// </summary>
public class ToolchainResolver
{
	ManagedToolchain[] _AllToolchains;

	/// <summary>
	/// Looked up on first use and kept.
	/// </summary>
	public ManagedToolchain[] AllToolchains
	{
		get
		{
			lock (this)
			{
				if (_AllToolchains == null)
				{
					var knownLocations = Platform2.IsPrimaryPlatform ? KnownDataFiles.KnownToolchainsWin32 : KnownDataFiles.KnownToolchainsPortable;
					var detector = new ToolchainDetector(File.Exists(knownLocations.FullPath) ? knownLocations.FullPath : null);
					_AllToolchains = detector.LoadedToolchains.Values.Where(t => t != null).Select(t => new ManagedToolchain(t)).ToArray();
				}
				return _AllToolchains;
			}
		}
	}
}
