using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using Newtonsoft.Json;
using VisualGDB.Backend.Arduino.ArduinoPackageTypes;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

namespace VisualGDB.Backend.Arduino.PackageService
{
	/// <summary>
	/// The Arduino board platforms and tools: those that the loaded package indexes list and those
	/// installed under the packages directory (packages/packager/hardware/architecture/version and
	/// packages/packager/tools/name/version). An entry that is not on disk has no location.
	/// </summary>
	public class ArduinoCore
	{
		readonly Dictionary<PackageKey, ArduinoPlatform> m_Platforms = new Dictionary<PackageKey, ArduinoPlatform>();
		readonly Dictionary<PackageKey, ArduinoTool> m_Tools = new Dictionary<PackageKey, ArduinoTool>();
		readonly Dictionary<PackageKey, string> m_PlatformDirectories = new Dictionary<PackageKey, string>();
		readonly Dictionary<PackageKey, string> m_ToolDirectories = new Dictionary<PackageKey, string>();

		public string ArduinoPackagesDirectory { get; }

		public ArduinoCore(string packagesDirectory)
		{
			ArduinoPackagesDirectory = packagesDirectory;
		}

		public IEnumerable<KeyValuePair<PackageKey, ArduinoPlatform>> InstalledPlatforms => m_Platforms;

		public IEnumerable<KeyValuePair<PackageKey, string>> InstalledTools => m_Tools.Keys.Union(m_ToolDirectories.Keys).Select(k => new KeyValuePair<PackageKey, string>(k, TryGetLocationForTool(k)));

		/// <summary>
		/// Loads the package indexes kept in the packages directory (package_index.json and
		/// package_*_index.json) again, and with rescanInstalled the installed platforms and tools.
		/// </summary>
		public void ReloadIndexes(bool rescanInstalled)
		{
			m_Platforms.Clear();
			m_Tools.Clear();
			if (ArduinoPackagesDirectory == null || !Directory.Exists(ArduinoPackagesDirectory))
				return;

			if (rescanInstalled || m_PlatformDirectories.Count == 0)
				ScanInstalledPackages();

			foreach (var index in Directory.GetFiles(ArduinoPackagesDirectory, "package_*.json").Where(f => f.EndsWith("index.json", StringComparison.InvariantCultureIgnoreCase)).OrderBy(f => f))
			{
				try
				{
					LoadIndex(index);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to load Arduino package index " + index);
				}
			}

			AddInstalledPlatforms();
		}

		/// <summary>
		/// Scans the installed platforms and tools again; the loaded indexes are kept unless
		/// reloadIndexes asks to load them again too.
		/// </summary>
		public void Refresh(bool reloadIndexes)
		{
			if (reloadIndexes)
			{
				ReloadIndexes(true);
				return;
			}
			if (ArduinoPackagesDirectory == null)
				return;
			ScanInstalledPackages();
			AddInstalledPlatforms();
		}

		void AddInstalledPlatforms()
		{
			foreach (var installed in m_PlatformDirectories)
				if (!m_Platforms.ContainsKey(installed.Key))
					m_Platforms[installed.Key] = ReadInstalledPlatform(installed.Value, installed.Key.Name, installed.Key.Version);
		}

		/// <summary>
		/// Adds the platforms and tools of a package index; a platform that an index lists is
		/// described by the index.
		/// </summary>
		public void LoadIndex(string path)
		{
			var index = JsonConvert.DeserializeObject<PackageIndex>(File.ReadAllText(path));
			foreach (var packager in (index?.packages).EnsureNotNull())
			{
				foreach (var platform in packager.platforms.EnsureNotNull())
					m_Platforms[new PackageKey(packager.name, platform)] = platform;
				foreach (var tool in packager.tools.EnsureNotNull())
					m_Tools[new PackageKey(packager.name, tool)] = tool;
			}
		}

		void ScanInstalledPackages()
		{
			m_PlatformDirectories.Clear();
			m_ToolDirectories.Clear();
			string packagesRoot = Path.Combine(ArduinoPackagesDirectory, "packages");
			if (!Directory.Exists(packagesRoot))
				return;

			foreach (var packagerDir in Directory.GetDirectories(packagesRoot))
			{
				string packager = Path.GetFileName(packagerDir);
				foreach (var (name, version, dir) in EnumerateVersionDirectories(Path.Combine(packagerDir, "hardware")))
					m_PlatformDirectories[new PackageKey(packager, name, version)] = dir;
				foreach (var (name, version, dir) in EnumerateVersionDirectories(Path.Combine(packagerDir, "tools")))
					m_ToolDirectories[new PackageKey(packager, name, version)] = dir;
			}
		}

		static IEnumerable<(string Name, string Version, string Directory)> EnumerateVersionDirectories(string root)
		{
			if (!Directory.Exists(root))
				yield break;
			foreach (var nameDir in Directory.GetDirectories(root))
				foreach (var versionDir in Directory.GetDirectories(nameDir))
					yield return (Path.GetFileName(nameDir), Path.GetFileName(versionDir), versionDir);
		}

		/// <summary>
		/// An installed platform that no index lists is described by its platform.txt (name,
		/// version) and boards.txt (each board's "id.name").
		/// </summary>
		static ArduinoPlatform ReadInstalledPlatform(string dir, string architecture, string version)
		{
			var platform = new ArduinoPlatform { architecture = architecture, version = version, name = architecture };
			string platformFile = Path.Combine(dir, "platform.txt");
			if (File.Exists(platformFile))
			{
				var properties = PropertiesFileParser.Parse(platformFile);
				if (properties.TryGetValue("name", out var name))
					platform.name = name;
			}

			string boardsFile = Path.Combine(dir, "boards.txt");
			if (File.Exists(boardsFile))
			{
				platform.boards = PropertiesFileParser.Parse(boardsFile)
					.Where(kv => kv.Key.EndsWith(".name") && kv.Key.IndexOf('.') == kv.Key.Length - 5)
					.Select(kv => new ArduinoPlatform.Board { name = kv.Value })
					.ToArray();
			}
			return platform;
		}

		public string TryGetLocationForTool(PackageKey key)
		{
			if (m_PlatformDirectories.TryGetValue(key, out var dir) || m_ToolDirectories.TryGetValue(key, out dir))
				return dir;
			return null;
		}

		/// <summary>
		/// The tool, or else the platform, that a dependency names in the loaded indexes.
		/// </summary>
		public object ResolveTool(PackageKey key)
		{
			if (m_Tools.TryGetValue(key, out var tool))
				return tool;
			if (m_Platforms.TryGetValue(key, out var platform))
				return platform;
			return null;
		}

		class PackageIndex
		{
			public Packager[] packages;
		}

		class Packager
		{
			public string name;
			public ArduinoPlatform[] platforms;
			public ArduinoTool[] tools;
		}
	}
}
