using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using CodeModelEntry = Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;

partial class MbedBuildSystem : ProjectBuildBase
{
	private readonly MbedProjectSubsystem buildProgress;
	private readonly bool deployBeforeBuild;
	private readonly bool scanTests;
	private readonly MbedService mbedService;

	/// <summary>
	/// The folder (in the build intermediate directory) of the query's files: the command dumps of
	/// the main and the test build and the list of the test cases.
	/// </summary>
	const string TargetFrameworkDirName = "MbedCodeModel";
	const string SourceDirectoryBaseName = "CommandDump.txt";
	const string TestedSourceDirectoryBaseName = "TestCommandDump.txt";
	const string TestCaseListRelativePath = "TestCases.xml";

	public MbedBuildSystem(MbedProjectSubsystem subsystem, BuildEnvironment2 environment, PathSegments context, bool scanTests, bool deployBeforeBuild)
		: base(context, environment)
	{
		buildProgress = subsystem;
		this.deployBeforeBuild = deployBeforeBuild;
		this.scanTests = scanTests;
		mbedService = context.GetSubsystem<MbedService>(true);
	}

	private void SaveSettingsToSnapshot(BuildSystemBase.SnapshotWriter writer)
	{
		var projectContext = (ProjectContext4)Context;
		if (projectContext.Configuration.Build is MbedBuildSubsystemSettings buildSettings &&
			projectContext.Configuration.Project is MbedProjectSubsystemSettings projectSettings)
		{
			try
			{
				writer.AddObject(typeof(MbedBuildSubsystemSettings).Name, buildSettings);
				writer.AddObject(typeof(MbedTestCaseRecord).Name, projectSettings.ProjectModeSettings?.TestCaseStates);
				writer.AddObject(typeof(ConfiguredFrameworkSet).Name, projectSettings.ReferencedFrameworks);
				writer.AddValue("SourceDirectory", projectSettings.SourceDirectory);
				// Returns early so that on success the raw project file is not recorded. If the
				// settings types don't match or serialization throws, the project file is recorded
				// instead.
				return;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to save mbed settings to canonical project snapshot file");
			}
		}

		writer.AddProjectFile(projectContext.ProjectSettings.SavedFileName);
	}

	protected override BuildResult BuildSnapshot(ProjectAnalysisResult[] results, string snapshotFile)
	{
		if (results == null)
			return default(BuildResult);

		try
		{
			var writer = new BuildSystemBase.SnapshotWriter(new MbedProjectSubsystem.MbedFileClassifier());
			SaveSettingsToSnapshot(writer);
			string projectDir = Context.ProjectDirectory;
			if (Directory.Exists(projectDir))
			{
				string buildSubdir = null;
				string codeDBFolder = AppHost.ActionRunner.ActiveSession?.GetCppLanguageService()?.InnerService?.Settings.Indexing.Other.CodeDBFolderName;
				// Only a build folder inside the project folder is excluded. Its first path
				// segment under the project folder is the directory that gets skipped.
				if (Context.BuildDirectory.StartsWith(projectDir + "\\", StringComparison.InvariantCultureIgnoreCase))
					buildSubdir = KeyValueSplitter.GetPrefix(Context.BuildDirectory.Substring(projectDir.Length + 1), '\\', null);

				var excludedDirs = DataExtensions.ToHashSet(new string[] { buildSubdir, codeDBFolder, ".visualgdb" }.WhereNotNull(), StringComparer.InvariantCultureIgnoreCase);
				foreach (string dir in Directory.GetDirectories(projectDir))
				{
					if (!excludedDirs.Contains(Path.GetFileName(dir)))
						writer.AddDirectory(dir, true);
				}

				// The project folder itself is added without recursion. Its subfolders were
				// already added one by one above, so the excluded ones stay out.
				writer.AddDirectory(projectDir, false);
			}

			if (results.FirstOrDefault() is ExternalDirectoryResult extraDir && !string.IsNullOrEmpty(extraDir.Directory) && Directory.Exists(extraDir.Directory))
				writer.AddDirectory(extraDir.Directory, true);

			writer.AddFile(Context.BuildDirectory + "\\DravidorFrameworks\\FrameworkProfile.xml");
			writer.AddFile(Context.BuildDirectory + "\\AdditionalFlags.json");
			writer.AddFile(Context.BuildDirectory + "\\PatchedProfile.json");

			var mbedSettings = Context.Configuration.Build as MbedBuildSubsystemSettings;
			// A null settings object or a null list gives an empty loop. An entry that fails to
			// expand or resolve is skipped without affecting the others.
			foreach (string dir in (mbedSettings?.ExtraSourceDirectories).EnsureNotNull())
			{
				try
				{
					string fullDir = Path.Combine(Context.ProjectDirectory, Context.BuildEnv.ExpandVariables(dir));
					writer.AddDirectory(Path.GetFullPath(fullDir), true);
				}
				catch
				{
				}
			}

			writer.Save(snapshotFile);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to build the canonical build system state snapshot");
		}

		return default(BuildResult);
	}

