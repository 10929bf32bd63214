using System.Collections.Generic;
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

	/// <summary>
	/// The toolchain that a project or template names by its key (an empty version matches any
	/// version of the ID); null when none of the known toolchains has that ID. The project's IDE
	/// info (BspContext hands it in) does not change which known toolchain that is.
	/// </summary>
	public ManagedToolchain CreateToolchainByID(ZalmeZa.Commands.RemoteHostSettings host, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging ideInfo, ToolchainKey id, ToolchainType type, ContextFlags flags)
	{
		if (id.ID == null)
			return null;
		return AllToolchains.FirstOrDefault(t => t.UniqueID == id.ID && (string.IsNullOrEmpty(id.Version) || t.Key.Version == id.Version));
	}

	/// <summary>
	/// The key under which a toolchain whose definition a project file holds itself (older project
	/// files) is known on the build host: the known toolchain with the definition's ID (of its GCC
	/// version, when the definition names one, and of the given type, unless that is Unknown);
	/// else the definition's own ID and version, or, for a definition without an ID, an ID made from
	/// its name on that host. The project saves the key it gets; a key that names no known
	/// toolchain makes it report the toolchain as missing.
	/// </summary>
	public ToolchainKey RegisterToolchain(ZalmeZa.Commands.RemoteHostSettings host, Toolchain toolchain, ToolchainType type)
	{
		var known = AllToolchains.FirstOrDefault(t => t.BSPToolchain != null && t.UniqueID == toolchain.ToolchainID
			&& (string.IsNullOrEmpty(toolchain.GCCVersion) || t.Key.Version == toolchain.GCCVersion)
			&& (type == ToolchainType.Unknown || t.BSPToolchain.Toolchain.ToolchainType == type));
		if (known != null)
			return known.Key;
		return new ToolchainKey(toolchain.ToolchainID ?? GetGenericGUID(toolchain.ToolchainName, host), toolchain.GCCVersion);
	}

	/// <summary>
	/// The toolchain package with the ID, in any version; null when none of the known toolchains
	/// has that ID.
	/// </summary>
	public LoadedToolchain FindToolchain(string toolchainID)
	{
		return AllToolchains.FirstOrDefault(t => t.BSPToolchain != null && t.UniqueID == toolchainID)?.BSPToolchain;
	}

	/// <summary>
	/// The key of the toolchain that a project naming a missing toolchain can use instead: the one
	/// it names where that is known here, else another version of the same ID, else a toolchain of
	/// the same type; a key without an ID when there is none. All known toolchains run on this
	/// computer, so the host does not narrow the choice.
	/// </summary>
	public ToolchainKey FindToolchain(ToolchainKey key, ZalmeZa.Commands.RemoteHostSettings host, ToolchainType type, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging ideInfo)
	{
		var found = CreateToolchainByID(host, ideInfo, key, type, ContextFlags.None)
			?? AllToolchains.FirstOrDefault(t => key.ID != null && t.UniqueID == key.ID)
			?? (type == ToolchainType.Unknown ? null : AllToolchains.FirstOrDefault(t => t.BSPToolchain?.Toolchain.ToolchainType == type));
		return found?.Key ?? default(ToolchainKey);
	}

	/// <summary>
	/// The toolchains of each host that has some. All toolchains known here run on this computer,
	/// so they are listed under its name.
	/// </summary>
	public Dictionary<ZalmeZa.Commands.RemoteHostSettings, ManagedToolchain[]> GetToolchainsByHost()
	{
		var result = new Dictionary<ZalmeZa.Commands.RemoteHostSettings, ManagedToolchain[]>();
		if (AllToolchains.Length > 0)
			result[new ZalmeZa.Commands.RemoteHostSettings { HostName = System.Environment.MachineName }] = AllToolchains;
		return result;
	}

	/// <summary>
	/// The ID that a toolchain imported by the user gets: the same for the same name (or folder)
	/// on the same host, so that importing it again replaces the earlier import.
	/// </summary>
	public string GetGenericGUID(string name, ZalmeZa.Commands.RemoteHostSettings host)
	{
		using (var md5 = System.Security.Cryptography.MD5.Create())
			return new System.Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes((ZalmeZa.Commands.RemoteHostSettings.IsValid(host) ? host.ToString() : "") + "|" + name))).ToString();
	}

	/// <summary>
	/// Writes FindToolchain.props, which sets ToolchainDir from the project's ToolchainID and
	/// ToolchainVersion (an empty version matches any version of that ID).
	/// </summary>
	public void UpdateToolchainPropsFile()
	{
		var writer = new IndentedStringWriter();
		writer.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
		writer.Indent();
		writer.WriteLine("<PropertyGroup Condition=\"'$(ToolchainID)' != ''\">");
		writer.Indent();
		foreach (var tc in AllToolchains.Where(t => t.BSPToolchain != null && t.Location != null))
		{
			var key = tc.Key;
			writer.WriteLine("<ToolchainDir Condition=\"('$(ToolchainID)' == '" + key.ID + "') and (('$(ToolchainVersion)' == '" + key.Version + "') or ('$(ToolchainVersion)' == ''))\">" + tc.Location.WithForwardSlashes() + "</ToolchainDir>");
		}
		writer.Unindent();
		writer.WriteLine("</PropertyGroup>");
		writer.Unindent();
		writer.WriteLine("</Project>");
		writer.WriteFileIfChanged("FindToolchain.props");
	}
}
