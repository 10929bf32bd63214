using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using Dravidor.GUI.Portable.Services;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Builder;
using VisualGDB.Interfaces;
using VisualGDBProjectHelpers;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;

namespace VisualGDB.MSBuild
{
	/// <summary>
	/// Build steps that the MSBuild tasks (part 013) and the command-line program share. An
	/// instance serves one task of one project: it reads the project's settings file, maps the
	/// paths the tools print to local paths, and sends the tools' output, parsed into errors and
	/// warnings, to the task's log.
	/// </summary>
	public class BuildHelper : IDisposable
	{
		/// <summary>
		/// A failure whose message says all there is to say; the tasks log only the message.
		/// </summary>
		public class BuildFailedException : Exception
		{
			public BuildFailedException(string message)
				: base(message)
			{
			}
		}

		readonly ISimpleFormattedBuildLogLineSink _Sink;
		readonly IBuildEvents _AdvancedLog;
		readonly BuildLogParser _Parser;
		readonly VisualGDBProjectSettings2 _Settings;
		/// <summary>
		/// What InitializeBuiltProjectContext recorded about the build; null where a task runs
		/// outside a build (IntelliSense command lines).
		/// </summary>
		readonly IDELevelProjectInfoForBuilding _ProjectInfo;

		/// <summary>
		/// Reads the settings file; a missing or unreadable file throws. Lines from the tools go to
		/// the sink, and also to the advanced build log when one is given.
		/// </summary>
		public BuildHelper(string settingsFile, string projectName, IDELevelProjectInfoForBuilding projectInfo, ISimpleFormattedBuildLogLineSink sink, MSBuildActionType actionType = MSBuildActionType.Default, IBuildEvents advancedLog = null)
		{
			_ProjectInfo = projectInfo;
			_Sink = sink;
			_AdvancedLog = advancedLog;

			if (string.IsNullOrEmpty(settingsFile) || !File.Exists(settingsFile))
				throw new BuildFailedException("Missing project settings file: " + settingsFile);
			_Settings = VisualGDBProjectSettings2.Load(settingsFile);

			var context = new BuildLogContext(actionType == MSBuildActionType.Build ? AdvancedBuildLogSinkRequestType.Build : AdvancedBuildLogSinkRequestType.Auxiliary,
				ChannelOptions2.None, projectName, settingsFile, null, _Settings.BuildMessageTemplateFile);
			_Parser = new BuildLogParser(new SinkAdapter(sink), context, null, advancedLog);
		}

		/// <summary>
		/// The build context of a project as InitializeBuiltProjectContext records it for the
		/// tasks that run after it.
		/// </summary>
		public static IDELevelProjectInfoForBuilding BuildSettings(string settingsFile, string targetPath, string solutionPath, ReferencedProjectInformation[] referencedProjects, TestContainerGenerationContext testContainerOptions)
		{
			if (string.IsNullOrEmpty(settingsFile) || !File.Exists(settingsFile))
				throw new BuildFailedException("Missing project settings file: " + settingsFile);

			return new IDELevelProjectInfoForBuilding
			{
				TargetPath = targetPath,
				SolutionFile = solutionPath,
				ReferencedProjects = referencedProjects ?? new ReferencedProjectInformation[0],
				TestContainerOptions = testContainerOptions,
			};
		}

		/// <summary>
		/// Brings this computer's settings in step with the team's shared settings, when team
		/// settings are enabled; the state of the last synchronization is saved.
		/// </summary>
		public static void SynchronizeTeamSettings()
		{
			using (var engine = new VisualGDB.Backend.TeamSettings.TeamSettingsEngine(true, null))
				engine.Reload(false, VisualGDB.Backend.TeamSettings.TeamSettingsEngine.EngineMode.Automatic);
		}

		/// <summary>
		/// A line printed by a tool: errors and warnings in it are recognized by the build message
		/// parsers and reported as such; other lines pass as they are. The parser tracks the scope
		/// of the file being built from the lines themselves, so fileScope adds nothing to it.
		/// </summary>
		public void SendLineToOutputSinks(string line, bool isStderr, IDisposable fileScope = null)
		{
			_Parser.ParseAndFormatBuildLogLine(line, isStderr ? OutputLineType.RawStderr : OutputLineType.Raw, null);
		}