	protected override ProjectAnalysisResult[] ParseCodeModel(IEnumerable<string> sourceFiles)
	{
		buildProgress.ReportProgress(this, new StatusReport("Analyzing project structure...", -1));
		var project = Context ?? throw new Exception("Missing project context");
		var handle = project.GetSubsystem<MbedService>(true).OpenProject(project, true);
		string frameworkPath = Path.Combine(project.BuildIntermediateDir, TargetFrameworkDirName);
		string dumpResultsFile = Path.Combine(frameworkPath, SourceDirectoryBaseName);
		// If the dumper produced no results file, there is nothing to analyze. A null return also
		// makes the snapshot builder skip writing.
		if (!File.Exists(dumpResultsFile))
			return null;

		var reader = new ProjectFileReader(dumpResultsFile);
		string relativeBuildDir = NativePath.GetRelativePath2(project.ProjectDirectory, project.BuildDirectory, false);
		string relativeDumpDir = NativePath.GetRelativePath2(project.ProjectDirectory, frameworkPath, false);
		var result = new ProjectTreeReader(reader, handle).Read(relativeBuildDir, relativeDumpDir, frameworkPath);

		if (result?.CodeModel?.Targets != null)
		{
			// Items is keyed by Location. Nodes are first copied out, then re-inserted under their
			// rewritten locations, because the keys change while iterating.
			var nodes = result.CodeModel.Targets.Values.ToArray();
			result.CodeModel.Targets.Clear();
			foreach (var node in nodes)
			{
				// Paths recorded under the dump folder are mapped onto the build folder. For
				// example, with relativeDumpDir "obj\fw" and relativeBuildDir "build",
				// "obj\fw\x.o" becomes "build\x.o".
				if (node.Output.RelativePath.StartsWith(relativeDumpDir + "\\"))
					node.Output = new ComponentEntry(node.Output.Root, relativeBuildDir + node.Output.RelativePath.Substring(relativeDumpDir.Length));
				result.CodeModel.Targets[node.Output] = node;
			}
		}

		if (result?.CodeModel?.Targets != null)
		{
			DiscoverHeaderFiles(result.CodeModel, result.Folder);
			ExtractLibraryReferences(project, result.CodeModel, result.Folder, handle.LibraryPath);
		}

		if (handle.ExternalFrameworks != null)
		{
			var libraries = new Dictionary<string, CodeModel2.ItemTreeNode>();
			string[] frameworkDirs = Directory.GetDirectories(AppHost.FrameworkCatalog.Directories.EFPBase);
			// This assumes result is non-null whenever the project has external frameworks.
			var folder = result.Folder;
			foreach (string dir in frameworkDirs)
			{
				libraries[Path.GetFileName(dir)] = new CodeModel2.ItemTreeNode
				{
					IsLibrary = true,
					Source = new LibrarySource(folder.GetEntry(dir).ToFolder()) { LibraryDirectory = dir },
					Output = folder.GetEntry(dir)
				};
			}

			AssignLibraries(project, result.CodeModel, result.Folder, libraries, frameworkDirs);
		}

		return AppendTestResults(frameworkPath, result, handle, relativeBuildDir, relativeDumpDir);
	}

