/*
 * Finds ESP-IDF and ESP-ADF checkouts and the tools under a data directory, works out which tools
 * and Python environment each checkout needs, and builds the install items and build environment
 * for a checkout. Checkouts come from folder scans of the checkout root and the data directory,
 * then from two JSON state files. Tool sets come from two sources: the rules held in Rules
 * (GetCompatibleTools) and a checkout's tools/tools.json (LoadToolsDefinition, cached per path and
 * file time). IdfCheckout.BuildEnvironment combines both sources, and the nested InstallItems
 * types say where each piece lives and how to fetch it. Every path is rooted at
 * EffectiveBaseDirectory or CheckoutRoot, so UpdateLocations changes them for all later calls.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.FileFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VendorSDKManager.ESPIDF;
using VendorSDKManager.GUI;
using VendorSDKManager.GUI.ESPIDF;

public class EspIdfLocations : BuildCommand
{
	public readonly IExtractionHost GuiContext;
	private readonly LocationSettings locations;
	/// <summary>
	/// Rules.Value is read again at each use rather than stored, so every query sees the holder's
	/// current rules.
	/// </summary>
	public readonly IValueHolder<ESPIDFRules> Rules;

	/// <summary>
	/// Names relative to the data directory; ToolsJsonPath and the nested
	/// "esp-idf/tools/tools.json" are instead relative to a checkout folder.
	/// </summary>
	public const string ToolsDirName = "tools";
	public const string PythonEnvDirName = "python_env";
	public const string ToolsJsonPath = "tools/tools.json";
	public const string IdfJsonFileName = "esp_idf.json";
	public const string EimIdfJsonPath = "tools/eim_idf.json";
	private const string SvdDirName = "esp32-svd";
	/// <summary>
	/// Given to the Python environment task in PythonEnvItem.GetAsset as its ProgressWeight.
	/// </summary>
	private const int PythonEnvProgressWeight = 1000;

	/// <summary>
	/// A null setting means the default under the user profile; UpdateLocations can store null, and
	/// then this property falls back to that default.
	/// </summary>
	public string EffectiveBaseDirectory => locations.BaseDirectory ?? defaultESPDataDir;
	public string CheckoutRoot => locations.CheckoutRootDirectory ?? defaultESPCheckoutDir;
	private string defaultESPDataDir = Path.Combine(PathUtil.UserProfilePath, ".espressif");
	private string defaultESPCheckoutDir = Path.Combine(PathUtil.UserProfilePath, "esp");
	/// <summary>
	/// Keyed by the idfPath string exactly as passed, with the default ordinal comparer, so two
	/// spellings of one folder get separate entries. Guarded by toolsDefinitionLock.
	/// </summary>
	private Dictionary<string, ToolsDefinitionCache> toolsDefinitions = new Dictionary<string, ToolsDefinitionCache>();
	private readonly object toolsDefinitionLock = new object();

	public EspIdfLocations(IExtractionHost context, LocationSettings locationsService, IValueHolder<ESPIDFRules> rules)
	{
		GuiContext = context;
		locations = locationsService;
		Rules = rules;
	}

	public OverviewInfo Configuration => new OverviewInfo
	{
		SDKNoun = "IDF/ADF",
		IntroLine = "Below is the overview of ESP-IDF checkouts and Espressif tools found on your system. With default settings, the same tools will be used by the Espressif VS Code extension:",
		SDKListCaption = "ESP-IDF/ADF List",
		ToolListCaption = "Espressif Tool List",
		LocationListLabel = "Espressif tool/SDK locations:"
	};

	public string BaseDirectoryUri => Cleaner.DescribeDriveSpace(EffectiveBaseDirectory, true);

	/// <summary>
	/// Drops everything before the first digit and keeps at most the first two dot-separated parts:
	/// "v5.1.2" becomes "5.1.2" and then "5.1"; "4" stays "4"; a string with no digit, such as
	/// "master", is returned unchanged; null returns null.
	/// </summary>
	public static string NormalizeVersion(string version)
	{
		if (version == null)
			return version;

		for (int i = 0; i < version.Length; i++)
		{
			if (char.IsDigit(version[i]))
			{
				version = version.Substring(i);
				break;
			}
		}

		return string.Join(".", version.Split('.').Take(2).ToArray());
	}

	/// <summary>
	/// Throws when no compatible idf-python rule exists. Installs[0] of an IdfToolItem is the item
	/// itself, so this is the version named in the rules, whether or not it is installed.
	/// </summary>
	public string GetPythonVersion(string idfVersion)
	{
		var python = GetCompatibleTools(idfVersion)?.FirstOrDefault(t => t.Identity.Name == "idf-python");
		if (python == null)
			throw new Exception("Could not find Python compatible with " + idfVersion);
		return python.Installs[0].Version;
	}

	/// <summary>
	/// Picks one version per rule tool. Versions are walked from last to first and the first one
	/// whose MinimumIDFVersion is at most idfVersion wins. Example: versions [A with no minimum, B
	/// with minimum 5.0]; for "4.4", B compares lower and is skipped, so A is chosen; for "5.1", B
	/// is chosen. A null idfVersion takes the last-listed version. A tool with no matching version
	/// is left out of the result, and WindowsOnly tools are skipped off the primary platform.
	/// </summary>
	public BuildToolItem[] GetCompatibleTools(string idfVersion)
	{
		idfVersion = NormalizeVersion(idfVersion);
		List<BuildToolItem> result = new List<BuildToolItem>();
		IComparer<string> comparer = new VersionComparer(false);

		foreach (var tool in Rules.Value.Tools)
		{
			if (!Platform2.IsPrimaryPlatform && tool.WindowsOnly)
				continue;

			// A tool with null Versions contributes nothing.
			foreach (var ver in tool.Versions?.AsEnumerable().Reverse() ?? new ESPIDFRules.ESPIDFToolVersion[0])
			{
				if (idfVersion == null || ver.MinimumIDFVersion == null || comparer.Compare(idfVersion, ver.MinimumIDFVersion) >= 0)
				{
					// The item's path is <data dir>/tools/<type>/<version>. It counts as installed
					// only if that folder exists at this moment.
					result.Add(new InstallItems.IdfToolItem(this, tool, ver, EffectiveBaseDirectory));
					break;
				}
			}
		}

		return result.ToArray();
	}

	/// <summary>
	/// Where the tool of that name (e.g. "idf-git") that suits the ESP-IDF version is installed;
	/// null when none of its versions is.
	/// </summary>
	public string GetKnownToolPath(string toolName, string idfVersion)
	{
		// The installed check happens when GetCompatibleTools builds the item, so the answer
		// reflects the disk at the time of the call.
		var tool = GetCompatibleTools(idfVersion).FirstOrDefault(t => t.Identity.Name == toolName);
		return tool?.Installs?.FirstOrDefault(i => i.InstallPath != null)?.InstallPath;
	}

	/// <summary>
	/// The Python that the builds of an ESP-IDF checkout run, as IdfCheckout.BuildEnvironment sets
	/// it up: the idf-python tool that suits the checkout's version, and the virtual environment
	/// named after the two versions under the tools directory ("idf5.1_py3.11_env").
	/// </summary>
	public IdfPythonClient GetPythonClient(VisualGDB.WPF.Embedded.IDFCheckoutDatabase.IDFCheckout checkout, string idfPath)
	{
		// Uses the same environment-name formula as IdfCheckout.BuildEnvironment and
		// RegisterInstallation. python.InstallPath here is the public field, which holds the
		// expected folder even when it does not exist.
		string idfVersion = DetectVersion(idfPath);
		var python = GetCompatibleTools(idfVersion).OfType<InstallItems.IdfToolItem>().FirstOrDefault(t => t.Identity.Name == "idf-python") ?? throw new Exception("Missing Python definition");
		string envName = InstallItems.PythonEnvItem.PythonEnvName(idfVersion, python.Installs[0].Version);
		return new IdfPythonClient(checkout, python.InstallPath, Path.Combine(Path.Combine(EffectiveBaseDirectory, PythonEnvDirName), envName));
	}

	/// <summary>
	/// The Python of a checkout's builds (GetPythonClient): the folder of its python.exe
	/// (PythonLocation, which the user does not choose here) and its virtual environment
	/// (InstallPath).
	/// </summary>
	public class IdfPythonClient : PythonClientSubsystem.IdfCheckoutSource
	{
		readonly string _PythonDirectory;
		public readonly string InstallPath;

		public IdfPythonClient(VisualGDB.WPF.Embedded.IDFCheckoutDatabase.IDFCheckout checkout, string pythonDirectory, string installPath)
			: base(checkout)
		{
			_PythonDirectory = pythonDirectory;
			InstallPath = installPath;
		}

		/// <summary>
		/// Assignments are ignored; the value always comes from the constructor.
		/// </summary>
		public override string PythonLocation
		{
			get => _PythonDirectory;
			set { }
		}
	}

	/// <summary>
	/// An ADF checkout keeps its IDF in an esp-idf subfolder, so the nested tools.json is tried
	/// before giving up. Throws when idfPath is null or neither file exists.
	/// </summary>
	public ToolsDefinitionCache LoadToolsDefinition(string idfPath)
	{
		string toolsFile = Path.Combine(idfPath ?? throw new Exception("ESP-IDF path not specified"), ToolsJsonPath);
		if (!File.Exists(toolsFile))
		{
			string nestedToolsFile = Path.Combine(idfPath, "esp-idf/tools/tools.json");
			if (File.Exists(nestedToolsFile))
				toolsFile = nestedToolsFile;
			else
				throw new Exception("Missing " + toolsFile);
		}

		// The timestamp is read before taking the lock. Any change in either direction, not only a
		// newer time, triggers a reparse.
		DateTime lastWriteTime = File.GetLastWriteTime(toolsFile);
		// Parsing happens under the lock, so concurrent callers for one path parse the file at
		// most once per change. A reparse yields a new cache object, which also discards the old
		// object's remembered environment.
		lock (toolsDefinitionLock)
		{
			ToolsDefinitionCache cache;
			if (!toolsDefinitions.TryGetValue(idfPath, out cache) || cache.LastWriteTime != lastWriteTime)
			{
				var definition = JsonSerialization.Deserialize<ESPIDFToolsDefinition>(JsonReader.ParseDocument(File.ReadAllText(toolsFile)), false);
				toolsDefinitions[idfPath] = cache = new ToolsDefinitionCache(this, definition, lastWriteTime);
			}
			return cache;
		}
	}

	/// <summary>
	/// The paths and variables that ESP-IDF's export script sets for a checkout: its tools.json's
	/// tools as installed under the tools directory.
	/// </summary>
	public ExportEnvironment GetExportEnvironment(string idfPath) => LoadToolsDefinition(idfPath).GetEnvironment(EffectiveBaseDirectory);

	public SearchLocation[] ToolSearchLocations => new SearchLocation[]
	{
		new SearchLocation(CheckoutRoot, "IDF checkouts"),
		new SearchLocation(EffectiveBaseDirectory, "IDF tools")
	};

	public string LocationsSummary => EffectiveBaseDirectory + " + " + CheckoutRoot;

	public UiDispatcher GUIService => GuiContext.GUIService.Invoker;

	/// <summary>
	/// Holds a parsed tools.json and remembers the export environment last computed for one data
	/// directory.
	/// </summary>
	public class ToolsDefinitionCache
	{
		readonly EspIdfLocations Parent;

		public ESPIDFToolsDefinition Definition;
		readonly DateTime _LastModified;

		public ToolsDefinitionCache(EspIdfLocations parent, ESPIDFToolsDefinition definition, DateTime lastModified)
		{
			Parent = parent;
			Definition = definition;
			_LastModified = lastModified;
		}

		string _LastProcessedDataDirectory;
		ExportEnvironment _LastComputedValue;
		/// <summary>
		/// Static, so environment generation runs one at a time across all cache objects.
		/// </summary>
		static readonly object envGenerationLock = new object();

		/// <summary>
		/// Remembers a single directory. Calling with a different directory recomputes, and
		/// alternating between two directories recomputes every time. For the same directory, the
		/// first result is returned for this object's lifetime, even if tools are installed later.
		/// </summary>
		public ExportEnvironment GetEnvironment(string dataDirectory)
		{
			if (dataDirectory == _LastProcessedDataDirectory)
				return _LastComputedValue;
			lock (envGenerationLock)
			{
				// Checked again after taking the lock because another thread may have stored a
				// result for this directory while this one waited.
				if (dataDirectory == _LastProcessedDataDirectory)
					return _LastComputedValue;

				string normalizedDir = Path.Combine(dataDirectory, ToolsDirName);

				List<string> addedEntries = new List<string>();
				Dictionary<string, string> vars = new Dictionary<string, string>();
				foreach (var tool in Definition?.tools ?? new ESPIDFToolsDefinition.Tool[0])
				{
					// Tools without a name are skipped. Each remaining tool is processed inside
					// its own try, so an exception for one tool drops only that tool's remaining
					// work.
					if (tool.name == null)
						continue;
					try
					{
						// The tool is resolved against <data dir>/tools/<tool name>. Export paths
						// are added only when GetInstalledVersion reports an installed version.
						var t = new InstallItems.ToolItem(Parent, tool, normalizedDir);
						var installed = PackageHelpers.GetInstalledVersion(t);
						if (installed != null)
							AddPaths(addedEntries, tool, installed.InstallPath);

						// A later tool that exports the same key overwrites the earlier value.
						// ${TOOL_PATH} becomes the install folder, or an empty string when nothing
						// is installed.
						foreach (var kv in tool.export_vars)
						{
							if (kv.Key != null)
								vars[kv.Key] = kv.Value?.Replace("${TOOL_PATH}", installed?.InstallPath ?? "");
						}
					}
					catch (Exception)
					{
					}
				}

				var result = new ExportEnvironment(addedEntries.ToArray(), vars);
				_LastComputedValue = result;
				_LastProcessedDataDirectory = dataDirectory;
				return result;
			}
		}

		/// <summary>
		/// Each export_paths entry is an array of folder names, joined with the OS separator under
		/// the install folder; ["bin"] gives &lt;install&gt;/bin. Only folders that exist are
		/// added.
		/// </summary>
		static void AddPaths(List<string> addedEntries, ESPIDFToolsDefinition.Tool tool, string check)
		{
			foreach (var entry in tool.export_paths ?? new string[0][])
			{
				var p = Path.Combine(check, String.Join(Path.DirectorySeparatorChar.ToString(), entry));
				if (Directory.Exists(p))
					addedEntries.Add(p);
			}
		}

		public DateTime LastWriteTime => _LastModified;
	}

	/// <summary>
	/// For a plain IDF checkout, path is the IDF folder. For ADF (IsAdf), path is the ADF root and
	/// the IDF sits in its esp-idf subfolder. The version is detected once, at construction.
	/// </summary>
	public class IdfCheckout : IGuiServiceClient
	{
		private readonly EspIdfLocations parent;
		private readonly string path;
		private readonly string version;
		public bool IsAdf;
		public string DisplayPath;
		private StatusReport state;

		/// <summary>
		/// All disk work below uses this value, which is the path field. DisplayPath is not used
		/// for disk access here.
		/// </summary>
		public string DisplayName => path;

		public string Description => version;

		public BuildToolItem[] GetItems(bool installOptional) => parent.GetInstallItems(DisplayName, installOptional);

		public string Identifier
		{
			get
			{
				if (IsAdf)
					return "ESP-ADF (with IDF v" + Description + ")";
				return Description;
			}
		}

		public IdfCheckout(EspIdfLocations parent, string path, string displayPath)
		{
			this.parent = parent;
			this.path = path;
			// The checkout scan passes the parent of the esp-idf folder here; other sources pass
			// null, so the checkout path is used.
			DisplayPath = displayPath ?? DisplayName;
			try
			{
				version = parent.DetectVersion(DisplayName);
			}
			catch (Exception)
			{
				// A failing DetectVersion does not stop construction; Description then reads
				// "???".
				version = "???";
			}
		}

		public StatusReport State
		{
			get => state;
			set => state = value;
		}

		public override string ToString() => Description + " at " + DisplayName;

		/// <summary>
		/// Later Set calls replace earlier ones for the same name, so tools.json export variables,
		/// applied last, override the values set before them. Throws when the rules offer no
		/// idf-python or idf-git.
		/// </summary>
		public BuildEnvironment3 BuildEnvironment()
		{
			var env = new BuildEnvironment3();
			// For ADF, IDF_PATH points into the esp-idf subfolder, while the tools.json lookup and
			// DetectVersion receive the ADF root. LoadToolsDefinition finds the nested tools.json
			// there.
			string idfPath = DisplayName;
			if (IsAdf)
			{
				env.Variables.Set("ADF_PATH", DisplayName);
				env.Variables.Set("IDF_PATH", idfPath + "/esp-idf");
			}
			else
				env.Variables.Set("IDF_PATH", idfPath);

			env.AdditionalParameters.Set("ESP_PLATFORM", "1");
			env.AdditionalParameters.Set("CCACHE_ENABLE", "0");

			var exports = parent.LoadToolsDefinition(DisplayName).GetEnvironment(parent.EffectiveBaseDirectory);
			string idfVersion = parent.DetectVersion(idfPath);
			var tools = parent.GetCompatibleTools(idfVersion);
			var python = tools.OfType<InstallItems.IdfToolItem>().FirstOrDefault(t => t.Identity.Name == "idf-python") ?? throw new Exception("Missing Python definition");
			var git = tools.OfType<InstallItems.IdfToolItem>().FirstOrDefault(t => t.Identity.Name == "idf-git");
			if (git == null)
				throw new Exception("Missing Git definition");

			// This is the rule version of Python, so the environment name matches the one
			// PythonEnvItem creates.
			string pythonVersion = python.Installs[0].Version;
			string envName = InstallItems.PythonEnvItem.PythonEnvName(idfVersion, pythonVersion);
			string envPath = Path.Combine(Path.Combine(parent.EffectiveBaseDirectory, PythonEnvDirName), envName);
			env.PythonEnvironmentPath = envPath;

			// RelativeGitPath locates the git executable inside the idf-git install; IDF_GIT_DIR
			// and the extra path entry are that file's folder.
			string gitExe = Path.Combine(git.InstallPath, parent.Rules.Value.RelativeGitPath);
			env.Variables.Set("IDF_GIT_DIR", Path.GetDirectoryName(gitExe));
			env.Variables.Set("IDF_PYTHON_DIR", python.InstallPath);
			env.Variables.Set("IDF_PYTHON_ENV_PATH", envPath);

			if (exports.Paths != null && exports.Paths.Length != 0)
				env.AdditionalPaths.AddRange(exports.Paths);

			if (Description != null)
			{
				// Group 1 of the rule's IDFVersionEnv pattern becomes ESP_IDF_VERSION. When there
				// is no match, including the "???" case, the variable is left unset.
				var match = parent.Rules.Value.IDFVersionEnv.Match(Description);
				if (match.Success)
					env.Variables.Set("ESP_IDF_VERSION", match.Groups[1].Value);
			}

			env.AdditionalPaths.Add(envPath + "/Scripts");
			env.AdditionalPaths.Add(Path.GetDirectoryName(gitExe));

			foreach (var kv in exports.Environment)
				env.Variables.Set(kv.Key, kv.Value);

			return env;
		}

		public void Detach(PortableGUIService gui)
		{
			CommonOperations.DeleteSDKWithPrompt(gui, this, parent, null);
		}

		/// <summary>
		/// Lets the user pick a sample project, copies it, writes build.bat with the checkout's
		/// environment, and runs it in the background. The suffix is "-adf" for ADF, or "-idf" plus
		/// the version, for example "-idf5.1".
		/// </summary>
		public void Attach(PortableGUIService gui)
		{
			var source = new ProjectSource(DisplayName, true);
			string suffix;
			if (IsAdf)
				suffix = "-adf";
			else
				suffix = "-idf" + Description;

			var model = new VendorSDKManager.GUI.TestProjectSelectionDialog.ModelImpl(source, suffix,
				new VendorSDKManager.GUI.TestProjectSelectionDialog.ExamplesCustomization("c:\\projects\\sdktest\\espidf", "esp32", GetDeviceDirectories(parent.Rules.Value, DisplayName)));

			var sample = gui.ShowModelBasedWindow<VendorSDKManager.GUI.TestProjectSelectionDialog.SampleProjectSpec>(model);
			// When the chosen spec has no OriginalPath, nothing is copied or built.
			if (sample.OriginalPath != null)
			{
				Directory.CreateDirectory(sample.TargetPath);
				Cleaner.CopyDirectoryTree(sample.OriginalPath, sample.TargetPath, null);

				var env = BuildEnvironment();
				StringBuilder script = new StringBuilder();
				// Each effective record becomes a cmd "set NAME=value" line, so the script
				// reproduces BuildEnvironment before calling idf.py.
				foreach (var record in env.EffectiveRecords)
					script.AppendLine("set " + record.VariableName + "=" + record.Value);

				string idfDir = DisplayName;
				if (IsAdf)
					idfDir += "/esp-idf";

				// cd /d also switches the drive, so the script works when the project and the
				// current folder are on different drives.
				script.AppendLine("cd /d \"" + sample.TargetPath + "\"");
				// set-target runs before build only when the user picked a device.
				if (!string.IsNullOrEmpty(sample.TargetDevice))
					script.AppendLine(env.PythonEnvironmentPath + "/Scripts/python \"" + idfDir + "/tools/idf.py\" set-target " + sample.TargetDevice);
				script.AppendLine(env.PythonEnvironmentPath + "/Scripts/python \"" + idfDir + "/tools/idf.py\" build");

				string scriptFile = Path.Combine(sample.TargetPath, "build.bat");
				File.WriteAllText(scriptFile, script.ToString());

				var job = new ProgressItem("Building project");
				// The task reports true whenever ExtractorRunner.Run returns without throwing.
				Func<ProgressContext, bool> build = progress =>
				{
					using (job.CreateStatusTracker())
					{
						ExtractorRunner.Run(new ExtractorDirectory(parent.GuiContext.ExtractorDirectory),
							new LaunchSpec(scriptFile, new DocumentPath(sample.TargetPath, null, default(bool?)), null),
							progress, null, false, null);
					}
					return true;
				};

				// The prompt to open the folder appears only when the background task's value is
				// true and the user answers yes.
				if (gui.CommonDialogs.RunItemizedBackgroundTask<bool>(ItemsBuilder.Create("Building project", new ProgressItem[] { job }), build, 100).Value &&
					gui.MessageBoxes.Ask("The project has been built successfully!\nThe build command line got saved into " + scriptFile + ".\nOpen the project directory now?", CommonMessageBoxImageType.Question))
				{
					CommonOperations.OpenDirectory(sample.TargetPath);
				}
			}
		}
	}

	public class ExportEnvironment
	{
		public readonly string[] Paths;
		public readonly Dictionary<string, string> Environment;

		public ExportEnvironment(string[] paths, Dictionary<string, string> environment)
		{
			Paths = paths;
			Environment = environment;
		}
	}

	/// <summary>
	/// Always enumerates afresh, without consulting _knownSDKs.
	/// </summary>
	public IGuiServiceClient[] GetAllSDKs()
	{
		return EnumerateKnownESPSDKs();
	}

	public IdfCheckout[] Checkouts
	{
		get
		{
			return _knownSDKs ?? EnumerateKnownESPSDKs();
		}
	}

	/// <summary>
	/// Sources are read in a fixed order: checkout-root subfolders, the ADF in the data directory,
	/// ADFs under &lt;checkout root&gt;/esp-adf, then the two state files. foundCheckouts compares
	/// with the platform's path rules, so the first source to report a folder wins. The three
	/// folder scans record the nested esp-idf folder, while the state files record the path as
	/// written.
	/// </summary>
	IdfCheckout[] EnumerateKnownESPSDKs()
	{
		List<IdfCheckout> knownSDKs = new List<IdfCheckout>();
		var foundCheckouts = new HashSet<string>(Platform2.PathComparer);
		try
		{
			var checkouts = CheckoutRoot;
			if (Directory.Exists(checkouts))
			{
				// Example: <checkout root>/v5.1/esp-idf gives a checkout at that esp-idf folder,
				// displayed as <checkout root>/v5.1.
				foreach (var dir in Directory.GetDirectories(checkouts))
				{
					var esp = Path.Combine(dir, "esp-idf");
					if (Directory.Exists(esp) && foundCheckouts.Add(esp))
						knownSDKs.Add(new IdfCheckout(this, esp, dir));
				}
			}
		}
		catch
		{
		}

		try
		{
			// A single ADF may live directly in the data directory as esp-adf.
			var espadf = Path.Combine(this.EffectiveBaseDirectory, "esp-adf");
			var espidf = Path.Combine(espadf, "esp-idf");
			if (Directory.Exists(espidf) && foundCheckouts.Add(espidf))
				knownSDKs.Add(new IdfCheckout(this, espadf, espadf) { IsAdf = true });
		}
		catch
		{
		}

		try
		{
			var espadfCheckouts = Path.Combine(this.CheckoutRoot, "esp-adf");
			if (Directory.Exists(espadfCheckouts))
			{
				foreach (var dir in Directory.GetDirectories(espadfCheckouts))
				{
					var esp = Path.Combine(dir, "esp-idf");
					if (Directory.Exists(esp) && foundCheckouts.Add(esp))
						knownSDKs.Add(new IdfCheckout(this, dir, null) { IsAdf = true });
				}
			}
		}
		catch
		{
		}

		ProcessRememberedESPCheckouts(knownSDKs, foundCheckouts);

		ProcessIDFStateFiles(knownSDKs, foundCheckouts);
		return knownSDKs.ToArray();
	}

	/// <summary>
	/// Reads esp_idf.json, where idfInstalled is an object whose values are objects carrying a
	/// "path" string. Paths that no longer exist are skipped.
	/// </summary>
	void ProcessRememberedESPCheckouts(List<IdfCheckout> knownSDKs, HashSet<string> foundCheckouts)
	{
		try
		{
			var stateFile = Path.Combine(EffectiveBaseDirectory, IdfJsonFileName);
			if (File.Exists(stateFile))
			{
				var jobj = JsonReader.ParseDocument(File.ReadAllText(stateFile)) as JSONObject.Dictionary;
				var idfInstalled = jobj.TryLookupValue("idfInstalled") as JSONObject.Dictionary;
				if (idfInstalled != null)
				{
					foreach (var kv in idfInstalled.Contents)
					{
						var data = kv.Value as JSONObject.Dictionary;
						if (data != null)
						{
							var path = data.TryLookupValue("path") as JSONObject.String;
							if (path != null)
							{
								var dir = path.Value;
								if (Directory.Exists(dir) && foundCheckouts.Add(dir))
									knownSDKs.Add(new IdfCheckout(this, dir, null));
							}
						}
					}
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Same as the previous reader, but in eim_idf.json idfInstalled is a list of objects rather
	/// than an object.
	/// </summary>
	void ProcessIDFStateFiles(List<IdfCheckout> knownSDKs, HashSet<string> foundCheckouts)
	{
		try
		{
			var stateFile = Path.Combine(EffectiveBaseDirectory, EimIdfJsonPath);
			if (File.Exists(stateFile))
			{
				var jobj = JsonReader.ParseDocument(File.ReadAllText(stateFile)) as JSONObject.Dictionary;
				var idfInstalled = jobj.TryLookupValue("idfInstalled") as JSONObject.List;
				if (idfInstalled != null)
				{
					foreach (var kv in idfInstalled.Contents)
					{
						var data = kv as JSONObject.Dictionary;
						if (data != null)
						{
							var path = data.TryLookupValue("path") as JSONObject.String;
							if (path != null)
							{
								var dir = path.Value;
								if (Directory.Exists(dir) && foundCheckouts.Add(dir))
									knownSDKs.Add(new IdfCheckout(this, dir, null));
							}
						}
					}
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// The dialog's string result is returned as is. _knownSDKs is cleared so Checkouts enumerates
	/// again.
	/// </summary>
	public string BrowseForOnlineSDK()
	{
		ESPIDFSelectionDialog.ModelImpl model = new ESPIDFSelectionDialog.ModelImpl(this, null);
		string result = GuiContext.GUIService.ShowModelBasedWindow<string>(model);
		_knownSDKs = null;
		return result;
	}

	/// <summary>
	/// The user picks the checkout's CMakeLists.txt, and its folder is treated as the checkout.
	/// Throws when esp_idf.json is missing, before anything is registered; RegisterInstallation
	/// then adds an "esp-idf-" entry.
	/// </summary>
	public string ImportSDKFromLocalFolder()
	{
		FileBrowseRequest request = new FileBrowseRequest(FileDialogType.Open, "Locate ESP-IDF", "CMakeLists.txt files|CMakeLists.txt");
		string result = GuiContext.GUIService.CommonDialogs.ShowFileDialog(request);
		if (result != null)
		{
			string esptools = System.IO.Path.GetDirectoryName(result);
			string stateFile = Path.Combine(EffectiveBaseDirectory, IdfJsonFileName);
			if (!File.Exists(stateFile))
				throw new Exception("Missing " + stateFile);
			RegisterInstallation("esp-idf-", esptools);
			GuiContext.GUIService.MessageBoxes.Show("Succesfully registered " + esptools, CommonMessageBoxImageType.Info);
			_knownSDKs = null;
			return esptools;
		}
		else
			return null;
	}

	/// <summary>
	/// Lists tools/&lt;type&gt;/&lt;version&gt; folders (skipping the SVD folder, matched
	/// case-insensitively), the python_env subfolders, and the SVD folder. Each section logs its
	/// own exception and the next section still runs.
	/// </summary>
	public ListingEntry[] GetAllTools()
	{
		List<ListingEntry> ret = new List<ListingEntry>();
		try
		{
			var toolsDir = Path.Combine(EffectiveBaseDirectory, ToolsDirName);
			if (Directory.Exists(toolsDir))
			{
				foreach (var toolTypeDir in Directory.GetDirectories(toolsDir))
				{
					var toolType = Path.GetFileName(toolTypeDir);
					if (0 != StringComparer.OrdinalIgnoreCase.Compare(toolType, SvdDirName))
						foreach (var toolVerDir in Directory.GetDirectories(toolTypeDir))
						{
							var toolVer = Path.GetFileName(toolVerDir);
							ret.Add(new ListingEntryKinds.ToolEntry(toolVerDir, toolVer, toolType));
						}
				}
			}
		}
		catch (Exception ex)
		{
			GuiContext.LogException(ex, "failed to process tools from " + EffectiveBaseDirectory);
		}

		try
		{
			var pythonDir = Path.Combine(EffectiveBaseDirectory, EspIdfLocations.PythonEnvDirName);
			// No existence check here, so a missing python_env folder throws and is logged.
			foreach (var entry in Directory.GetDirectories(pythonDir))
			{
				var ver = Path.GetFileName(entry);
				ret.Add(new ListingEntryKinds.PythonEnvEntry(entry, ver));
			}
		}
		catch (Exception ex)
		{
			GuiContext.LogException(ex, "failed to process Python environments from " + EffectiveBaseDirectory);
		}

		try
		{
			var svdDir = Path.Combine(EffectiveBaseDirectory, "tools/esp32-svd/svd");
			if (Directory.Exists(svdDir))
				ret.Add(new ListingEntryKinds.SvdEntry(svdDir));
		}
		catch (Exception ex)
		{
			GuiContext.LogException(ex, "failed to process SVD files" + EffectiveBaseDirectory);
		}

		return ret.ToArray();
	}

	IdfCheckout[] _knownSDKs;

	/// <summary>
	/// Maps Platform2.CurrentPlatform to a host name for GetEffectiveInstallMode. When
	/// Platform2.IsPortable is true, the arm64 form is returned; unknown values fall back to
	/// "win64".
	/// </summary>
	static string GetArch()
	{
		switch (Platform2.CurrentPlatform)
		{
			case SessionState.Unknown:
				return Platform2.IsPortable ? "win-arm64" : "win64";
			case SessionState.Started:
				return Platform2.IsPortable ? "linux-arm64" : "linux-amd64";
			case SessionState.Stopped:
				return Platform2.IsPortable ? "macos-arm64" : "macos";
			default:
				return "win64";
		}
	}

	/// <summary>
	/// With a checkout path: tools.json tools whose install mode is "always", plus "on_request"
	/// ones when installOptional is set, then the rule tools for its version. Without a path, the
	/// version stays null, so the rule tools' last-listed versions are used and no Python
	/// environment is added. The SVD item is always last.
	/// </summary>
	public BuildToolItem[] GetInstallItems(string idfPath, bool installOptional)
	{
		List<BuildToolItem> packages = new List<BuildToolItem>();

		string effVer = null;

		if (idfPath != null)
		{
			var tools = LoadToolsDefinition(idfPath);
			effVer = DetectVersion(idfPath);

			var toolsDir = Path.Combine(EffectiveBaseDirectory, ToolsDirName);
			var dt = tools.Definition;
			var host = GetArch();

			foreach (var t in dt.tools ?? new ESPIDFToolsDefinition.Tool[0])
			{
				if (t.name == null)
					continue;

				var im = t.GetEffectiveInstallMode(host);
				// Install modes other than these two are never added.
				if (im == "always" || (installOptional && im == "on_request"))
					packages.Add(new InstallItems.ToolItem(this, t, toolsDir));
			}
		}

		BuildToolItem[] pythondeps = GetCompatibleTools(effVer);

		packages.AddRange(pythondeps);

		// The Python environment is added only on the primary platform, when the version is known
		// and the rules have an idf-python.
		if (effVer != null && Platform2.IsPrimaryPlatform)
		{
			var python = pythondeps.OfType<InstallItems.IdfToolItem>().FirstOrDefault(o => o.Identity.Name == "idf-python");
			if (python != null)
				packages.Add(new InstallItems.PythonEnvItem(this, idfPath, effVer, python));
		}

		packages.Add(new InstallItems.SvdItem(this));
		return packages.ToArray();
	}

	/// <summary>
	/// Off the primary platform, plain "git" is launched. On it, the idf-git from the rules is
	/// used.
	/// </summary>
	public GitCommand CreateGitCommand()
	{
		string git = "git";
		if (Platform2.IsPrimaryPlatform)
		{
			// A null idfVersion selects the last-listed idf-git version. InstallPath is the public
			// field, set even when the folder is absent, so the check below is what detects a
			// missing install.
			var gitDir = GetCompatibleTools(null).OfType<InstallItems.IdfToolItem>().FirstOrDefault(o => o.Identity.Name == "idf-git")?.InstallPath;
			if (gitDir == null)
				throw new Exception("Failed to detect git directory");

			git = Path.Combine(gitDir, Rules.Value.RelativeGitPath);
			if (!File.Exists(git))
				throw new Exception("Missing " + git);
		}

		return new GitCommand(new ExtractorDirectory(GuiContext.ExtractorDirectory), new LaunchSpec(git, default(DocumentPath), null), null);
	}

	/// <summary>
	/// May throw; IdfCheckout's constructor catches this, while the other callers here let it
	/// propagate.
	/// </summary>
	public string DetectVersion(string idfPath)
	{
		return Rules.Value.VersionDetection.DetectVersion(idfPath);
	}

	public BuildToolItem[] InstallMissingDependencies(PortableGUIService gui, string path)
	{
		BuildToolItem[] deps = GetInstallItems(path, false);

		CommonOperations.InstallMissingDependenciesWithGUI(gui, deps);
		return deps;
	}

	/// <summary>
	/// Adds a checkout to esp_idf.json under keyPrefix plus the lowercase hex MD5 of dir, for
	/// example "esp-idf-" followed by 32 hex digits. Does nothing when the file is absent or a
	/// registered path already names the same folder. Throws when the rules have no compatible
	/// Python.
	/// </summary>
	internal void RegisterInstallation(string keyPrefix, string dir)
	{
		var stateFile = Path.Combine(EffectiveBaseDirectory, IdfJsonFileName);
		if (!File.Exists(stateFile))
			return;
		JSONObject.Dictionary jobj = (JsonReader.ParseDocument(File.ReadAllText(stateFile)) as JSONObject.Dictionary) ?? throw new Exception("Failde to load " + stateFile);
		var ver = DetectVersion(dir);
		var pythonVer = GetPythonVersion(ver);
		var targetID = InstallItems.PythonEnvItem.PythonEnvName(ver, pythonVer);
		var pythonDir = Path.Combine(Path.Combine(EffectiveBaseDirectory, PythonEnvDirName), targetID);

		// The hash is taken from dir as passed, before GetFullPath, so different spellings of one
		// folder give different keys; the duplicate check below compares full paths instead.
		var fullID = keyPrefix + KeyValueSplitter.ByteArrayToHexStringLowerCase(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(dir)));
		dir = Path.GetFullPath(dir);

		JSONObject.Dictionary installed = jobj.ProvideValue<JSONObject.Dictionary>("idfInstalled");

		foreach (var kv in installed.Contents)
		{
			var p = (((kv.Value as JSONObject.Dictionary)?.TryLookupValue("path")) as JSONObject.String)?.Value;
			if (p != null && NativePath.IsSamePath(p, dir))
				return; //Already registered
		}

		var d = installed.ProvideValue<JSONObject.Dictionary>(fullID);
		d.TrySetByPath("version", ver);
		// The stored interpreter is Scripts\python.exe inside the environment folder that
		// PythonEnvItem creates.
		d.TrySetByPath("python", Path.Combine(pythonDir, @"Scripts\python.exe"));
		d.TrySetByPath("path", dir);
		// The whole document is rewritten with the new entry.
		File.WriteAllText(stateFile, jobj.Format(JSONObject.FormatFlags.None));
	}

	public void UpdateLocations(string newDataDirectory, string newCheckoutDataDirectory)
	{
		// Values equal to the defaults are passed through DataExtensions.NullIfEquals before being
		// stored. The cached checkout list is cleared so the next Checkouts call scans the new
		// folders.
		newDataDirectory = DataExtensions.NullIfEquals(newDataDirectory, this.defaultESPDataDir);
		newCheckoutDataDirectory = DataExtensions.NullIfEquals(newCheckoutDataDirectory, defaultESPCheckoutDir);
		locations.UpdateDirectories(newDataDirectory, newCheckoutDataDirectory);
		_knownSDKs = null;
	}

	/// <summary>
	/// The gui parameter is not used; the dialog goes through GuiContext.
	/// </summary>
	public bool ConfigureToolSearchLocations(PortableGUIService gui)
	{
		var model = new EspressifLocationsSetupDialog.ModelImpl(this);
		return GuiContext.GUIService.ShowModelBasedWindow<bool>(model);
	}

	public void GetDefaultLocations(out string defaultDir, out string checkoutDir)
	{
		defaultDir = this.defaultESPDataDir;
		checkoutDir = defaultESPCheckoutDir;
	}

	public bool IsDirectlyKnownVendorToolDirectory(string toolPath)
	{
		// True only for an existing folder that is the data directory or lies inside it.
		if (toolPath != null && Directory.Exists(toolPath) && PathUtil.IsSameOrContainedIn(toolPath, this.EffectiveBaseDirectory, PathSemanticsFlags.None))
			return true;

		return false;
	}

	/// <summary>
	/// Tries each rule entry in order: its key is a folder, looked up first under p and then under
	/// p/esp-idf for ADF layouts, and its value is a search pattern for subfolders. The first entry
	/// whose folder exists decides the result, with names uppercased. An empty array means no entry
	/// matched.
	/// </summary>
	public static string[] GetDeviceDirectories(ESPIDFRules rules, string p)
	{
		foreach (var dir in rules.DeviceEnumerationDirectories)
		{
			var kv = KeyValueSplitter.SplitAtNearestSeparator(dir, '/', null, null);
			var full = Path.Combine(p, kv.Key);
			if (Directory.Exists(full))
				return Directory.GetDirectories(full, kv.Value).Select(d => Path.GetFileName(d).ToUpper()).ToArray();

			full = Path.Combine(p, "esp-idf/" + kv.Key);
			if (Directory.Exists(full))
				return Directory.GetDirectories(full, kv.Value).Select(d => Path.GetFileName(d).ToUpper()).ToArray();
		}
		return new string[0];
	}

	public void AddOpenOcdSearchPaths(List<string> collectedPaths)
	{
		// Globs under the data directory with the rule's OpenOCDSearchPath after macro expansion;
		// a null match result adds nothing.
		collectedPaths.AddRange(FileGlobMatcher.GetMatchingFiles(EffectiveBaseDirectory, PathUtil.ExpandSimpleMacro(this.Rules.Value.OpenOCDSearchPath)) ?? new string[0]);
	}

	/// <summary>
	/// The RepoRef names used here are the same as the Identity names of the matching InstallItems
	/// types, so listed folders and install items refer to the same repositories.
	/// </summary>
	private static class ListingEntryKinds
	{
		public const string ToolKind = "tool";
		public const string ConstraintsKind = "constraints";
		public const string PythonEnvKind = "python_env";
		public const string SvdKind = "esp32-svd";

		/// <summary>
		/// Printed as "&lt;repo name&gt; &lt;version&gt; at &lt;folder&gt;", like the other entry
		/// kinds.
		/// </summary>
		public class ToolEntry : ListingEntry
		{
			public ToolEntry(string location, string version, string toolType)
				: base(location, version, new RepoRef("tool", toolType))
			{
			}

			public override string ToString() => Repo.Name + " " + Version + " at " + Location;
		}

		public class ConstraintsEntry : ListingEntry
		{
			public ConstraintsEntry(string location, string version)
				: base(location, version, new RepoRef("constraints", "Constraints Files"))
			{
			}

			public override string ToString() => Repo.Name + " " + Version + " at " + Location;
		}

		public class PythonEnvEntry : ListingEntry
		{
			public PythonEnvEntry(string location, string version)
				: base(location, version, new RepoRef("python_env", "Python Environments"))
			{
			}

			public override string ToString() => Repo.Name + " " + Version + " at " + Location;
		}

		public class SvdEntry : ListingEntry
		{
			public SvdEntry(string location)
				: base(location, "master", new RepoRef("esp32-svd", "SVD Files"))
			{
			}

			public override string ToString() => Repo.Name + " " + Version + " at " + Location;
		}
	}

	private static class InstallItems
	{
		/// <summary>
		/// A tool from the rules, installed at &lt;data dir&gt;/tools/&lt;type&gt;/&lt;version&gt;.
		/// It is its own single install, and it counts as installed only if that folder existed
		/// when the item was built.
		/// </summary>
		public class IdfToolItem : BuildToolItem, IInstallable
		{
			private EspIdfLocations parent;
			private ESPIDFRules.ESPIDFTool tool;
			private ESPIDFRules.ESPIDFToolVersion toolVersion;
			public readonly string InstallPath;
			private readonly string existingPath;
			private readonly string typeDirectory;

			public IdfToolItem(EspIdfLocations parent, ESPIDFRules.ESPIDFTool tool, ESPIDFRules.ESPIDFToolVersion tv, string idfToolsDataDirectory)
			{
				this.parent = parent;
				this.tool = tool;
				toolVersion = tv;

				// Callers here pass EffectiveBaseDirectory, so the tools folder is added at this
				// point.
				var d = Path.Combine(idfToolsDataDirectory, ToolsDirName);
				d = Path.Combine(d, tool.Type);
				typeDirectory = d;
				d = Path.Combine(d, tv.Version);
				InstallPath = d;
				if (Directory.Exists(d))
					existingPath = d;
			}

			public RepoRef Identity => new RepoRef("tool", tool.Type);

			public IInstallable[] Installs => new IInstallable[] { this };

			public string Version => toolVersion.Version;

			/// <summary>
			/// The IInstallable view returns null when the folder is absent, unlike the public
			/// InstallPath field.
			/// </summary>
			string IInstallable.InstallPath => existingPath;

			public string ToolRoot => typeDirectory;

			public Asset GetAsset()
			{
				var download = new DownloadItem(parent.GuiContext, tool.Type)
				{
					TargetDirectory = InstallPath,
					ExtractArchive = true,
					Url = toolVersion.URL?.Replace("${VERSION}", toolVersion.Version),
					WarnIfSameSizeTargetExists = true,
				};

				if (download.Url != null)
					download.CachedFilePath = Path.Combine(parent.EffectiveBaseDirectory, "dist/" + PathUtil2.Normalize(download.Url));
				return download;
			}
		}

		/// <summary>
		/// A tool from tools.json with one install per listed version. Versions are sorted newest
		/// first, then the "recommended" ones move to the front in that order. Example: 1.0
		/// (recommended), 2.0, 1.5 becomes 2.0, 1.5, 1.0 and then 1.0, 2.0, 1.5.
		/// </summary>
		public class ToolItem : BuildToolItem
		{
			public readonly string installPath;
			public readonly EspIdfLocations owner;
			public readonly ESPIDFToolsDefinition.Tool Tool;
			private readonly string toolPath;

			public string ToolRoot => toolPath;

			private List<ToolVersionItem> versions = new List<ToolVersionItem>();

			public ToolItem(EspIdfLocations owner, ESPIDFToolsDefinition.Tool tool, string installPath)
			{
				this.installPath = installPath;
				this.owner = owner;
				Tool = tool;
				toolPath = Path.Combine(installPath, tool.name);

				IComparer<string> comparer = new VersionComparer(false);
				// Versions without a name are dropped.
				var sortedVersions = DataExtensions.EnsureNotNull(tool.versions)
					.Where(v => v.name != null)
					.OrderByDescending(v => v.name, comparer)
					.ToArray();

				sortedVersions = sortedVersions.Where(v => v.status == "recommended")
					.Concat(sortedVersions.Where(v => v.status != "recommended"))
					.ToArray();

				foreach (var v in sortedVersions)
					versions.Add(new ToolVersionItem(this, v));
			}

			public RepoRef Identity => new RepoRef("tool", Tool.name);

			public IInstallable[] Installs => versions.ToArray();

			private class ToolVersionItem : IInstallable
			{
				private ToolItem parent;
				private ESPIDFToolsDefinition.ToolVersion toolVersion;
				private string installPath;
				private readonly string existingPath;

				public ToolVersionItem(ToolItem parent, ESPIDFToolsDefinition.ToolVersion version)
				{
					this.parent = parent;
					toolVersion = version;
					// Installed at <tools folder>/<tool name>/<version name>, and counted as
					// installed only when that folder exists.
					installPath = Path.Combine(parent.ToolRoot, version.name);
					if (Directory.Exists(installPath))
						existingPath = installPath;
				}

				public string Version => toolVersion.name;

				public string InstallPath => existingPath;

				public Asset GetAsset()
				{
					// Without an effective specifier, the download has no URL, no hash and size
					// zero.
					var spec = toolVersion.EffectiveSpecifier;
					var download = new DownloadItem(parent.owner.GuiContext, parent.Tool.name)
					{
						TargetDirectory = installPath,
						ExtractArchive = true,
						Sha256 = spec != null ? spec.sha256 : null,
						Url = spec != null ? spec.url : null,
						Size = spec != null ? spec.size : 0L,
						StripContainerDirs = parent.Tool.strip_container_dirs != 0,
					};

					if (download.Url != null)
						download.CachedFilePath = Path.Combine(Path.GetDirectoryName(parent.installPath), "dist/" + PathUtil2.Normalize(download.Url));
					return download;
				}
			}
		}

		public class ConstraintsItem : BuildToolItem, IInstallable
		{
			private EspIdfLocations parent;
			private string localFile;
			private readonly string version;
			private readonly string constraintsUrl;
			private readonly string existingPath;
			private readonly string toolRoot;

			/// <summary>
			/// The version is normalized, so "v5.1.2" fetches the "5.1" constraints. The URL's
			/// {VERSION} token uses single braces, unlike the tool URLs. The local copy lives under
			/// the data directory, named after the normalized URL.
			/// </summary>
			public ConstraintsItem(EspIdfLocations parent, string idfVersion)
			{
				this.parent = parent;
				toolRoot = this.parent.EffectiveBaseDirectory;
				version = NormalizeVersion(idfVersion);
				constraintsUrl = parent.Rules.Value.ConstraintFileURL.Replace("{VERSION}", Version);
				localFile = Path.Combine(ToolRoot, PathUtil2.Normalize(constraintsUrl));
				if (File.Exists(localFile))
					existingPath = localFile;
			}

			public string Version => version;

			public string InstallPath => existingPath;

			public RepoRef Identity => new RepoRef("constraints", "Constraints Files");

			public IInstallable[] Installs => new IInstallable[] { this };

			public string ToolRoot => toolRoot;

			public Asset GetAsset()
			{
				return new RequirementsDownload(parent.GuiContext, "Python requirements for ESP-IDF " + Version, constraintsUrl, localFile);
			}
		}

		/// <summary>
		/// The Python virtual environment for one IDF and Python version pair, at &lt;data
		/// dir&gt;/python_env/idf&lt;v&gt;_py&lt;p&gt;_env. It counts as installed only when both
		/// Scripts/python.exe and the version's constraints file exist.
		/// </summary>
		public class PythonEnvItem : BuildToolItem, IInstallable
		{
			private EspIdfLocations parent;
			private readonly IdfToolItem python;
			private readonly string envRoot;
			private readonly string constraintsFile;
			private readonly string envName;
			private string envPath;
			private string idfPath;
			private readonly string existingPath;

			public PythonEnvItem(EspIdfLocations parent, string idfPath, string idfVersion, IdfToolItem python)
			{
				this.parent = parent;
				this.idfPath = idfPath;
				this.python = python;
				envRoot = Path.Combine(this.parent.EffectiveBaseDirectory, PythonEnvDirName);
				string constraintsName = PathUtil2.Normalize(parent.Rules.Value.ConstraintFileURL.Replace("{VERSION}", NormalizeVersion(idfVersion)));
				constraintsFile = Path.Combine(this.parent.EffectiveBaseDirectory, constraintsName);
				envName = PythonEnvName(idfVersion, python.Version);
				// ToolRoot and Version read envRoot and envName, so both must be set before this
				// line.
				envPath = Path.Combine(ToolRoot, Version);

				if (File.Exists(Path.Combine(envPath, "Scripts/python.exe")) && File.Exists(constraintsFile))
					existingPath = envPath;
			}

			public RepoRef Identity => new RepoRef(PythonEnvDirName, "Python Environments");

			public IInstallable[] Installs => new IInstallable[] { this };

			public string ToolRoot => envRoot;

			public string Version => envName;

			public string InstallPath => existingPath;

			public Asset GetAsset()
			{
				var env = new ModifiedEnvirionment();
				env.Set("PYTHONUNBUFFERED", "1");
				env.Set("PATH", "%PATH%;" + python.InstallPath);
				env.Set("IDF_PYTHON_ENV_PATH", envPath);
				env.Set("IDF_TOOLS_PATH", parent.EffectiveBaseDirectory);

				// The interpreter is taken from the idf-python install folder, and the environment
				// is created by the checkout's idf_tools.py install-python-env.
				string pythonExe = Path.Combine(python.InstallPath, "python.exe");
				string root = idfPath;
				string toolsScript = Path.Combine(root, "tools/idf_tools.py");
				// An ADF root keeps idf_tools.py under esp-idf, so the nested script is tried
				// before failing.
				if (!File.Exists(toolsScript))
				{
					string nestedScript = Path.Combine(root, "esp-idf/tools/idf_tools.py");
					if (File.Exists(nestedScript))
						toolsScript = nestedScript;
				}

				if (!File.Exists(toolsScript))
					throw new Exception("Missing " + toolsScript);

				var cmd = new LaunchSpec("\"" + pythonExe + "\" \"" + toolsScript + "\" install-python-env", new DocumentPath(envPath, null, default(bool?)), env);
				var task = new PythonEnvInitTask(new ExtractorDirectory(parent.GuiContext.ExtractorDirectory), "Initializing Python environment", cmd)
				{
					ProgressWeight = PythonEnvProgressWeight
				};
				task.ToolStarted += OnToolStarted;
				return task;
			}

			/// <summary>
			/// Both versions are normalized first: ("v5.1.2", "3.11.4") gives "idf5.1_py3.11_env".
			/// </summary>
			public static string PythonEnvName(string idfVersion, string pythonVersion)
			{
				idfVersion = NormalizeVersion(idfVersion);
				pythonVersion = NormalizeVersion(pythonVersion);
				return "idf" + idfVersion + "_py" + pythonVersion + "_env";
			}

			/// <summary>
			/// envPath is also the folder given to the LaunchSpec, so it is created when the tool
			/// starts.
			/// </summary>
			private void OnToolStarted(object sender, EventArgs args)
			{
				Directory.CreateDirectory(envPath);
			}
		}

		/// <summary>
		/// The SVD files, cloned from the rules' SVDRepositoryURL into &lt;data
		/// dir&gt;/tools/esp32-svd. They count as installed when its svd subfolder exists, and are
		/// reported as version "master".
		/// </summary>
		public class SvdItem : BuildToolItem, IInstallable
		{
			private EspIdfLocations parent;
			private readonly string svdRoot;
			private readonly string branch;
			private readonly string existingPath;

			public SvdItem(EspIdfLocations parent)
			{
				this.parent = parent;
				svdRoot = Path.Combine(this.parent.EffectiveBaseDirectory, Path.Combine(ToolsDirName, SvdDirName));
				branch = "master";
				if (Directory.Exists(ToolRoot + "/svd"))
					existingPath = ToolRoot;
			}

			public RepoRef Identity => new RepoRef(SvdDirName, "SVD Files");

			public IInstallable[] Installs => new IInstallable[] { this };

			public string ToolRoot => svdRoot;

			public string Version => branch;

			public string InstallPath => existingPath;

			public Asset GetAsset()
			{
				return new SvdFetchAction("Fetching SVD files...", FetchSvdFiles);
			}

			private void FetchSvdFiles(ProgressContext progress)
			{
				// Uses CreateGitCommand, so on the primary platform this throws when the idf-git
				// install is missing.
				parent.CreateGitCommand().Clone(parent.Rules.Value.SVDRepositoryURL, ToolRoot, null, false).Execute(progress);
			}
		}
	}
}