		/// <summary>
		/// A line that the task itself produces (not a tool): reported with the given severity,
		/// without being parsed.
		/// </summary>
		public void SendSyntheticLineToAdvancedSink(string line, OutputLineType type, IDisposable fileScope)
		{
			var message = default(BuildMessage);
			var brush = BrushKind2.None;
			if (type == OutputLineType.Error || type == OutputLineType.Warning)
			{
				message = new BuildMessage { Type = type == OutputLineType.Error ? ParsedBuildMessageType.Error : ParsedBuildMessageType.Warning, Message = line };
				brush = type == OutputLineType.Error ? BrushKind2.Error : BrushKind2.Warning;
			}

			_Sink?.OutputBuildMessage(new SimpleBuildMessage(line, message));
			_AdvancedLog?.StoreLogLine(new LogLine(new LogLineData(line, brush, default(LogSource)), null, null, null, default(BuildMessageState), message));
		}

		/// <summary>
		/// Turns a path as the build tools see it into the local path: the project's source
		/// directory mappings first (the longest remote directory wins), then the Cygwin drive
		/// form. A path that no mapping covers is returned as it is, or null when
		/// nullIfNotMapped is set and the path is not a local absolute path.
		/// </summary>
		public string GCCSourcePathToLocalSourcePath(string path, bool nullIfNotMapped)
		{
			if (string.IsNullOrEmpty(path))
				return nullIfNotMapped ? null : path;

			var mapping = _Settings.Project?.CustomSourceDirectories;
			string unixPath = path.Replace('\\', '/');
			SourceDirMappingEntry bestEntry = null;
			foreach (var entry in mapping?.Directories ?? new List<SourceDirMappingEntry>())
			{
				if (string.IsNullOrEmpty(entry.RemoteDir) || string.IsNullOrEmpty(entry.LocalDir))
					continue;
				string remoteDir = entry.RemoteDir.Replace('\\', '/').TrimEnd('/');
				if (unixPath == remoteDir || unixPath.StartsWith(remoteDir + "/"))
					if (bestEntry == null || remoteDir.Length > bestEntry.RemoteDir.Replace('\\', '/').TrimEnd('/').Length)
						bestEntry = entry;
			}

			if (bestEntry != null)
			{
				string remoteDir = bestEntry.RemoteDir.Replace('\\', '/').TrimEnd('/');
				string rest = unixPath.Substring(remoteDir.Length).TrimStart('/');
				if (rest == "")
					return bestEntry.LocalDir;
				return Path.Combine(bestEntry.LocalDir, rest.Replace('/', Path.DirectorySeparatorChar));
			}

			// "/cygdrive/c/dir" stands for "c:/dir".
			if (unixPath.StartsWith("/cygdrive/") && unixPath.Length >= 11 && char.IsLetter(unixPath[10]) && (unixPath.Length == 11 || unixPath[11] == '/'))
				return unixPath[10] + ":" + (unixPath.Length > 11 ? unixPath.Substring(11) : "/");

			if (nullIfNotMapped && !Path.IsPathRooted(path))
				return null;
			return path;
		}

		/// <summary>
		/// Replaces each $$NAME$$ (e.g. $$VGDB:MyVar$$) with the value of the project variable of
		/// that name, as the IDE passes them on; a name that is not defined stays as it is.
		/// </summary>
		public string ExpandUserVariables(string text)
		{
			if (text == null || !text.Contains("$$"))
				return text;

			return BSPEngine.VariableHelper.ExpandVariables(text, PropertyDictionary.ReadPropertyDictionary(_ProjectInfo?.ExtraProjectVariables));
		}

		public static string ProductVersionString => PortableGUIService.ProductVersionString;

		/// <summary>
		/// Records a failure that the task reports only as a warning (or not at all) in the
		/// diagnostic log.
		/// </summary>
		public static void StoreException(Exception ex, string context)
		{
			Diagnostics2.Log.Error(ex, context);
		}