	private ProjectAnalysisResult[] AppendTestResults(string frameworkPath, ProjectAnalysisResult result, MbedService.MbedProjectHandle handle, string relativeBuildDir, string relativeDumpDir)
	{
		// Returns only the main result when test scanning is off, the edition lacks it, or either
		// test output file is missing.
		if (!scanTests || !EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			return new ProjectAnalysisResult[] { result };

		string testCaseListFile = Path.Combine(frameworkPath, TestCaseListRelativePath);
		string testDumpResultsFile = Path.Combine(frameworkPath, TestedSourceDirectoryBaseName);
		if (!File.Exists(testCaseListFile) || !File.Exists(testDumpResultsFile))
			return new ProjectAnalysisResult[] { result };

		var testCaseList = XmlTools.LoadObject<MbedTestCaseList>(testCaseListFile);
		var testModel = new ProjectTreeReader(new ProjectFileReader(testDumpResultsFile), handle).ReadCodeModel();
		var librarySources = new List<LibrarySource>();
		LibrarySourceBase mainLibrary = null;
		// Only the first LibraryBuildData becomes the fallback owner for tests. Libraries without
		// a base folder can't be matched by path.
		foreach (var node in result.CodeModel.Targets.Values)
		{
			if (node.Source is LibraryBuildData buildData && mainLibrary == null)
				mainLibrary = buildData;
			else if (node.Source is LibrarySource librarySource && librarySource.BaseFolder != null)
				librarySources.Add(librarySource);
		}

		var testNodes = testModel.Targets.Values.ToArray();
		testModel.Targets.Clear();
		foreach (var node in testNodes)
		{
			if (node.Output.RelativePath.StartsWith(relativeDumpDir + "\\"))
				node.Output = new ComponentEntry(node.Output.Root, relativeBuildDir + node.Output.RelativePath.Substring(relativeDumpDir.Length));
			testModel.Targets[node.Output] = node;
		}

		foreach (var entry in MatchTestCases(testCaseList, testModel))
		{
			if (entry.TestCase.FullPath == null)
				continue;

			// A test case goes to the first library whose base folder contains its path. Otherwise
			// it goes to the first non-library build data. If neither exists, the test case is
			// dropped.
			LibrarySourceBase target = librarySources.FirstOrDefault(s => entry.TestCase.FullPath.StartsWith(s.BaseFolder.Path, StringComparison.InvariantCultureIgnoreCase)) ?? mainLibrary;
			if (target == null)
				continue;

			if (target.TestCases == null)
				target.TestCases = new List<ProjectEntry3>();

			if (entry.Node != null)
			{
				var testFolder = new FolderInfo(entry.TestCase.FullPath ?? target.BaseFolder.Path, PathKind.Absolute);
				entry.Node.Source = new ComponentFolderItem
				{
					Folder = testFolder,
					Components = BuildSystemBase.EnumerateFiles(entry.TestCase.FullPath, "*", SearchOption.AllDirectories)
						.Where(CMakeProjectModel.IsSourceFile)
						.ArraySelect(f => testFolder.GetEntry(f))
				};
			}

			target.TestCases.Add(entry);
		}

		var testResult = new TestCaseListProvider(testCaseList) { Folder = result.Folder, CodeModel = testModel };
		return new ProjectAnalysisResult[] { result, testResult };
	}

	private static ProjectEntry3[] MatchTestCases(MbedTestCaseList testCaseList, CodeModel2 testModel)
	{
		// Keys are compared case-insensitively. If two test cases report the same path, the later
		// one replaces the earlier.
		var testCases = testCaseList.AllTestCases.ToOverridingDictionary(tc => StripLeadingDot(tc.ReportedPath), tc => new ProjectEntry3 { TestCase = tc }, StringComparer.InvariantCultureIgnoreCase);
		foreach (var kv in testModel.Targets)
		{
			bool found = false;
			string[] components = kv.Key.FullPath.Split('\\', '/');
			// The loop runs only when there are at least three components. A path with one or two
			// components never matches and is logged as not found.
			for (int count = 1; count < components.Length - 1; count++)
			{
				// Tries trailing path suffixes of growing length, always dropping the last
				// component. For "a\b\c\d" it tries "c", then "b\c". The suffix is matched against
				// the test's reported path with any leading ".\" removed.
				string candidate = string.Join("\\", components.Skip(components.Length - count - 1).Take(count).ToArray());
				if (testCases.TryGetValue(candidate, out var entry))
				{
					entry.Node = kv.Value;
					found = true;
					break;
				}
			}

			if (!found)
				Diagnostics2.Log.Info("Could not find a test case binary corresponding to " + kv.Key);
		}

		return testCases.Values.ToArray();
	}

	private static string StripLeadingDot(string path)
	{
		if (path.StartsWith(".\\"))
			return path.Substring(2);
		return path;
	}

	private void MoveToLibraries<T>(List<T> items, Dictionary<string, CodeModel2.ItemTreeNode> libraries, Func<T, ComponentEntry> getLocation, Action<T, CodeModel2.ItemTreeNode, LibrarySource, ComponentEntry> assign, LibraryBuildData owner, string[] libraryRoots)
	{
		// [rangeStart, rangeEnd) is the current run of adjacent items already moved to a library.
		// Adjacent moves extend the run. A gap flushes the run with one RemoveRange and moves i
		// back by the number of removed items, so indexes stay valid.
		int rangeStart = -1;
		int rangeEnd = -1;
		for (int i = 0; i < items.Count; i++)
		{
			T item = items[i];
			var location = getLocation(items[i]);
			string relativePath = location.RelativePath;
			// Items sitting directly in the base folder have no folder segment, so they always
			// stay with their owner.
			int separator = relativePath.IndexOfAny(new char[] { '/', '\\' });
			if (separator == -1)
				continue;

			string key = relativePath.Substring(0, separator);
			// Paths leaving the project folder ("..") or rooted at a drive ("C:") have no useful
			// first folder name. For these, the first matching library root is used as the key
			// instead.
			if (key == ".." || key.EndsWith(":"))
			{
				string fullPath = location.FullPath.Replace('/', '\\');
				foreach (string root in libraryRoots.EnsureNotNull().WhereNotNull())
				{
					if (fullPath.StartsWith(root + "\\", StringComparison.InvariantCultureIgnoreCase))
					{
						key = PathUtil2.ToFullPath(root);
						break;
					}
				}
			}

			if (libraries.TryGetValue(key, out var library))
			{
				var librarySource = (LibrarySource)library.Source;
				assign(item, library, librarySource, location.MakeRelativeTo(librarySource.BaseFolder));
				if (i == rangeEnd)
					rangeEnd++;
				else
				{
					if (rangeStart != -1)
					{
						items.RemoveRange(rangeStart, rangeEnd - rangeStart);
						// After removal, i must point at the same item in the shortened list. The
						// new run starting at i is then recorded from that corrected index.
						i -= rangeEnd - rangeStart;
					}

					rangeStart = i;
					rangeEnd = i + 1;
				}

				owner?.Libraries?.Add(library);
			}
		}

		// Flushes the final run, which the loop never removes by itself.
		if (rangeStart != -1)
			items.RemoveRange(rangeStart, rangeEnd - rangeStart);
	}

	private void ExtractLibraryReferences(PathSegments project, CodeModel2 model, FolderInfo folder, string libraryPath)
	{
		// Each .bld or .lib file in the project folder, taken by name without extension, becomes a
		// library candidate. Names are case-insensitive, and a later duplicate overrides an
		// earlier one.
		IEnumerable<BuildFileEntry> buildFiles = Directory.GetFiles(project.ProjectDirectory, "*.*")
			.Select(f => new BuildFileEntry { Name = Path.GetFileNameWithoutExtension(f), FilePath = f, Extension = Path.GetExtension(f).ToLower(), IsFile = true })
			.Where(f => f.Extension == ".bld" || f.Extension == ".lib");

		if (!string.IsNullOrEmpty(libraryPath))
			buildFiles = buildFiles.AppendSlow(new BuildFileEntry { Name = PathUtil2.ToFullPath(libraryPath), FilePath = libraryPath });

		var libraries = buildFiles.ToOverridingDictionary(f => f.Name,
			f => new CodeModel2.ItemTreeNode
			{
				IsLibrary = true,
				Source = new LibrarySource(folder.GetEntry(f.Name).ToFolder()) { ReferenceFile = f.IsFile ? f.FilePath : null },
				Output = folder.GetEntry(f.FilePath)
			},
			StringComparer.InvariantCultureIgnoreCase);

		AssignLibraries(project, model, folder, libraries, new string[] { libraryPath });
	}

	private void AssignLibraries(PathSegments project, CodeModel2 model, FolderInfo folder, Dictionary<string, CodeModel2.ItemTreeNode> libraries, string[] libraryRoots)
	{
		try
		{
			foreach (var node in model.Targets.Values)
			{
				if (node.IsLibrary)
					continue;

				// Non-library nodes get a build-data source here, so that moved items can register
				// their library on the owner.
				if (node.Source == null)
					node.Source = new LibraryBuildData(folder);

				MoveToLibraries(node.Inputs, libraries, input => input.Compilation.Location, (input, library, librarySource, relativeLocation) =>
				{
					input.Compilation.Location = relativeLocation;
					library.Inputs.Add(input);
				}, node.Source as LibraryBuildData, libraryRoots);

				if (node.Source is LibraryBuildData buildData)
				{
					var headers = (buildData.HeaderFiles ?? new ComponentEntry[0]).ToList();
					// Headers are moved on a list copy and written back. This is because
					// MoveToLibraries removes entries in place and HeaderFiles is an array.
					MoveToLibraries(headers, libraries, header => header, (header, library, librarySource, relativeLocation) => librarySource.Headers.Add(relativeLocation), node.Source as LibraryBuildData, libraryRoots);
					buildData.HeaderFiles = headers.ToArray();
				}
			}

			var mainBuildData = model.Targets.Values.FirstOrDefault(n => !n.IsLibrary)?.Source as LibraryBuildData;
			foreach (var library in libraries.Values)
			{
				// Every candidate library is added to the model and to the main node, even one
				// that received no inputs.
				model.Targets[library.Output] = library;
				mainBuildData?.Libraries?.Add(library);
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to extract mbed libraries");
		}
	}

	private void DiscoverHeaderFiles(CodeModel2 model, FolderInfo folder)
	{
		try
		{
			var ignoreMatcher = new IgnoreFileMatcher(".mbedignore");
			foreach (var kv in model.Targets.EnsureNotNull())
			{
				if (kv.Value.Source == null)
					kv.Value.Source = new LibraryBuildData(folder);

				var headers = new List<ComponentEntry>();
				var processedDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
				var processedFullDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
				// Shared flag sets are parsed once per node. Unshared ones are parsed for every
				// input.
				var processedFlagSets = new HashSet<CodeModel2.HeaderEntry>();
				var baseFolder = (kv.Value?.Source as LibrarySourceBase)?.BaseFolder ?? folder;

				foreach (var input in kv.Value.Inputs)
				{
					foreach (var flagSet in input.Compilation.FlagSets)
					{
						if (flagSet.IsShared)
						{
							if (processedFlagSets.Contains(flagSet))
								continue;
							processedFlagSets.Add(flagSet);
						}

						var parser = new CodeModelEntry(null);
						foreach (var flag in parser.ParseCommandLine(flagSet.CommandLine, false).Items)
						{
							if (flag.Kind != CodeModelEntry.FlagKind.IncludeDirectory && flag.Kind != CodeModelEntry.FlagKind.SystemIncludeDirectory)
								continue;

							try
							{
								// Include folders are de-duplicated twice: first by their raw flag
								// text, then by resolved full path. This way differently spelled
								// references to the same folder are scanned once.
								if (processedDirs.Contains(flag.Value))
									continue;
								processedDirs.Add(flag.Value);

								string includeDir = baseFolder.GetEntry(flag.Value).FullPath;
								if (processedFullDirs.Contains(includeDir))
									continue;
								processedFullDirs.Add(includeDir);

								string[] files;
								if (Directory.Exists(includeDir))
									files = Directory.GetFiles(includeDir).Where(CMakeProjectModel.IsSourceFile).ToArray();
								else
									files = new string[0];

								foreach (string file in files)
								{
									// mbed_config.h is kept relative to its own folder and is
									// never filtered by .mbedignore.
									if (Path.GetFileName(file).ToLower() == "mbed_config.h")
										headers.Add(new FolderInfo(Path.GetDirectoryName(file), PathKind.Absolute).GetEntry(file));
									else if (!ignoreMatcher.IsIgnored(file, null))
										headers.Add(baseFolder.GetEntry(file));
								}
							}
							catch (Exception ex)
							{
								Diagnostics2.Log.Error(ex, "failed to enumerate headers from " + flag.Value);
							}
						}
					}
				}

				if (kv.Value.Source is LibraryBuildData buildData)
					buildData.HeaderFiles = headers.ToArray();
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to discover header files for mbed project");
		}
	}

	private void ClearMbedGlobalSettings(string fileName)
	{
		if (!File.Exists(fileName))
			return;

		string[] lines = File.ReadAllLines(fileName);
		// Drops any GCC_ARM_PATH line from the mbed settings file. The file is rewritten only if
		// something was actually removed.
		string[] keptLines = lines.Where(l => !l.StartsWith("GCC_ARM_PATH")).ToArray();
		if (lines.Length != keptLines.Length)
			File.WriteAllLines(fileName, keptLines);
	}

	protected override BuildSession StartCodeModelQuery(ILineListener output)
	{
		var project = Context ?? throw new Exception("Missing project context");
		var handle = project.GetSubsystem<MbedService>(true).OpenProject(project, true);
		string frameworkPath = Path.Combine(project.BuildIntermediateDir, TargetFrameworkDirName);
		Directory.CreateDirectory(frameworkPath);

		// The parent of the framework folder is marked hidden, not only the framework
		// folder itself.
		DirectoryUtils.MarkHidden(Path.GetDirectoryName(frameworkPath));

		string dumperDir = AppHost.LocateBSPFolder("GCCCommandDumper");
		ClearMbedGlobalSettings(Path.Combine(handle.ProjectDirectory, ".mbed"));
		ClearMbedGlobalSettings(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), @".mbed\.mbed"));
		if (deployBeforeBuild)
			ConfigureMbed(handle, frameworkPath);

		var queue = new DumperSessionQueue(output, this);
		// Tests are queued after the main structure run. The queue starts the next run only after
		// the previous one exits with code 0.
		try
		{
			queue.Enqueue(CreateDumperServer(queue, handle, frameworkPath, dumperDir, false), "Querying project structure");
			if (scanTests)
				queue.Enqueue(CreateDumperServer(queue, handle, frameworkPath, dumperDir, true), "Querying test structure");
		}
		catch
		{
			queue.Dispose();
			throw;
		}
		queue.StartFirst();
		return queue;
	}

	private CommandDumperServer CreateDumperServer(ILineListener listener, MbedService.MbedProjectHandle handle, string frameworkPath, string dumperDir, bool testpath)
	{
		var commandLineDumperPath = Path.Combine(dumperDir, "FastGCCCommandDumper.exe");
		var commandLineDumperGuid = Guid.NewGuid().ToString();
		var dumpResultsFile = Path.Combine(frameworkPath, testpath ? TestedSourceDirectoryBaseName : SourceDirectoryBaseName);
		MbedUnitTestBuildContext testCaseCtx = null;
		if (testpath)
		{
			buildProgress.ReportProgress(this, new StatusReport("Locating unit tests...", -1));
			var testCases = LocateUnitTestBinaries(handle, frameworkPath, dumperDir);
			if (testCases.Length == 0)
				Log?.WriteLine("Warning: mbed did not report any test cases", false, null);
			var testCaseList = new MbedTestCaseList();
			foreach (var testCase in testCases)
			{
				switch (buildProgress.GetTestCaseState(testCase))
				{
					case MbedTestCaseState.Enabled:
						testCaseList.ActiveTestCases.Add(testCase);
						break;
					case MbedTestCaseState.Disabled:
						testCaseList.InactiveTestCases.Add(testCase);
						break;
					default:
						break;
				}
			}
			// Only test cases whose state is Enabled are built. Disabled ones are listed as
			// inactive, and other states are left out entirely.
			testCaseCtx = new MbedUnitTestBuildContext() { Mode = MbedUnitTestBuildContext.UnitTestMode.BuildTests, SelectedTestCases = testCaseList.ActiveTestCases.ToArray() };
			string filename = Path.Combine(frameworkPath, TestCaseListRelativePath);
			XmlTools.SaveObject(testCaseList, filename);
		}

		var command = handle.CreateCommand(frameworkPath, new MbedService.CommandEnvironment(default(ToolchainSubtype), dumperDir), testCaseCtx, false);
		// The same GUID is passed to the dumper server. Compiler calls from this command are then
		// recorded by this server instance and not by another one.
		command.Environment.Records.Add(new ModifiedEnvirionment.Record("DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE", commandLineDumperGuid));
		var output = Log?.BeginScope(command, null);

		var executor = new RunOptions(command, listener, ProjectContext4.CreateSessionLogPath(false), RunOptions.Flags.Default, null);
		if (output != null)
		{
			executor.LineReceived += (kind, text) => output.WriteOutput(text, kind == SwitchState.Off);
			executor.Exited += exitCode => output.Dispose();
		}

		return new CommandDumperServer(commandLineDumperPath, commandLineDumperGuid, dumpResultsFile, executor);
	}

	private void ConfigureMbed(MbedService.MbedProjectHandle handle, string frameworkPath)
	{
		var printFeedback = new DeployHandler();
		var command = handle.CreateCommand(frameworkPath, MbedService.CreateCommandEnvironment(Context.Toolchain), null, false);
		command.Arguments = "deploy";
		var output = Log?.BeginScope(command, null);
		try
		{
			printFeedback.OutputLine += (channel, kind, text) => output?.WriteOutput(text, kind == SwitchState.Off);
			using (var proc = new RunOptions(command, printFeedback, ProjectContext4.CreateSessionLogPath(false), RunOptions.Flags.Default, null))
			{
				proc.Start();
				WaitHandle[] wh = new ManualResetEvent[] { printFeedback.Finished, CancelEvent }.WhereNotNullArray();
				// Index 0 is the command's own finish signal. Any other index means cancellation,
				// so the process is killed and the build aborts.
				if (WaitHandle.WaitAny(wh) != 0)
				{
					proc.KillAndWait();
					throw new OperationCanceledException();
				}
			}
		}
		finally
		{
			output?.Dispose();
		}
	}

	MbedTestCase[] LocateUnitTestBinaries(MbedService.MbedProjectHandle handle, string frameworkPath, string dumperDir)
	{
		var ctx = new MbedUnitTestBuildContext() { Mode = MbedUnitTestBuildContext.UnitTestMode.ListTests };
		var testCommand = handle.CreateCommand(frameworkPath, new MbedService.CommandEnvironment(default(ToolchainSubtype), dumperDir), ctx, false);
		var theCapture = new DeployHandler();

		var output = Log?.BeginScope(testCommand, null);
		try
		{
			theCapture.OutputLine += (channel, kind, text) => output?.WriteOutput(text, kind == SwitchState.Off);
			using (var proc = new RunOptions(testCommand, theCapture, ProjectContext4.CreateSessionLogPath(false), RunOptions.Flags.Default, null))
			{
				proc.Start();
				WaitHandle[] wh = new ManualResetEvent[] { theCapture.Finished, CancelEvent }.WhereNotNullArray();
				if (WaitHandle.WaitAny(wh) != 0)
				{
					proc.KillAndWait();
					throw new OperationCanceledException();
				}
			}
		}
		finally
		{
			output?.Dispose();
		}

		var data = RegularExpressionCollection.Instance.BuildMessages.Mbed;
		List<MbedTestCase> testCases = new List<MbedTestCase>();
		MbedTestCase tv = new MbedTestCase();
		// A TestCase line starts a new record. A record is emitted once it has both a name and a
		// resolved path, and then a fresh record begins. Incomplete records are dropped.
		foreach (var text in theCapture.Text)
		{
			if (data.TestCase.IsMatch(text))
			{
				tv = new MbedTestCase();
			}
			else if (data.TestCaseName.Match(text) is var nameMatch && nameMatch.Success)
				tv.Name = nameMatch.Groups[1].Value;
			else if (data.TestCasePath.Match(text) is var pathMatch && pathMatch.Success)
			{
				try
				{
					tv.ReportedPath = pathMatch.Groups[1].Value;
					// Reported paths are relative to the command's working folder.
					tv.FullPath = Path.GetFullPath(Path.Combine(testCommand.WorkingDirectory, pathMatch.Groups[1].Value));
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, $"failed to path from mbed test report: {text}");
				}
			}
			if (tv.Name != null && tv.FullPath != null)
			{
				testCases.Add(tv);
				tv = new MbedTestCase();
			}
		}

		return testCases.ToArray();
	}

