/*
 * Builds a ParsedVitisWorkspace by looking at each immediate subdirectory of a workspace folder
 * and reading it as a system project (.sprj), an application (.prj) or a platform (.spr). A scan
 * can run on the caller's thread through Scan, or on a worker thread through Start, in which case
 * the result or exception goes to the Completed handlers. Applications load platform metadata
 * through a per-instance cache, m_Platforms. After all directories are read, that cache is
 * published as ExternalPlatforms and used to repair system projects whose platform file is
 * missing. Platform domains are matched to BSP directories, whose Makefiles supply libraries,
 * include directories and macros.
 */
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// Each instance owns one worker thread and one platform cache. Scan and Start both read into that
/// same cache.
/// </summary>
class VitisWorkspaceScanner : IDisposable
{
	private readonly string m_WorkspaceDirectory;
	private readonly BuildEnvironment2 m_ProgressReporter;
	/// <summary>
	/// Optional filter that picks the active system and app configurations. When it is null, the
	/// first configuration is used instead.
	/// </summary>
	private readonly IBuildConfigurationSource m_ConfigurationFilter;
	private readonly ILineSink m_Logger;
	/// <summary>
	/// Set by Dispose before it waits for the worker thread.
	/// </summary>
	private readonly ManualResetEvent m_CancellationEvent = new ManualResetEvent(false);

	private Thread m_WorkerThread;
	private Action<ParsedVitisWorkspace, Exception> m_ScanCompleted;
	/// <summary>
	/// Parsed platform metadata, keyed by the exact path string passed to LoadSPRMetadata. Only
	/// successful parses are stored here.
	/// </summary>
	private readonly Dictionary<string, ParsedVitisWorkspace.ParsedExternalPlatform> m_Platforms = new Dictionary<string, ParsedVitisWorkspace.ParsedExternalPlatform>();

	public VitisWorkspaceScanner(string workspaceDirectory, BuildEnvironment2 progressReporter, ILineSink logger, IBuildConfigurationSource filter)
	{
		m_WorkspaceDirectory = workspaceDirectory;
		m_ProgressReporter = progressReporter;
		m_Logger = logger;
		m_ConfigurationFilter = filter;

		// The thread is only created here. Nothing runs until Start is called, and a Thread can be
		// started only once.
		m_WorkerThread = new Thread(DoParseVitisWorkspace);
	}

	public void Start()
	{
		m_WorkerThread.Start();
	}

	/// <summary>
	/// Sends the message to both sinks. Either sink may be null.
	/// </summary>
	private void Log(string msg)
	{
		m_ProgressReporter?.WriteLine(msg, false);
		m_Logger?.WriteMessage(msg);
	}

	private void LogException(string prefix, Exception ex)
	{
		m_ProgressReporter?.ReportException(ex, prefix, false);
		m_Logger?.WriteMessage(prefix + ": " + ex.Message);
	}

	/// <summary>
	/// Entry point of the worker thread. Handlers run on this thread and get either the workspace
	/// with a null exception, or null with the exception from the scan. Handlers added after the
	/// scan finishes never get the result.
	/// </summary>
	void DoParseVitisWorkspace()
	{
		try
		{
			var workspace = InternalParseVitisWorkspace();
			m_ScanCompleted?.Invoke(workspace, null);
		}
		catch (Exception ex)
		{
			m_ScanCompleted?.Invoke(null, ex);
		}
	}

	public void Dispose()
	{
		// Signals the event, then blocks until the worker thread has exited.
		m_CancellationEvent.Set();
		m_WorkerThread.Join();
	}

	/// <summary>
	/// Lock-free add and remove. Each loop reads the current delegate, combines or removes the
	/// handler, and stores the new delegate only if the field still holds what was read. If another
	/// thread changed it in between, the loop retries.
	/// </summary>
	public event Action<ParsedVitisWorkspace, Exception> Completed
	{
		add
		{
			Action<ParsedVitisWorkspace, Exception> initial, current;
			do
			{
				initial = m_ScanCompleted;
				current = (Action<ParsedVitisWorkspace, Exception>)Delegate.Combine(initial, value);

			} while (Interlocked.CompareExchange(ref m_ScanCompleted, current, initial) != initial);
		}

		remove
		{
			Action<ParsedVitisWorkspace, Exception> initial, current;
			do
			{
				initial = m_ScanCompleted;
				current = (Action<ParsedVitisWorkspace, Exception>)Delegate.Remove(initial, value);

			} while (Interlocked.CompareExchange(ref m_ScanCompleted, current, initial) != initial);
		}
	}


	/// <summary>
	/// Runs the whole scan on the calling thread. Platforms cached by an earlier scan on this
	/// instance are reused and appear again in ExternalPlatforms.
	/// </summary>
	public ParsedVitisWorkspace Scan()
	{
		return InternalParseVitisWorkspace();
	}