		public static void LogIntelliSenseRelatedException(Exception ex, string context)
		{
			Diagnostics2.Log.Error(ex, context);
		}

		public void StoreDiagnosticLine(string line)
		{
			Diagnostics2.Log.Info(line);
		}

		/// <summary>
		/// Runs the build action of a project as the command-line program does for /msbuild
		/// ("Build") and /msbuild-clean ("Clean"): the project's build subsystem builds or cleans
		/// it, and the lines of its tools reach the sink, parsed into errors and warnings. The
		/// generated makefile, the target, the solution and the cancel event go with the build
		/// settings. A failed build throws once its errors are in the log.
		/// </summary>
		public static void LaunchBuildAction(string action, string settingsFile, string generatedMakefile, string targetPath, string solutionPath, string projectPath, string cancelEventName, ISimpleFormattedBuildLogLineSink sink, string remoteBuildTool)
		{
			VisualGDBExtensibility.BuildMode mode;
			switch ((action ?? "").ToLowerInvariant())
			{
				case "build":
					mode = VisualGDBExtensibility.BuildMode.MSBuild;
					break;
				case "clean":
					mode = VisualGDBExtensibility.BuildMode.MSBuildClean;
					break;
				default:
					throw new BuildFailedException("Unsupported build action: " + action);
			}

			if (string.IsNullOrEmpty(settingsFile) || !File.Exists(settingsFile))
				throw new BuildFailedException("Missing project settings file: " + settingsFile);

			var launchInfo = new ProjectBuilder.ProjectLaunchInfo
			{
				ProjectFile = string.IsNullOrEmpty(projectPath) ? null : projectPath,
				SettingsFile = Path.GetFullPath(settingsFile),
				BuildSettings = new ProjectBuilder.BuildSettings
				{
					GeneratedMakefile = generatedMakefile,
					TargetPath = targetPath,
					SolutionPath = solutionPath,
					CancelEvent = cancelEventName,
					RemoteBuildTool = remoteBuildTool,
				}
			};

			var projectSettings = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(launchInfo.SettingsFile, launchInfo.ProjectFile));
			using (var builder = new ProjectBuilder(projectSettings, launchInfo, new SinkAdapter(sink), mode, 0, false))
			{
				if (!builder.Build(mode))
					throw new BuildFailedException(string.Format("{0} failed for {1}", action, Path.GetFileName(settingsFile)));
			}
		}

		/// <summary>
		/// Reports how much of each memory the built program takes, one line per memory: the
		/// memories that the linker script declares in its MEMORY blocks, or, without a script,
		/// FLASH and RAM as the sections' addresses suggest.
		/// </summary>
		public void OutputMemoryUtilization(string targetPath, string linkerScript)
		{
			MCUMemory[] memories = null;
			if (!string.IsNullOrEmpty(linkerScript) && File.Exists(linkerScript))
				memories = LinkerScriptMemoryMap.Load(linkerScript, null).Memories;

			var report = MemoryReportBuilder.BuildMemoryReport(targetPath, null, memories);
			SendSyntheticLineToAdvancedSink("Memory utilization of " + Path.GetFileName(targetPath) + (report.ContainsGuessedMemoryAddresses ? " (memory regions guessed from the section addresses):" : ":"), OutputLineType.Info, null);
			foreach (var memory in report.Memories)
			{
				if (memory.HideFromNormalView)
					continue;
				string line;
				if (memory.Total == 0)
					line = string.Format("  {0,-12} {1,10} bytes", memory.MemoryName + ":", memory.Used);
				else
					line = string.Format("  {0,-12} {1,10} of {2,10} bytes used ({3:F1}%)", memory.MemoryName + ":", memory.Used, memory.Total, memory.Used * 100.0 / memory.Total);
				SendSyntheticLineToAdvancedSink(line, OutputLineType.Info, null);
			}
		}