	private class CommandDumperServer : CommandRunnerBase
	{
		private readonly string DumperPath;
		private readonly string InstanceId;
		private readonly RunOptions OwnerSession;
		private readonly Process DumperProcess;
		private readonly IDisposable ServerHandle;

		private Process StartCommandLineDumper(string arguments)
		{
			var process = Process.Start(new ProcessStartInfo(DumperPath, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				EnvironmentVariables = { ["DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE"] = InstanceId },
				RedirectStandardError = true,
				RedirectStandardOutput = true
			});
			process.OutputDataReceived += Process_DataReceived;
			process.ErrorDataReceived += Process_DataReceived;
			process.BeginErrorReadLine();
			process.BeginOutputReadLine();
			return process;
		}

		private void Process_DataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null)
				Diagnostics2.Log.Info(e.Data);
		}

		public CommandDumperServer(string commandLineDumperPath, string guid, string dumpServerPath, RunOptions executor) : base(executor)
		{
			DumperPath = commandLineDumperPath;
			InstanceId = guid;
			OwnerSession = executor;

			// The results file is created empty before the server starts. A stale file from an
			// earlier run therefore can't be read as this run's output.
			File.WriteAllText(dumpServerPath, "");
			DumperProcess = StartCommandLineDumper("--com_dravidor_start_dump_server \"" + dumpServerPath + "\"");
			// The job object ties the server process lifetime to this object.
			ServerHandle = JobObject.Create(true, new Process[] { DumperProcess });
		}

		public void Run()
		{
			OwnerSession.Start();
		}

		public override void Dispose()
		{
			base.Dispose();

			using var stopProcess = StartCommandLineDumper("--com_dravidor_stop_dump_server");
			WaitHandle[] wh = { stopProcess.ToWaitHandle(), DumperProcess?.ToWaitHandle() };
			// A stop request that fails, times out after 5 seconds, or exits non-zero kills a
			// still-running server and throws.
			if (WaitHandle.WaitAny(wh.WhereNotNullArray(), 5000) != 0 || stopProcess.ExitCode != 0)
			{
				if (DumperProcess?.HasExited == false)
				{
					try
					{
						DumperProcess.Kill();
					}
					catch { }
					ServerHandle?.Dispose();
					throw new Exception("Failed to stop the command line dumper server");
				}
			}

			if (DumperProcess != null)
			{
				// Even after a successful stop request, the server must exit within 5 seconds with
				// code 0.
				if (!DumperProcess.WaitForExit(5000) || DumperProcess.ExitCode != 0)
				{
					try
					{
						DumperProcess.Kill();
					}
					catch { }
					ServerHandle?.Dispose();
					throw new Exception("Command line dump server did not exit correctly");
				}
			}

			ServerHandle?.Dispose();
		}
	}

	private class DumperSessionQueue : BuildSession, IDisposable, ILineListener
	{
		private struct QueuedRun
		{
			public readonly CommandDumperServer Server;
			public readonly string Name;

			public QueuedRun(CommandDumperServer server, string name)
			{
				Server = server;
				Name = name;
			}
		}

		private readonly List<QueuedRun> pendingRuns;
		private readonly ILineListener outputSink;
		private readonly MbedBuildSystem owner;
		private CommandDumperServer currentRun;

		public DumperSessionQueue(ILineListener outputSink, MbedBuildSystem owner)
		{
			pendingRuns = new List<QueuedRun>();
			this.outputSink = outputSink;
			this.owner = owner;
		}

		public void Dispose()
		{
			// Only servers that were queued are disposed, in queue order. The run in progress is
			// stopped separately through Stop.
			Exception error = null;
			foreach (var run in pendingRuns)
			{
				try
				{
					run.Server.Dispose();
				}
				catch (Exception ex)
				{
					error = error ?? ex;
				}
			}
			if (error != null)
				throw error;
		}

		public void LineReceived(CommandChannel channel, SwitchState kind, string lineText)
		{
			outputSink?.LineReceived(channel, kind, lineText);
		}

		public void SessionTerminated(CommandChannel channel, int? exitCode)
		{
			// A successful exit of a run that is not the last one starts the next run silently. A
			// failure, or the last run, is reported to the outer listener.
			int? runIndex = DataExtensions.IndexOf(pendingRuns, r => ReferenceEquals(r.Server.Channel, channel));
			if (runIndex.HasValue && runIndex.Value < pendingRuns.Count - 1 && exitCode == 0)
			{
				StartRun(pendingRuns[runIndex.Value + 1]);
				return;
			}

			outputSink?.SessionTerminated(channel, exitCode);
		}

		public void StartFirst()
		{
			StartRun(pendingRuns[0]);
		}

		private void StartRun(QueuedRun run)
		{
			outputSink?.LineReceived(run.Server.Channel, SwitchState.On, $"=== {run.Name} ===");
			owner.buildProgress.ReportProgress(owner, new StatusReport($"{run.Name}...", -1));
			currentRun = run.Server;
			run.Server.Run();
		}

		public void Enqueue(CommandDumperServer server, string stepName)
		{
			pendingRuns.Add(new QueuedRun(server, stepName));
		}

		public override void Stop()
		{
			currentRun?.Stop();
		}
	}
}
