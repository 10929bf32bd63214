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