		/// <summary>
		/// Writes the initial contents of each memory that the program loads data into, other
		/// than the memory it starts from (which the debugger programs from the ELF file itself),
		/// into "&lt;target&gt;-&lt;memory&gt;.bin": a raw image from the lowest to the highest loaded
		/// byte of that memory, gaps filled with 0xFF as in erased FLASH. The memories are FLASH and
		/// RAM as the sections' addresses suggest. Returns the files written.
		/// </summary>
		public string[] GenerateMemoryInitializationFiles(string targetPath)
		{
			var report = MemoryReportBuilder.BuildMemoryReport(targetPath, null, null);
			var written = new List<string>();
			using (var elf = new ElfBase(targetPath, null, null))
			{
				var startMemory = report.Memories.FirstOrDefault(m => m.Sections.Any(s => s.Address <= elf.EntryPoint && elf.EntryPoint < s.Address + s.Size));
				foreach (var memory in report.Memories)
				{
					if (memory == startMemory)
						continue;

					var blocks = new List<KeyValuePair<ulong, byte[]>>();
					foreach (var record in memory.Sections)
					{
						var section = elf.Sections.FirstOrDefault(s => s.Name == record.Name && s.IsAllocated);
						if (section == null || !section.HasContents || section.Size == 0)
							continue;
						// A section that runs here but is loaded elsewhere is copied here by the
						// program's startup code, not by the loader.
						if (!record.IsLoadView && section.LoadAddress.HasValue && section.LoadAddress.Value != section.Address)
							continue;
						blocks.Add(new KeyValuePair<ulong, byte[]>(record.Address, elf.ReadSectionData(section)));
					}
					if (blocks.Count == 0)
						continue;

					ulong start = blocks.Min(b => b.Key);
					ulong end = blocks.Max(b => b.Key + (ulong)b.Value.Length);
					var image = new byte[end - start];
					for (int i = 0; i < image.Length; i++)
						image[i] = 0xFF;
					foreach (var block in blocks)
						Array.Copy(block.Value, 0, image, (long)(block.Key - start), block.Value.Length);

					string file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(targetPath)), Path.GetFileNameWithoutExtension(targetPath) + "-" + memory.MemoryName + ".bin");
					File.WriteAllBytes(file, image);
					SendSyntheticLineToAdvancedSink(string.Format("Initial contents of {0} (0x{1:x8}-0x{2:x8}) written to {3}", memory.MemoryName, start, end, file), OutputLineType.Info, null);
					written.Add(file);
				}
			}
			return written.ToArray();
		}

		/// <summary>
		/// Detaches the coverage data (.gcda) that earlier runs of the program left beside the
		/// linked objects from the newly linked target: gcov data older than the target was counted
		/// by an earlier build of the program and no longer matches the objects' notes (.gcno), so
		/// it is deleted before a run of the new build merges into it. Returns what was done, or
		/// null when there was nothing to detach.
		/// </summary>
		public static string DetachCoverageInformation(string targetPath, string[] sources)
		{
			if (!File.Exists(targetPath))
				return null;

			DateTime linked = File.GetLastWriteTimeUtc(targetPath);
			int detached = 0;
			foreach (var obj in sources ?? new string[0])
			{
				string dataFile = Path.ChangeExtension(obj, ".gcda");
				if (File.Exists(dataFile) && File.GetLastWriteTimeUtc(dataFile) < linked)
				{
					File.Delete(dataFile);
					detached++;
				}
			}

			if (detached == 0)
				return null;
			return string.Format("Detached outdated coverage data of {0} object file(s) from {1}", detached, Path.GetFileName(targetPath));
		}

		/// <summary>
		/// The files that the source transfers of the project (one per source directory mapping)
		/// copied to the build machine, each with the (local) modification time it had when copied, as
		/// the local transfer record holds them. Null when no mapping has a record.
		/// </summary>
		public IEnumerable<PathWithTimestamp> ReadSourceTransferCache()
		{
			var cache = new DownloadOptions(Path.Combine(AppHost.CacheRoot, "SourceTransfers"));
			List<PathWithTimestamp> result = null;
			foreach (var entry in _Settings.Project?.CustomSourceDirectories?.Directories ?? new List<SourceDirMappingEntry>())
			{
				if (string.IsNullOrEmpty(entry.RemoteDir) || string.IsNullOrEmpty(entry.LocalDir))
					continue;
				var record = cache.a(entry.LocalDir, entry.RemoteDir, DownloadOptions.g.c);
				if (!record.Exists)
					continue;
				result = result ?? new List<PathWithTimestamp>();
				foreach (var kv in record.CopiedFiles)
					result.Add(new PathWithTimestamp { Path = Path.Combine(entry.LocalDir, kv.Key.Replace('/', Path.DirectorySeparatorChar)), Timestamp = kv.Value.ToLocalTime() });
			}
			return result;
		}

		/// <summary>
		/// Ends the message that the tool's last lines left open, so that it is reported.
		/// </summary>
		public void Dispose()
		{
			_Parser.Dispose();
		}

		class SinkAdapter : IFormattedBuildLogLineSink
		{
			readonly ISimpleFormattedBuildLogLineSink _Sink;

			public SinkAdapter(ISimpleFormattedBuildLogLineSink sink)
			{
				_Sink = sink;
			}

			public void OutputBuildMessage(string originalLine, string vsFriendlyLine, BuildMessage equivalentStructuredMessage)
			{
				_Sink?.OutputBuildMessage(new SimpleBuildMessage(originalLine, equivalentStructuredMessage));
			}
		}

		/// <summary>
		/// Loads the assemblies that the core refers to and that lie beside it, so that the types a
		/// build step touches later resolve from the core's folder. The framework's own assemblies
		/// (the UI libraries, the host's MSBuild engine) are left to load from the host when a type
		/// of theirs is used. A load failure is thrown only when asked to.
		/// </summary>
		public static void EnsureRelevantAssembliesAreLoaded(bool throwOnFailure)
		{
			string directory = Path.GetDirectoryName(typeof(BuildHelper).Assembly.Location);
			foreach (var name in typeof(BuildHelper).Assembly.GetReferencedAssemblies())
			{
				if (!File.Exists(Path.Combine(directory, name.Name + ".dll")))
					continue;
				try
				{
					AppDomain.CurrentDomain.Load(name);
				}
				catch
				{
					if (throwOnFailure)
						throw;
				}
			}
		}

		/// <summary>
		/// The name that the linker gives to a file embedded as a binary resource: "_binary_"
		/// followed by the file name with every character other than a letter or digit replaced
		/// by '_' ("logo.png" gives "_binary_logo_png"); the data lies between the symbols with
		/// the "_start" and "_end" suffixes.
		/// </summary>
		public static string ExtractBinarySymbolName(string resourceFile)
		{
			var sb = new StringBuilder("_binary_");
			foreach (char c in Path.GetFileName(resourceFile))
				sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
			return sb.ToString();
		}

		/// <summary>
		/// Writes a C/C++ header that declares the start and end symbols of each embedded binary
		/// resource.
		/// </summary>
		public static void GenerateResourceHeader(string outputFile, string[] symbols)
		{
			var sb = new StringBuilder();
			sb.AppendLine("#pragma once");
			sb.AppendLine();
			sb.AppendLine("#ifdef __cplusplus");
			sb.AppendLine("extern \"C\" {");
			sb.AppendLine("#endif");
			sb.AppendLine();
			foreach (var symbol in symbols)
			{
				if (string.IsNullOrWhiteSpace(symbol))
					continue;
				sb.AppendLine(string.Format("extern const char {0}_start[];", symbol.Trim()));
				sb.AppendLine(string.Format("extern const char {0}_end[];", symbol.Trim()));
			}
			sb.AppendLine();
			sb.AppendLine("#ifdef __cplusplus");
			sb.AppendLine("}");
			sb.AppendLine("#endif");

			string dir = Path.GetDirectoryName(Path.GetFullPath(outputFile));
			Directory.CreateDirectory(dir);
			File.WriteAllText(outputFile, sb.ToString());
		}
	}
}
