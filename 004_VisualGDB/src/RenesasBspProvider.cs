using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using BSPEngine;
using VendorSDKManager.BSPBased;

/// <summary>
/// The translator of the Renesas Smart Configurator (BspRulesProvider's one translator, ID
/// "com.dravidor.vendorbsp.renesas"): its configuration project is the .scfg file in the project
/// folder, which names the device (general/platform id), and the code it generates stands under
/// src/smc_gen beside it. The device of a project is that one MCU with the generated sources and
/// their folders as include directories.
/// </summary>
public class RenesasBspProvider : BspEngine
{
	public const string TranslatorID = "com.dravidor.vendorbsp.renesas";
	public const string GeneratedCodeSubdirectory = "src/smc_gen";
	const string BspRoot = "$$SYS:BSP_ROOT$$";

	readonly IValueHolder<ExternalBSPTranslatorRules> _Rules;
	readonly IChunkFactory _ChunkFactory;

	public RenesasBspProvider(IValueHolder<ExternalBSPTranslatorRules> rules, IChunkFactory chunkFactory)
	{
		_Rules = rules;
		_ChunkFactory = chunkFactory;
	}

	public override string ID => TranslatorID;

	/// <summary>
	/// The first .scfg file (by name) at the top of the directory; a folder without one does not
	/// match at all.
	/// </summary>
	public override ProjectMatchResult AnalyzeImportableDirectory(string directory)
	{
		string file = null;
		if (directory != null && Directory.Exists(directory))
			file = Directory.GetFiles(directory, "*.scfg").OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase).FirstOrDefault();
		return new ProjectMatchResult { ProjectFile = file, SampleMatch = file == null ? 0 : 100 };
	}

	/// <summary>
	/// The device that the .scfg file names, with the generated C/assembler sources and headers of
	/// src/smc_gen (paths under the BSP root, which is the folder of the .scfg file).
	/// </summary>
	public override MCU LoadMCU(FilePathInfo location)
	{
		if (location.FilePath == null)
			throw new ArgumentException("No smart configurator project given");

		var doc = new XmlDocument();
		doc.Load(location.FilePath);
		string device = (doc.SelectSingleNode("//general/platform/@id") ?? doc.SelectSingleNode("//platform/@id"))?.Value;
		if (string.IsNullOrEmpty(device))
			throw new Exception(location.FilePath + " does not name a device");

		var sources = new List<string>();
		var headers = new List<string>();
		var includeDirs = new List<string>();
		string root = location.Directory;
		string generated = Path.Combine(root, GeneratedCodeSubdirectory.Replace('/', Path.DirectorySeparatorChar));
		if (Directory.Exists(generated))
		{
			foreach (var file in Directory.GetFiles(generated, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase))
			{
				string ext = Path.GetExtension(file).ToLowerInvariant();
				string rel = BspRoot + "/" + file.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
				if (ext == ".h")
				{
					headers.Add(rel);
					string dir = rel.Substring(0, rel.LastIndexOf('/'));
					if (!includeDirs.Contains(dir))
						includeDirs.Add(dir);
				}
				else if (ext == ".c" || ext == ".s" || ext == ".asm" || ext == ".src")
					sources.Add(rel);
			}
		}

		return new MCU
		{
			ID = device,
			UserFriendlyName = device,
			AdditionalSourceFiles = sources.ToArray(),
			AdditionalHeaderFiles = headers.ToArray(),
			CompilationFlags = new ToolFlags { IncludeDirectories = includeDirs.ToArray() },
		};
	}

	/// <summary>
	/// BSP.cmake sets the core variables of the device (BspFlagsBuilder.BuildCoreSettings) with the
	/// BSP root replaced by the folder of the .scfg file.
	/// </summary>
	public override TranslationResult Translate(FilePathInfo location)
	{
		var mcu = LoadMCU(location);
		string root = location.Directory.Replace('\\', '/');
		var writer = new CMakeWriter();
		foreach (var kv in BspFlagsBuilder.BuildCoreSettings(mcu))
			writer.WriteSetCommand(kv.Key, kv.Value?.Select(v => v?.Replace(BspRoot, root)).ToArray());
		return new TranslationResult { CMakeContents = writer.GetScript() };
	}

	/// <summary>
	/// The generated BSP.cmake carries everything; the version adds no cache variables.
	/// </summary>
	public override IEnumerable<KeyValuePair<string, string>> TranslateDefines(string version)
	{
		return Enumerable.Empty<KeyValuePair<string, string>>();
	}

	/// <summary>
	/// The full ID of the one property of a new configuration project: the device (the part
	/// number that the .scfg file names).
	/// </summary>
	public const string DevicePropertyID = TranslatorID + ".device";

	ConfiguratorDefaults _Defaults;

	public override ConfiguratorDefaults Defaults => _Defaults ?? (_Defaults = new ConfiguratorDefaults(_ChunkFactory.CreateChunk<ConfiguratorDefaults.StoredValues>()));

	/// <summary>
	/// The Smart Configurator is the program that opens .scfg files: without one, no configuration
	/// project can be generated (or updated later).
	/// </summary>
	static bool IsConfiguratorInstalled()
	{
		using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(".scfg"))
			return key != null;
	}

	/// <summary>
	/// The device to make the project for (by default the one remembered from the last project);
	/// a missing Smart Configurator is reported as the tool to repair.
	/// </summary>
	public override ConfiguratorQueryResult QueryConfigurator(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain, Dictionary<string, string> values, BuildEnvironment2 log)
	{
		var properties = new PropertyList();
		properties.PropertyGroups.Add(new PropertyGroup
		{
			Name = "Smart Configurator",
			UniqueID = TranslatorID + ".",
			Properties = new List<PropertyEntry> { new PropertyEntry.String { Name = "Device", UniqueID = "device", Description = "The part number of the device that the configuration project is made for" } }
		});

		var result = new ConfiguratorQueryResult
		{
			Properties = properties,
			Values = (values ?? Defaults.Values).Where(kv => kv.Key.StartsWith(TranslatorID + ".")).ToDictionary(kv => kv.Key, kv => kv.Value),
		};

		if (IsConfiguratorInstalled())
			result.Status = new StatusReport(MeldeTia.StatusReportType.Checkmark, "The Smart Configurator is installed.");
		else
		{
			const string message = "The Renesas Smart Configurator is not installed (no program opens .scfg files).";
			result.Status = new StatusReport(MeldeTia.StatusReportType.Error, message);
			result.MissingTool = new VisualGDB.GUI.Portable.Embedded.Dialogs.BSPTranslatorModel.ToolError(message, "renesas", null);
		}

		log?.WriteLine(result.Status.Text, result.MissingTool != null);
		return result;
	}

	/// <summary>
	/// Writes &lt;project name&gt;.scfg for the chosen device into the project directory (an
	/// existing one is kept) and opens it in the Smart Configurator, waiting until the user has
	/// generated the code and closed it.
	/// </summary>
	public override ProjectMatchResult GenerateProject(Dravidor.GUI.Portable.Services.PortableGUIService gui, NamedOptionSet options)
	{
		string directory = options.Label, name = options.Location;
		string device = null;
		options.Properties?.TryGetValue(DevicePropertyID, out device);
		if (string.IsNullOrEmpty(device))
			throw new Exception("Please specify the device for the Smart Configurator project");

		string file = Path.Combine(directory, name + ".scfg");
		if (!File.Exists(file))
		{
			var doc = new XmlDocument();
			var root = doc.AppendChild(doc.CreateElement("smc"));
			var general = root.AppendChild(doc.CreateElement("general"));
			var platform = (XmlElement)general.AppendChild(doc.CreateElement("platform"));
			platform.SetAttribute("id", device);
			doc.Save(file);
		}

		gui.MessageBoxes.Show("The Smart Configurator will now open " + Path.GetFileName(file) + ". Please generate the code there and close it to continue.", Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Info);
		using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }))
		{
			if (process != null)
				AppHost.RunWithProgress(process.WaitForExit, "Smart Configurator", "Waiting for the Smart Configurator to close...", false, null);
		}

		return AnalyzeImportableDirectory(directory);
	}

	/// <summary>
	/// Interactively, the .scfg file is opened in the program it belongs to (the Smart
	/// Configurator) and the task waits until the user closes it; a project without its .scfg file
	/// has nothing to update.
	/// </summary>
	public override IEnumerable<BspUpdateTask> GetUpdateTasks(System.Windows.Forms.IWin32Window owner, BspUpdateContext context, BspUpdateMode mode, BuildEnvironment2 log)
	{
		string file = context.VendorProject.FilePath;
		if (mode != BspUpdateMode.Interactive || file == null || !File.Exists(file))
			yield break;

		yield return new BspUpdateTask
		{
			Action = () =>
			{
				log.WriteLine("Opening " + file + " in the Smart Configurator...", false);
				using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }))
				{
					if (process != null)
						AppHost.RunWithProgress(process.WaitForExit, "Smart Configurator", "Waiting for the Smart Configurator to close...", false, null);
				}
				log.WriteLine("The Smart Configurator has closed.", false);
			}
		};
	}
}