	/// <summary>
	/// A missing workspace directory throws. A failure inside one subdirectory is logged and that
	/// subdirectory is skipped, so one broken project does not end the scan.
	/// </summary>
	ParsedVitisWorkspace InternalParseVitisWorkspace()
	{
		Log($"Scanning {m_WorkspaceDirectory}...");
		if (!Directory.Exists(m_WorkspaceDirectory))
			throw new DirectoryNotFoundException(m_WorkspaceDirectory + " does not exist");

		var start = DateTime.Now;
		var workspace = new ParsedVitisWorkspace { FullPath = m_WorkspaceDirectory };
		foreach (var directory in Directory.GetDirectories(m_WorkspaceDirectory))
		{
			Log($"Checking {directory}...");

			try
			{
				// The order of the checks matters: a folder with a .sprj is always a system, even
				// if it also has a .prj. Platforms are looked up as "platform.spr" before any
				// other single *.spr file.
				if (TryFindVitisObject(directory, ".sprj", out var targetFile))
					workspace.Systems.Add(ParseSystemProject(targetFile));
				else if (TryFindVitisObject(directory, ".prj", out targetFile))
					workspace.Apps.Add(ParseApp(targetFile, workspace));
				else if (TryFindVitisObject(directory, ".spr", out targetFile, "platform"))
					workspace.Platforms.Add(ParsePlatform(targetFile));
			}
			catch (Exception ex)
			{
				LogException("Failed to parse " + directory, ex);
			}
		}
		// This must come after the directory loop, because parsing applications is what fills
		// m_Platforms.
		workspace.ExternalPlatforms = m_Platforms.Values.ToList();

		foreach (var sys in workspace.Systems)
		{
			try
			{
				// If a system's platform file no longer exists, it is replaced by the first cached
				// platform whose metadata file has the same file name (case-insensitive) and whose
				// full path exists. Example: a missing "C:\old\a.plat" is replaced by a cached
				// "D:\ws\p\a.plat" if that file exists.
				if (sys.PlatformFile != null && !File.Exists(sys.PlatformFile))
					foreach (var entry in m_Platforms)
						if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(entry.Key), Path.GetFileName(sys.PlatformFile)) == 0 && entry.Value.PlatformFile != null)
						{
							var newFile = Path.GetFullPath(entry.Value.PlatformFile);
							if (File.Exists(newFile))
							{
								Log(sys.Name + ": substituting " + sys.PlatformFile + " => " + newFile);
								sys.PlatformFile = newFile;
								break;
							}
						}
			}
			catch
			{
			}
		}

		var elapsed = DateTime.Now - start;

		var msg = $"Successfully parsed Vitis workspace with {workspace.Apps.Count} apps, {workspace.Systems.Count} systems and {workspace.Libraries.Count} libraries and {workspace.Platforms.Count} platforms in {elapsed.TotalMilliseconds:f0} milliseconds.";
		Log(msg);

		return workspace;
	}

	/// <summary>
	/// Reads the name, platform and sysConfig attributes of the root element. Each configuration
	/// element becomes one ParsedSystemConfiguration, with app-to-domain mappings taken from
	/// configBuildOptions/applications.
	/// </summary>
	private ParsedVitisWorkspace.ParsedSystem ParseSystemProject(string projectFile)
	{
		var doc = new XmlDocument();
		doc.Load(projectFile);
		var sysProject = new ParsedVitisWorkspace.ParsedSystem
		{
			ProjectFile = projectFile,
			Name = doc.DocumentElement.GetAttribute("name"),
			PlatformFile = doc.DocumentElement.GetAttribute("platform"),
			SysConfig = doc.DocumentElement.GetAttribute("sysConfig"),
		};

		foreach (var config in doc.DocumentElement.SelectElements("configuration"))
		{
			var parsed = new ParsedVitisWorkspace.ParsedSystemConfiguration { Name = config.GetAttribute("name") };
			foreach (var app in config.SelectElements("configBuildOptions/applications"))
				parsed.AppMappings.Add(new ParsedVitisWorkspace.ParsedApplicationMapping
				{
					AppName = app.GetAttribute("name"),
					AppConfig = app.GetAttribute("appBuildConfig"),
					DomainName = app.GetAttribute("domainName")
				});

			sysProject.Configurations.Add(parsed);
		}

		// The active configuration is the first one the filter accepts, otherwise the first one,
		// otherwise null when there are none.
		sysProject.ActiveConfiguration = sysProject.Configurations.FirstOrDefault(IsSystemConfigurationActive) ?? sysProject.Configurations.FirstOrDefault();
		return sysProject;

	}

	/// <summary>
	/// Returns the cached result for the same path string. If parsing fails, the error is logged,
	/// null is returned and nothing is cached, so every app that names this file tries again.
	/// </summary>
	ParsedVitisWorkspace.ParsedExternalPlatform LoadSPRMetadata(string metadataFile)
	{
		if (metadataFile == null)
			return null;

		if (m_Platforms.TryGetValue(metadataFile, out var parsed))
			return parsed;

		try
		{
			var doc = new XmlDocument();
			doc.Load(metadataFile);

			var nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("sdx", "http://www.xilinx.com/sdx");

			parsed = new ParsedVitisWorkspace.ParsedExternalPlatform { PlatformFile = metadataFile };
			foreach (var rule in doc.SelectNodes("sdx:platform/sdx:softwarePlatforms/sdx:softwarePlatform", nsmgr).OfType<XmlElement>())
			{
				var path = rule.GetAttribute("sdx:path");
				var name = rule.GetAttribute("sdx:name");
				if (path != null && name != null)
				{
					// Each software entry is resolved as metadata directory + path + name. An
					// entry whose file has no systemConfigurations element gives null and is
					// dropped.
					var parsedSPR = ParseSingleSPR(NativePath.CombineAll(new string[] { Path.GetDirectoryName(metadataFile), path, name }));
					if (parsedSPR != null)
						parsed.SoftwareConfigurations.Add(parsedSPR);
				}
			}

			foreach (var rule in doc.SelectNodes("sdx:platform/sdx:hardwarePlatforms/sdx:hardwarePlatform", nsmgr).OfType<XmlElement>())
			{
				var path = rule.GetAttribute("sdx:path");
				var name = rule.GetAttribute("sdx:name");
				if (path != null && name != null)
					parsed.HardwareConfigurations.Add(ParseSingleXSA(NativePath.CombineAll(new string[] { Path.GetDirectoryName(metadataFile), path, name })));
			}

			m_Platforms[metadataFile] = parsed;

			return parsed;
		}
		catch (Exception ex)
		{
			LogException("failed to parse " + metadataFile, ex);
			return null;
		}
	}


	/// <summary>
	/// Returns null when the file has no sdx:platform/sdx:systemConfigurations element. Load errors
	/// propagate, which makes LoadSPRMetadata discard the whole platform.
	/// </summary>
	private ParsedVitisWorkspace.SoftwareConfiguration ParseSingleSPR(string fileName)
	{
		var doc = new XmlDocument();
		doc.Load(fileName);
		var nsmgr = new XmlNamespaceManager(doc.NameTable);
		nsmgr.AddNamespace("sdx", "http://www.xilinx.com/sdx");
		var root = doc.SelectSingleNode("sdx:platform/sdx:systemConfigurations", nsmgr) as XmlElement;
		if (root == null)
			return null;

		return new ParsedVitisWorkspace.SoftwareConfiguration
		{
			BaseDirectory = Path.GetDirectoryName(fileName),
			DefaultConfiguration = root.GetAttribute("sdx:defaultConfiguration"),
			Configurations = root.SelectElementsNs("sdx:configuration", nsmgr).ArraySelect(config => new ParsedVitisWorkspace.SystemConfiguration
			{
				Name = config.GetAttribute("sdx:name"),
				DefaultProcessorGroup = config.GetAttribute("sdx:defaultProcessorGroup"),
				ProcessorGroups = config.SelectElementsNs("sdx:processorGroup", nsmgr).ArraySelect(cpu => new ParsedVitisWorkspace.ExternalProcessorGroup
				{
					Name = cpu.GetAttribute("sdx:name"),
					CPUInstance = cpu.GetAttribute("sdx:cpuInstance"),
					CPUType = cpu.GetAttribute("sdx:cpuType"),
					OSes = cpu.SelectElementsNs("sdx:os", nsmgr).ArraySelect(os => new ParsedVitisWorkspace.ExternalOS
					{
						Name = os.GetAttribute("sdx:name"),
						IncludePaths = os.GetAttribute("sdx:bspIncludePaths")?.Split(';')
					})
				})
			})
		};
	}

	ParsedVitisWorkspace.HardwareConfiguration ParseSingleXSA(string fileName)
	{
		return new ParsedVitisWorkspace.HardwareConfiguration()
		{
			XSAFile = fileName
		};
	}

	/// <summary>
	/// With no filter this always returns false, so callers fall back to the first configuration.
	/// </summary>
	bool IsSystemConfigurationActive(ParsedVitisWorkspace.ParsedSystemConfiguration config)
	{
		return m_ConfigurationFilter?.MatchesSystemConfiguration(config) ?? false;
	}

	bool IsAppConfigurationActive(ParsedVitisWorkspace.ParsedAppConfiguration config)
	{
		return m_ConfigurationFilter?.MatchesAppConfiguration(config) ?? false;
	}

	/// <summary>
	/// Throws if the project has no src folder; the directory loop logs this and skips the app. A
	/// missing or broken .cproject only logs an error, and the app is still returned with whatever
	/// configurations were read before the failure.
	/// </summary>
	private ParsedVitisWorkspace.ParsedApp ParseApp(string projectFile, ParsedVitisWorkspace ws)
	{
		var doc = new XmlDocument();
		Log($"Parsing {projectFile}...");
		doc.Load(projectFile);
		var directory = Path.GetDirectoryName(projectFile);

		var app = new ParsedVitisWorkspace.ParsedApp()
		{
			ProjectFile = projectFile,
			Name = doc.DocumentElement.GetAttribute("name"),
			CPU = doc.DocumentElement.GetAttribute("cpu"),
			System = doc.DocumentElement.GetAttribute("systemProject"),
			CPUInstance = doc.DocumentElement.GetAttribute("cpuInstance"),
			OS = doc.DocumentElement.GetAttribute("os"),
			IsLibrary = doc.DocumentElement.GetAttribute("isStaticLib")?.ToLower() == @"true",
			BaseDirectory = directory,
			SourceDirectory = Path.Combine(directory, "src"),
			ContainingWorkspace = ws
		};

		if (!Directory.Exists(app.SourceDirectory))
			throw new Exception("Missing " + app.SourceDirectory);

		ParseTarget(app);
		// Collects every .ld file anywhere under the project folder. No file is treated as a
		// header here.
		ParseFolderSnapshot(Path.GetFullPath(app.BaseDirectory), out app.AllLinkerScripts, out _,  null, s => s.EndsWith(".ld", StringComparison.InvariantCultureIgnoreCase), s=>false);

		var platformName = doc.DocumentElement.GetAttribute("platform");
		var location = doc.DocumentElement.GetAttribute("location");

		// A rooted platform path is first made relative to the location attribute with
		// NativePath.GetRelativePath2. Rooted or not, it is then combined with the project
		// directory.
		if (platformName != null && location != null)
		{
			if (NativePath.IsPathRootedOrThrow(platformName))
				platformName = NativePath.GetRelativePath2(location, platformName, false);

			platformName = Path.Combine(Path.GetDirectoryName(projectFile), platformName);
		}

		app.Platform = Path.GetFullPath(platformName);

		// The metadata is looked up under the path before GetFullPath, so the cache key is that
		// unnormalized string.
		var parsedMetadata = LoadSPRMetadata(platformName);
		// The expander is built after the metadata is loaded, because its value for
		// resolvePlatformFile comes from that metadata.
		var ctx = new MacroExpander(m_WorkspaceDirectory, app, parsedMetadata);

		app.LoadOutOfTreeSources();

		try
		{
			var cProjectFileName = Path.Combine(Path.GetDirectoryName(projectFile), ".cproject");
			if (!File.Exists(cProjectFileName))
				throw new FileNotFoundException("Missing " + cProjectFileName);

			doc.Load(cProjectFileName);
			// Each cconfiguration under the CDT settings storage module becomes one
			// ParsedAppConfiguration.
			foreach (var moduleConfig in doc.DocumentElement.SelectElements("storageModule[@moduleId='org.eclipse.cdt.core.settings']/cconfiguration"))
			{
				// The sets remove duplicate raw values across options. Expansion happens later, so
				// two different raw values that expand to the same text both stay.
				var includeDirs = new HashSet<string>();
				var defines = new HashSet<string>();

				var buildSystem = moduleConfig.SelectElement("storageModule[@moduleId='cdtBuildSystem']/configuration");

				// The buildPath of the root folder's builder may be absent. ExpandQuoted then
				// gives null.
				var buildPathAttribute = buildSystem.SelectSingleNode("folderInfo[@name='/']/toolChain/builder/@buildPath") as XmlAttribute;
				var parsedConfig = new ParsedVitisWorkspace.ParsedAppConfiguration
				{
					OutputName = (ctx.Expand(buildSystem.GetAttribute("artifactName")) + "." + ctx.Expand(buildSystem.GetAttribute("artifactExtension"))).TrimEnd('.'),
					Class = ctx.Expand(buildSystem.GetAttribute("parent")),
					Name = ctx.Expand(buildSystem.GetAttribute("name")),
					BuildSubdirectory = ctx.ExpandQuoted(buildPathAttribute?.Value)
				};

				// The .// search reaches options at any depth, so options from every tool in the
				// configuration are read.
				foreach (XmlElement option in buildSystem.SelectElements(".//option"))
				{
					var super = option.GetAttribute("superClass");

					if (super == "xilinx.gnu.compiler.inferred.swplatform.includes" || super == "xilinx.gnu.compiler.dircategory.includes")
						foreach (XmlElement v in option.SelectElements("listOptionValue"))
						{
							var val = v.GetAttribute("value");
							if (val != null)
								includeDirs.Add(val);
						}
					else if (super == "xilinx.gnu.compiler.symbols.defined")
						foreach (XmlElement v in option.SelectElements("listOptionValue"))
						{
							var val = v.GetAttribute("value");
							if (val != null)
								defines.Add(val);
						}
					else if (super == "xilinx.gnu.c.linker.option.lscript")
					{
						var val = option.GetAttribute("value");
						if (val != null)
							parsedConfig.LinkerScript = ctx.Expand(val);
					}
				}

				parsedConfig.IncludeDirectories = includeDirs.Select(ctx.ExpandQuoted).ToList();
				parsedConfig.PreprocessorMacros = defines.Select(ctx.Expand).ToList();
				app.Configurations.Add(parsedConfig);
			}
		}
		catch (Exception ex)
		{
			LogException("failed to parse .cproject file", ex);
		}

		app.ActiveConfiguration = app.Configurations.FirstOrDefault(IsAppConfigurationActive) ?? app.Configurations.FirstOrDefault();
		return app;
	}

	/// <summary>
	/// Reads the .spr file as JSON. Each domain of each system becomes a Domain, and the domains
	/// are grouped by CPU name.
	/// </summary>
	private ParsedVitisWorkspace.ParsedPlatform ParsePlatform(string fileName)
	{
		var directory = Path.GetDirectoryName(fileName);
		Log($"Parsing {fileName}...");
	
		var platformdef = JsonSerialization.Deserialize<VitisPlatformDefinition>(JsonReader.ParseDocument(File.ReadAllText(fileName)), false);

		Log($"Loaded the {platformdef?.platformName} with {platformdef?.systems?.Length} system definitions");
		var platform = new ParsedVitisWorkspace.ParsedPlatform
		{
			Name = platformdef.platformName,
			DeviceType = platformdef.deviceType,
			PlatformFile = fileName,
		};

		if (platformdef.platIntHandOff != null)
		{
			// "<platformDir>" in the hand-off path is replaced by the folder of the .spr file.
			// XSAFile is set only if the result exists, and errors from that check are ignored.
			var xsa = platformdef.platIntHandOff.Replace("<platformDir>", directory);
			try
			{
				if(File.Exists(xsa))
					platform.XSAFile = xsa;
			}
			catch
			{
			}
		}

		var groups = new Dictionary<string, ParsedVitisWorkspace.DomainGroup>();

		foreach (var system in platformdef.systems.EnsureNotNull())
		foreach (var domain in system.domains.EnsureNotNull())
		{
			Log("Analyzing the " + domain.domainName + " domain...");

			var entry = new ParsedVitisWorkspace.Domain
			{
				Name = domain.domainName,
				CPUName = domain.processors,
				OS = domain.os,
				Type = domain.domType,
				Architecture = domain.arch,
			};

			// There are three outcomes. If a BSP Makefile is found, the BSP and an optional
			// built-in app are parsed. If no BSP is found but a .tcl file sits next to the .spr,
			// the domain is dropped. Otherwise the domain is kept as a bare domain with no BSP.
			if (TryLocateRuleExecutingDirectory(directory, entry.Name, entry.CPUName, out var location))
			{
				entry.RootDirectory = location.RootDirectory;
				entry.BSP = ParseBSP(location.MakefilePath);
				// A Makefile in the domain root, not in the BSP folder, is read as a special app.
				// The BSP folder is passed as the directory to skip during its source scan.
				var lastMakefile = Path.Combine(entry.RootDirectory, "Makefile");
				if (File.Exists(lastMakefile))
					entry.BuiltInApp = ParseSpecialAppMakefile(lastMakefile, Path.GetFullPath(location.BspDirectory) + "\\");
			}
			else if (File.Exists(Path.ChangeExtension(fileName, "tcl")))
			{
				Log(@"Could not locate a BSP makefile for " + directory + @"\[" + entry.CPUName + @"]\" + entry.Name);
				continue;
			}
			else
				Log(directory + " is empty. Importing the platform as a bare platform.");

			// A null CPU name is grouped under "". The first domain seen for a CPU creates that
			// CPU's group.
			groups.GetOrInsert(entry.CPUName ?? "", _ => new ParsedVitisWorkspace.DomainGroup{ CPUName = _}).Domains.Add(entry);
		}
		platform.DomainGroups = groups.Values.ToArray();
		return platform;
	}

	ParsedVitisWorkspace.SpecialApp ParseSpecialAppMakefile(string makefile, string root)
	{
		var dir = Path.GetDirectoryName(makefile);

		var parsed = new ParsedVitisWorkspace.SpecialApp
		{
			Name = Path.GetFileName(dir),
			BaseDirectory = dir,
		};

		// Scans the app folder for sources and headers, skipping paths under root.
		ParseTarget(parsed, root);

		// Include directories and macros are taken from all five variables. The returned
		// dictionary also gives EXEC and LSCRIPT.
		var raw = ParseMakefile(parsed, makefile, "INCLUDES", "INCLUDEPATH", "CFLAGS", "CC_FLAGS", "BSP_FLAGS");
		parsed.OutputName = raw.GetOrDefault("EXEC");
		var lscript = raw.GetOrDefault("LSCRIPT");
		// Only a "-T" prefixed value is used. For example "-Tlscript.ld" becomes "lscript.ld", and
		// any other form leaves RawLinkerScript unset.
		if (lscript?.StartsWith("-T") == true)
			parsed.RawLinkerScript = lscript.Substring(2);

		return parsed;
	}

	/// <summary>
	/// The PROCESSOR variable names the processor subfolder. If it is missing or that folder does
	/// not exist, every subfolder of the BSP directory is tried instead.
	/// </summary>
	ParsedVitisWorkspace.BSP ParseBSP(string makefile)
	{
		Log("Parsing " + makefile + "...");
		var raw = MakefileReader.ParseMakefile(makefile);
		string processorDirectory = raw.GetOrDefault("PROCESSOR");

		var bspDirectory = Path.GetDirectoryName(makefile);

		string[] processorDirectories;
		if (processorDirectory != null && Directory.Exists(Path.Combine(bspDirectory, processorDirectory)))
			processorDirectories = new string[] { Path.Combine(bspDirectory, processorDirectory) };
		else
			processorDirectories = Directory.GetDirectories(bspDirectory);

		var parsed = new ParsedVitisWorkspace.BSP
		{
			Root = bspDirectory,
			Processor = processorDirectory,
			ProcessorDirectories = processorDirectories.Select(ParseBSPProcessorDirectory).WhereNotNullArray(),
		};

		// The compiler name is group 1 of the first Makefile line that matches CompilerReference.
		// Later matches are ignored.
		foreach (var line in File.ReadAllLines(makefile))
		{
			var m = XilinxRules.Instance.CompilerReference.Match(line);
			if (m.Success)
			{
				parsed.CompilerExeName = m.Groups[1].Value;
				break;
			}
		}


		return parsed;
	}

	/// <summary>
	/// Returns null, which drops the folder, when it has no libsrc subfolder or when any step
	/// throws.
	/// </summary>
	ParsedVitisWorkspace.BSPProcessorDirectory ParseBSPProcessorDirectory(string path)
	{
		try
		{
			Log("Parsing " + path + "...");
			var parsed = new ParsedVitisWorkspace.BSPProcessorDirectory { Path = path };
			var includeDir = Path.Combine(path, "include");
			if (Directory.Exists(includeDir))
			{
				ParseFolderSnapshot(includeDir, out parsed.IncludeDirectory, out _, null, x => true, x=>false);
				// The count only includes files directly in include. Nine files give false and ten
				// give true; subfolders are not counted.
				parsed.IncludeDirectoryIsComplete = Directory.GetFiles(includeDir).Length >= 10;
			}

			var libraryRoot = Path.Combine(path, "libsrc");
			if (!Directory.Exists(libraryRoot))
				return null;

			foreach (var libDir in Directory.GetDirectories(libraryRoot))
			{
				Log("  Parsing " + libDir + "...");
				// A library folder counts only if it has src\Makefile; other folders are logged
				// and skipped.
				var parsedMakeFile = Path.Combine(libDir, "src\\Makefile");

				if (!File.Exists(parsedMakeFile))
				{
					Log("  Missing " + parsedMakeFile);
					continue;
				}

				var lib = new ParsedVitisWorkspace.BSPLibrary
				{
					BaseDirectory = Path.GetDirectoryName(parsedMakeFile),
					Name = Path.GetFileName(libDir)
				};

				// When the folder name matches, group 1 becomes the name and group 2 the version,
				// with underscores turned into dots, so "3_1" becomes "3.1".
				var m = XilinxRules.Instance.LibraryWithVersion.Match(lib.Name);

				if (m.Success)
				{
					lib.Name = m.Groups[1].Value;
					lib.Version = m.Groups[2].Value.Replace('_', '.');
				}

				ParseTarget(lib);
				ParseMakefile(lib, parsedMakeFile, "INCLUDES");
				parsed.Libraries.Add(lib);
			}

			return parsed;
		}
		catch (Exception ex)
		{
			LogException("Failed to parse " + path, ex);
			return null;
		}
	}

	/// <summary>
	/// Splits each listed variable on spaces and reads -I and -D in both the joined and the
	/// separate form. Example: "-I../inc -D FOO" adds include "../inc" if that folder exists
	/// relative to the Makefile, and adds macro "FOO". A "-I" or "-D" at the very end has no value
	/// and is skipped.
	/// </summary>
	Dictionary<string, string> ParseMakefile(ParsedVitisWorkspace.ParsedTarget target, string makefile, params string[] fieldsToParse)
	{
		var obj = MakefileReader.ParseMakefile(makefile);
		var dir = Path.GetDirectoryName(makefile);
		foreach (var key in fieldsToParse)
		{
			var items = (obj.GetOrDefault(key) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < items.Length; i++)
			{

				if (items[i].StartsWith("-I"))
				{
					string v;
					if (items[i].Length > 2)
						v = items[i].Substring(2).Trim();
					else
					{
						if (i >= items.Length - 1)
							continue;
						// Moves the index past the value so that the value is not read again as
						// its own token.
						v = items[i = i + 1].Trim();
					}

					try
					{
						// The path is stored as written. A rooted value is checked as-is, because
						// Path.Combine returns the second path when it is rooted. Path errors just
						// leave the directory out.
						if (Directory.Exists(Path.Combine(dir, v)))
							target.RelativeIncludeDirs.Add(v);
					}
					catch
					{
					}
				}

				if (items[i].StartsWith("-D"))
				{
					string v;
					if (items[i].Length > 2)
						v = items[i].Substring(2).Trim();
					else
					{
						if (i >= items.Length - 1)
							continue;
						v = items[i = i + 1].Trim();
					}

					target.PreprocessorMacros.Add(v);
				}

			}
		}

		return obj;
	}

	/// <summary>
	/// Creates the snapshot only on first use, so a folder with no matching files keeps a null
	/// snapshot.
	/// </summary>
	static ParsedVitisWorkspace.FolderSnapshot GetOrCreateFolderSnapshot(string directory, ref ParsedVitisWorkspace.FolderSnapshot snapshot)
	{
		return snapshot ?? (snapshot = new ParsedVitisWorkspace.FolderSnapshot { FullPath = directory });
	}

	/// <summary>
	/// Works recursively. A file that passes both filters counts only as a source. A folder gets a
	/// snapshot only if it or a descendant has a matching file. Files holds bare names, and each
	/// subfolder is a nested snapshot with its own FullPath.
	/// </summary>
	void ParseFolderSnapshot(string directory, out ParsedVitisWorkspace.FolderSnapshot sources, out ParsedVitisWorkspace.FolderSnapshot headers, string skipDir, Predicate<string> sourceFilter, Predicate<string> headerFilter)
	{
		sources = headers = null;
		foreach (var file in Directory.GetFiles(directory))
		{
			if (sourceFilter(file))
				GetOrCreateFolderSnapshot(directory, ref sources).Files.Add(Path.GetFileName(file));
			else if (headerFilter(file))
				GetOrCreateFolderSnapshot(directory, ref headers).Files.Add(Path.GetFileName(file));
		}
		foreach (var subDir in Directory.GetDirectories(directory))
		{
			//The generated library directory can be nested within the output directory
			if (skipDir != null && subDir.StartsWith(skipDir, StringComparison.InvariantCultureIgnoreCase))
				continue;
			ParseFolderSnapshot(subDir, out var cs, out var ch, skipDir, sourceFilter, headerFilter);

			if (cs != null)
				GetOrCreateFolderSnapshot(directory, ref sources).Subfolders.Add(cs);

			if (ch != null)
				GetOrCreateFolderSnapshot(directory, ref headers).Subfolders.Add(ch);
		}

	}

	/// <summary>
	/// After the scan, a null source or header snapshot is replaced by an empty one, so callers
	/// always get non-null snapshots.
	/// </summary>
	void ParseTarget(ParsedVitisWorkspace.ParsedTarget target, string skipDir = null )
	{
		ParseFolderSnapshot(Path.GetFullPath(target.BaseDirectory), out target.SourceFiles, out target.HeaderFiles, skipDir, CMakeProjectModel.IsSourceFile, CMakeProjectModel.IsHeaderFile);
		if (target.SourceFiles == null)
			target.SourceFiles = new ParsedVitisWorkspace.FolderSnapshot { FullPath = target.BaseDirectory };
		if (target.HeaderFiles == null)
			target.HeaderFiles = new ParsedVitisWorkspace.FolderSnapshot { FullPath = target.BaseDirectory };
	}

	/// <summary>
	/// Tries "bsp", then "&lt;root folder name&gt;_bsp", then the one *_bsp subfolder if it is the
	/// only one. Example: for root "C:\p\cpu0\dom" it tries "...\dom\bsp\Makefile" and then
	/// "...\dom\dom_bsp\Makefile".
	/// </summary>
	bool TryFindMakefileInSubdir(ref BspLocation vob)
	{
		vob.BspName = "bsp";
		if (File.Exists(vob.MakefilePath))
			return true;

		vob.BspName = Path.GetFileName(vob.RootDirectory) + "_bsp";
		if (File.Exists(vob.MakefilePath))
			return true;

		var subdirBSPs = Directory.GetDirectories(vob.RootDirectory, "*_bsp");
		if (subdirBSPs.Length == 1)
		{
			// GetDirectories returns a full path. Path.Combine keeps a rooted second part, so
			// BspDirectory still resolves correctly.
			vob.BspName = subdirBSPs[0];
			if (File.Exists(vob.MakefilePath))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Holds only the root folder and the BSP folder name. The two paths below are worked out from
	/// them each time they are read.
	/// </summary>
	struct BspLocation
	{
		public string RootDirectory;
		public string BspName;

		public string BspDirectory => Path.Combine(RootDirectory, BspName);
		public string MakefilePath => Path.Combine(BspDirectory, "Makefile");
	}

	/// <summary>
	/// Looks first under &lt;platform folder&gt;\&lt;cpu&gt;\&lt;domain&gt;, where a null or empty
	/// cpu becomes ".", then under &lt;platform folder&gt;\&lt;domain&gt;. On failure the location
	/// is reset to default values.
	/// </summary>
	bool TryLocateRuleExecutingDirectory(string workSpace, string domain, string cpu, out BspLocation vob)
	{
		vob = new BspLocation();
		vob.RootDirectory = NativePath.CombineAll(new string[] { workSpace, cpu.ReplaceIfNullOrEmpty("."), domain });
		if (Directory.Exists(vob.RootDirectory) && TryFindMakefileInSubdir(ref vob))
			return true;

		vob.RootDirectory = Path.Combine(workSpace, domain);
		if (Directory.Exists(vob.RootDirectory) && TryFindMakefileInSubdir(ref vob))
			return true;

		vob = new BspLocation();
		return false;
	}

	/// <summary>
	/// Example: for folder "ws\hello" and ".prj" it tries "ws\hello\hello.prj" first, then accepts
	/// a single *.prj file. Two or more matches are logged and count as not found.
	/// </summary>
	bool TryFindVitisObject(string directory, string extension, out string file, string nameWithoutExtension = null)
	{
		var expected = (nameWithoutExtension ?? Path.GetFileNameWithoutExtension(directory)) + extension;
		file = Path.Combine(directory, expected);
		if (File.Exists(file))
		{
			Log(@"Found " + file);
			return true;
		}

		var files = Directory.GetFiles(directory, @"*" + extension);
		if (files.Length == 1)
		{
			file = files[0];
			Log(@"Found " + file);
			return true;
		}
		if(files.Length > 1)
			Log(@"Found multiple matching files: " + string.Join(";", files));

		return false;
	}

	/// <summary>
	/// Resolves ${...} variables in .cproject values for one app, using the app's name and folder
	/// and the include path chosen from the platform metadata.
	/// </summary>
	class MacroExpander
	{
		ParsedVitisWorkspace.ParsedExternalPlatform metadata;
		ParsedVitisWorkspace.ParsedApp app;
		string workspace;
		VariableExpander.ExpansionSyntax parser;
		string hardwareConfigurationPath;

		public MacroExpander(string workspace, ParsedVitisWorkspace.ParsedApp app, ParsedVitisWorkspace.ParsedExternalPlatform metadata)
		{
			this.app = app;
			this.workspace = workspace;
			this.metadata = metadata;

			// The expansion syntax is "${", then one or more characters other than braces, then
			// "}".
			parser = new VariableExpander.ExpansionSyntax("${", "}", "[^\\{\\}]+");
			if (metadata != null)
			{
				// The choice is: the first software configuration; its default system
				// configuration, or else the first; the processor group named after the app's CPU,
				// or else the default group, or else the first; the OS named after the app's OS,
				// or else the first. The first BSP include path of that OS, joined to the software
				// configuration folder, is the value used for resolvePlatformFile.
				var softwareConfiguration = metadata.SoftwareConfigurations?.FirstOrDefault();
				if (softwareConfiguration != null)
				{
					var configuraiton = softwareConfiguration.Configurations?.FirstOrDefault(cfg => cfg.Name == softwareConfiguration.DefaultConfiguration) ??
										softwareConfiguration.Configurations?.FirstOrDefault();

					if (configuraiton != null)
					{
						var processorGroup = configuraiton.ProcessorGroups?.FirstOrDefault(cpu => cpu.Name == app.CPU) ??
											configuraiton.ProcessorGroups?.FirstOrDefault(cpu => cpu.Name == configuraiton.DefaultProcessorGroup) ??
											configuraiton.ProcessorGroups?.FirstOrDefault();
						if (processorGroup != null)
						{
							var os = processorGroup.OSes?.FirstOrDefault(o => o.Name == app.OS) ??
									processorGroup.OSes?.FirstOrDefault();
							if (os != null)
							{
								var path = os.IncludePaths?.FirstOrDefault();
								if (path != null)
									this.hardwareConfigurationPath = Path.Combine(softwareConfiguration.BaseDirectory, path);
							}
						}
					}
				}
			}

		}

		public string Expand(string text)
		{
			// Text without "$" is returned unchanged. Otherwise ${ProjName} is replaced directly,
			// and the remaining ${...} forms go through Evaluate.
			if (!text.Contains("$"))
				return text;
			
			text = text.Replace("${ProjName}", app.Name);
			text = VariableExpander.ReplaceMatches(text, parser, Evaluate);
			return text;

		}

		private string Evaluate(string arg)
		{
			// Example: for app "hello" in "C:\ws\hello", "workspace_loc:/hello/src" becomes
			// "C:\ws\hello/src". resolvePlatformFile gives the chosen include path, which is null
			// if none was found.
			var wsloc = "workspace_loc:/" + app.Name;
			if (arg.StartsWith(wsloc))
				return app.BaseDirectory + arg.Substring(wsloc.Length);
			else if (arg == "ProjName")
				return app.Name;
			else if (arg.StartsWith("resolvePlatformFile") && metadata != null)
				return hardwareConfigurationPath;

			return null;
		}


		/// <summary>
		/// Removes surrounding quotes before expanding. A null value passes through as null.
		/// </summary>
		public string ExpandQuoted(string text)
		{
			if (text == null)
				return null;
			return Expand(text.Trim('"'));
		}
	}
}
