/*
 * Builds the project model for an mbed project by running its build through a GCC command-dumper
 * server and then reading the dump back. CreateCommandSession prepares the output folder and
 * strips GCC_ARM_PATH overrides from the .mbed config files. It optionally runs "deploy", then
 * chains one or two DumpServerSession objects through a SessionSequence, which starts the next
 * session only after the previous one exits with code 0. AnalyzeProjectStructure later reads the
 * dump files those sessions wrote. It rebases node paths, fills header lists, folds .bld/.lib
 * entries and framework folders into library nodes, and can append a test state.
 * BuildStateSnapshot records settings and watched directories into a snapshot file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Basics;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

internal partial class MbedBuildSubsystem : ProjectSubsystemBase
{
	public MbedBuildSubsystem(SubsystemContext context, dz1 parent, MappingSourceBase source, c9 options, bool enableUnitTests, bool deployBeforeBuild)
	: base(source, options, parent, ((gu1)context.o).a, context.d_4)
	{
		host = context;
		autoDeploy = deployBeforeBuild;
		unitTestsEnabled = enableUnitTests;
		buildSettingsCache = source.h3<BuildConfiguration>(true);
	}

	/// <summary>
	/// Writes both settings objects, the test case states, the frameworks and the source directory
	/// into the snapshot only when both casts succeed. The early return skips the fallback below.
	/// If either settings object is missing, or writing throws, the fallback call with the saved
	/// file name runs instead.
	/// </summary>
	private void SaveSettings(StateFiles.StateSnapshot snapshot)
	{
		MbedBuildSubsystemSettings buildSettings = ((id2)frn).y.k as MbedBuildSubsystemSettings;
		if (buildSettings != null)
		{
			MbedProjectSubsystemSettings projectSettings = ((id2)frn).y.i as MbedProjectSubsystemSettings;
			if (projectSettings != null)
			{
				try
				{
					snapshot.k(typeof(MbedBuildSubsystemSettings).Name, buildSettings);
					snapshot.k(typeof(MbedTestCaseRecord).Name, projectSettings.ProjectModeSettings?.TestCaseStates);
					snapshot.k(typeof(ConfiguredFrameworkSet).Name, projectSettings.ReferencedFrameworks);
					snapshot.h("SourceDirectory", projectSettings.SourceDirectory);
					return;
				}
				catch (Exception ex)
				{
					k4.p.e(ex, "failed to save mbed settings to canonical project snapshot file");
				}
			}
		}
		snapshot.b(((id2)frn).g.SavedFileName);
	}

	/// <summary>
	/// A null states array returns an empty result without writing anything. Any exception is
	/// logged and the same empty result is returned, so the snapshot file is written only when
	/// every step before it succeeds.
	/// </summary>
	protected override ProjectSubsystemBase.SnapshotResult BuildStateSnapshot(BuildState[] states, string snapshotFile)
	{
		if (states == null)
		{
			return default(ProjectSubsystemBase.SnapshotResult);
		}
		try
		{
			StateFiles.StateSnapshot snapshot = new StateFiles.StateSnapshot(new SubsystemContext.SnapshotWriterFactory());
			SaveSettings(snapshot);
			string sourceDir = frn.r2;
			if (Directory.Exists(sourceDir))
			{
				string buildSubdir = null;
				string codeDBSubdir = xw2.u.c1?.y()?.CodeDBSubfolderName;
				// The build folder is excluded only when it lies inside sourceDir. For example,
				// sourceDir "C:\p" and build path "C:\p\Build\Debug" pass "Build\Debug" to bz2.o
				// to get the name to exclude.
				if (frn.j4.StartsWith(sourceDir + "\\", StringComparison.InvariantCultureIgnoreCase))
				{
					buildSubdir = bz2.o(frn.j4.Substring(sourceDir.Length + 1), '\\', null);
				}
				// Null names are dropped and matching ignores case, so a missing build or CodeDB
				// folder name simply excludes nothing.
				HashSet<string> excludedSubdirs = new[]
				{
					buildSubdir,
					codeDBSubdir,
					".visualgdb"
				}.WhereNotNull().ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				// Top-level subfolders are added one by one with the flag true so that the
				// excluded ones never get in. sourceDir itself is then added with the flag false.
				foreach (string subdir in Directory.GetDirectories(sourceDir))
				{
					if (!excludedSubdirs.Contains(Path.GetFileName(subdir)))
					{
						snapshot.i(subdir, true);
					}
				}
				snapshot.i(sourceDir, false);
			}
			// Only the first state is checked for a framework reference, and its folder is added
			// only if it exists on disk.
			FrameworkReference framework = states.FirstOrDefault() as FrameworkReference;
			if (framework != null && !string.IsNullOrEmpty(framework.a) && Directory.Exists(framework.a))
			{
				snapshot.i(framework.a, true);
			}
			snapshot.g(frn.j4 + "\\DravidorFrameworks\\FrameworkProfile.xml");
			snapshot.g(frn.j4 + "\\AdditionalFlags.json");
			snapshot.g(frn.j4 + "\\PatchedProfile.json");
			// Each extra source directory is resolved against frn.r2. A path that fails to resolve
			// is skipped silently, so one bad entry does not lose the whole snapshot.
			foreach (string extraDir in ((((id2)frn).y.k as MbedBuildSubsystemSettings)?.ExtraSourceDirectories).EnsureNotNull())
			{
				try
				{
					string extraPath = Path.Combine(frn.r2, frn.k.b_2_2_2_2_2_2(extraDir));
					snapshot.i(Path.GetFullPath(extraPath), true);
				}
				catch
				{
				}
			}
			snapshot.a(snapshotFile);
		}
		catch (Exception ex)
		{
			k4.p.e(ex, "failed to build the canonical build system state snapshot");
		}
		return default(ProjectSubsystemBase.SnapshotResult);
	}

	/// <summary>
	/// Returns null when the library index dump does not exist yet, meaning no dumper session has
	/// produced it. Otherwise it returns the states built by AppendTestStructure.
	/// </summary>
	protected override BuildState[] AnalyzeProjectStructure(IEnumerable<string> changedFiles)
	{
		host.f1(this, new BasicStatusMessage("Analyzing project structure...", -1.0));
		MappingSourceBase context = frn ?? throw new Exception("Missing project context");
		BuildConfiguration.BuildSettings settings = context.h3<BuildConfiguration>(true).l(context, true);
		string outputDir = Path.Combine(((id2)context).d, MbedOutputFolder);
		string libraryIndex = Path.Combine(outputDir, LibraryIndexFile);
		if (!File.Exists(libraryIndex))
		{
			return null;
		}
		FileSource indexSource = new FileSource(libraryIndex);
		string relativeBuildDir = z8.d(context.r2, context.j4, false);
		string relativeOutputDir = z8.d(context.r2, outputDir, false);
		BuildState state = new LibraryReader(indexSource, settings).c(relativeBuildDir, relativeOutputDir, outputDir);
		// Node paths under the output folder are rebased onto the build folder. For example, with
		// output "out\mbed" and build "out", "out\mbed\src\a.c" becomes "out\src\a.c". The
		// dictionary is rebuilt because its keys change, and a node whose new path collides with
		// another replaces it.
		if (state?.d?.b != null)
		{
			LibraryGraph.LibraryNode[] nodes = state.d.b.Values.ToArray<LibraryGraph.LibraryNode>();
			state.d.b = new Dictionary<SourcePath, LibraryGraph.LibraryNode>();
			foreach (LibraryGraph.LibraryNode node in nodes)
			{
				if (node.g.a.StartsWith(relativeOutputDir + "\\"))
				{
					node.g = new SourcePath(node.g.d, relativeBuildDir + node.g.a.Substring(relativeOutputDir.Length));
				}
				state.d.b[node.g] = node;
			}
		}
		if (state?.d?.b != null)
		{
			// Headers must be discovered first, because MergeLibraries relocates the header lists
			// that DiscoverHeaderFiles stores in each LibraryInfo.
			DiscoverHeaderFiles(state.d, state.f);
			ExtractLibraries(context, state.d, state.f, settings.j);
		}
		// Each subfolder of xw2.a1.e1.EFPBase becomes an external library node keyed by its folder
		// name. Items that point into these folders are then moved under them.
		if (settings.b != null)
		{
			Dictionary<string, LibraryGraph.LibraryNode> frameworks = new Dictionary<string, LibraryGraph.LibraryNode>();
			string[] frameworkDirs = Directory.GetDirectories(xw2.a1.e1.EFPBase);
			PathMapper mapper = state.f;
			foreach (string frameworkDir in frameworkDirs)
			{
				frameworks[Path.GetFileName(frameworkDir)] = new LibraryGraph.LibraryNode
				{
					i = true,
					j = new LibraryItem(mapper.a(frameworkDir).j())
					{
						c = frameworkDir
					},
					g = mapper.a(frameworkDir)
				};
			}
			MergeLibraries(context, state.d, state.f, frameworks, frameworkDirs);
		}
		return AppendTestStructure(outputDir, state, settings, relativeBuildDir, relativeOutputDir);
	}

	/// <summary>
	/// Returns only the main state unless unit tests are enabled, the feature flag is set, and both
	/// the test case list and the test build list exist in the output folder.
	/// </summary>
	private BuildState[] AppendTestStructure(string outputDir, BuildState state, BuildConfiguration.BuildSettings settings, string relativeBuildDir, string relativeOutputDir)
	{
		if (!unitTestsEnabled || !FeatureFlags.b(FeatureFlags.a.b, false))
		{
			return new BuildState[]
			{
				state
			};
		}
		string testCaseListPath = Path.Combine(outputDir, TestCaseListFile);
		string testBuildListPath = Path.Combine(outputDir, TestBuildListFile);
		if (!File.Exists(testCaseListPath) || !File.Exists(testBuildListPath))
		{
			return new BuildState[]
			{
				state
			};
		}
		MbedTestCaseList testCases = XmlTools.LoadObject<MbedTestCaseList>(testCaseListPath, new Type[0]);
		LibraryGraph testGraph = new LibraryReader(new FileSource(testBuildListPath), settings).a();
		List<LibraryItem> libraryItems = new List<LibraryItem>();
		PathItem defaultLibrary = null;
		// The first LibraryInfo node becomes the fallback owner for test binaries. Nodes whose
		// LibraryItem has a non-null path are collected as candidate owners.
		foreach (LibraryGraph.LibraryNode node in state.d.b.Values)
		{
			LibraryInfo info = node.j as LibraryInfo;
			if (info != null && defaultLibrary == null)
			{
				defaultLibrary = info;
			}
			else
			{
				LibraryItem item = node.j as LibraryItem;
				if (item != null && ((PathItem)item).a != null)
				{
					libraryItems.Add(item);
				}
			}
		}
		// Applies the same output-to-build path rebasing as AnalyzeProjectStructure, this time to
		// the test graph.
		LibraryGraph.LibraryNode[] testNodes = testGraph.b.Values.ToArray<LibraryGraph.LibraryNode>();
		testGraph.b = new Dictionary<SourcePath, LibraryGraph.LibraryNode>();
		foreach (LibraryGraph.LibraryNode node in testNodes)
		{
			if (node.g.a.StartsWith(relativeOutputDir + "\\"))
			{
				node.g = new SourcePath(node.g.d, relativeBuildDir + node.g.a.Substring(relativeOutputDir.Length));
			}
			testGraph.b[node.g] = node;
		}
		TestCaseBinary[] binaries = MatchTestCaseBinaries(testCases, testGraph);
		for (int index = 0; index < binaries.Length; index++)
		{
			TestCaseBinary binary = binaries[index];
			if (binary.c.FullPath != null)
			{
				// The owner is the first library whose path prefixes the binary's folder, ignoring
				// case. Otherwise it is the default library, and a binary with neither owner is
				// dropped.
				PathItem owner = libraryItems.FirstOrDefault(item => binary.c.FullPath.StartsWith(((PathItem)item).a.e, StringComparison.InvariantCultureIgnoreCase)) ?? defaultLibrary;
				if (owner != null)
				{
					if (owner.b == null)
					{
						owner.b = new List<TestCaseBinary>();
					}
					// Sources are attached only when MatchTestCaseBinaries paired the binary with
					// a graph node. They cover every file under the test folder that passes
					// zj1.l1.
					if (binary.b != null)
					{
						PathMapper mapper = new PathMapper(binary.c.FullPath ?? owner.a.e, vy.d);
						binary.b.j = new TestCaseSources(mapper)
						{
							g = sk3.a(binary.c.FullPath, "*", SearchOption.AllDirectories).Where(new Func<string, bool>(zj1.l1)).ArraySelect(new Func<string, SourcePath>(mapper.a))
						};
					}
					owner.b.Add(binary);
				}
			}
		}
		// The test state shares the main state's path mapper, so its SourcePath values map the
		// same way.
		return new BuildState[]
		{
			state,
			new ProjectTestState(testCases)
			{
				f = state.f,
				d = testGraph
			}
		};
	}

	/// <summary>
	/// Pairs each test case with the graph node whose path ends in the test's reported folder.
	/// Binaries are returned whether or not they were matched, and unmatched graph nodes are only
	/// logged.
	/// </summary>
	private static TestCaseBinary[] MatchTestCaseBinaries(MbedTestCaseList testCases, LibraryGraph graph)
	{
		Dictionary<string, TestCaseBinary> binariesByPath = testCases.AllTestCases.ToOverridingDictionary(testCase => StripCurrentDirectoryPrefix(testCase.ReportedPath), testCase => new TestCaseBinary
		{
			c = testCase
		}, StringComparer.InvariantCultureIgnoreCase);
		foreach (KeyValuePair<SourcePath, LibraryGraph.LibraryNode> pair in graph.b)
		{
			bool found = false;
			string[] components = pair.Key.m.Split(new char[]
			{
				'\\',
				'/'
			});
			// Tries path suffixes from shortest to longest, always leaving out the last component
			// and the first, and stops at the first hit. For example, "a\b\T\x\y\f.o" tries "y",
			// then "x\y", then "T\x\y", then "b\T\x\y".
			for (int count = 1; count < components.Length - 1; count++)
			{
				string candidate = string.Join("\\", components.Skip(components.Length - count - 1).Take(count).ToArray());
				TestCaseBinary binary;
				if (binariesByPath.TryGetValue(candidate, out binary))
				{
					binary.b = pair.Value;
					found = true;
					break;
				}
			}
			if (!found)
			{
				k4.p.k("Could not find a test case binary corresponding to " + pair.Key);
			}
		}
		return binariesByPath.Values.ToArray<TestCaseBinary>();
	}

	/// <summary>
	/// Strips only the backslash form ".\". A path beginning with "./" is returned unchanged.
	/// </summary>
	private static string StripCurrentDirectoryPrefix(string path)
	{
		if (path.StartsWith(".\\"))
		{
			return path.Substring(2);
		}
		return path;
	}

	/// <summary>
	/// Moves items whose relative path begins with a known library name out of the list and hands
	/// each one to the relocate callback. Items that do not match stay in place. Each matched
	/// library is also added to owner.e.
	/// </summary>
	private void RelocateExternalItems<T>(List<T> items, Dictionary<string, LibraryGraph.LibraryNode> libraries, Func<T, SourcePath> getPath, Action<T, LibraryGraph.LibraryNode, LibraryItem, SourcePath> relocate, LibraryInfo owner, string[] libraryDirectories)
	{
		int rangeStart = -1;
		int rangeEnd = -1;
		for (int index = 0; index < items.Count; index++)
		{
			T item = items[index];
			SourcePath path = getPath(items[index]);
			string relativePath = path.a;
			int separator = relativePath.IndexOfAny(new char[]
			{
				'/',
				'\\'
			});
			if (separator != -1)
			{
				string libraryName = relativePath.Substring(0, separator);
				// A first segment of ".." or a drive such as "C:" means the item lies outside the
				// project. In that case its full path is matched against libraryDirectories to
				// obtain the library name from h93.o.
				if (libraryName == ".." || libraryName.EndsWith(":"))
				{
					string fullPath = path.m.Replace('/', '\\');
					foreach (string libraryDirectory in libraryDirectories.EnsureNotNull().WhereNotNull())
					{
						if (fullPath.StartsWith(libraryDirectory + "\\", StringComparison.InvariantCultureIgnoreCase))
						{
							libraryName = h93.o(libraryDirectory);
							break;
						}
					}
				}
				LibraryGraph.LibraryNode library;
				if (libraries.TryGetValue(libraryName, out library))
				{
					LibraryItem libraryItem = (LibraryItem)library.j;
					relocate(item, library, libraryItem, path.o(((PathItem)libraryItem).a));
					// Matched items are tracked as one contiguous run [rangeStart, rangeEnd). When
					// a match is not adjacent to the run, the old run is removed and index is
					// shifted back by its length. For example, with matches at 1, 2 and 4: run
					// 1..3, then at index 4 items 1 and 2 are removed, index becomes 2, and the
					// last removal below takes that item, leaving the original items 0 and 3.
					if (index == rangeEnd)
					{
						rangeEnd++;
					}
					else
					{
						if (rangeStart != -1)
						{
							items.RemoveRange(rangeStart, rangeEnd - rangeStart);
							index -= rangeEnd - rangeStart;
						}
						rangeStart = index;
						rangeEnd = index + 1;
					}
					if (owner != null)
					{
						owner.e?.Add(library);
					}
				}
			}
		}
		// Removes the run still open after the loop, so the last matched items are not left
		// behind.
		if (rangeStart != -1)
		{
			items.RemoveRange(rangeStart, rangeEnd - rangeStart);
		}
	}

	/// <summary>
	/// Builds library nodes from the .bld and .lib files directly in context.r2, with extensions
	/// compared in lower case. It adds libraryDirectory as a non-file entry whose item path is
	/// null, then merges the result into the graph.
	/// </summary>
	private void ExtractLibraries(MappingSourceBase context, LibraryGraph graph, PathMapper mapper, string libraryDirectory)
	{
		IEnumerable<LibraryFileEntry> entries = Directory.GetFiles(context.r2, "*.*").Select(file => new LibraryFileEntry
		{
			Name = Path.GetFileNameWithoutExtension(file),
			FullPath = file,
			Extension = Path.GetExtension(file).ToLower(),
			IsFile = true
		}).Where(entry => entry.Extension == ".bld" || entry.Extension == ".lib");
		if (!DataExtensions.IsNullOrEmpty(libraryDirectory))
		{
			entries = entries.AppendSlow(new LibraryFileEntry
			{
				Name = h93.o(libraryDirectory),
				FullPath = libraryDirectory
			});
		}
		// Keys ignore case, so two entries with the same name produce one node.
		Dictionary<string, LibraryGraph.LibraryNode> libraries = entries.ToOverridingDictionary(entry => entry.Name, entry => new LibraryGraph.LibraryNode
		{
			i = true,
			j = new LibraryItem(mapper.a(entry.Name).j())
			{
				a = (entry.IsFile ? entry.FullPath : null)
			},
			g = mapper.a(entry.FullPath)
		}, StringComparer.InvariantCultureIgnoreCase);
		MergeLibraries(context, graph, mapper, libraries, new string[]
		{
			libraryDirectory
		});
	}

	/// <summary>
	/// For each non-external node, groups and headers that point into a library are moved under
	/// that library. Every library node is then written into the graph under its own path,
	/// replacing any existing entry, and linked to the first non-external node's info. An exception
	/// is logged and can leave the merge half done.
	/// </summary>
	private void MergeLibraries(MappingSourceBase context, LibraryGraph graph, PathMapper mapper, Dictionary<string, LibraryGraph.LibraryNode> libraries, string[] libraryDirectories)
	{
		try
		{
			foreach (LibraryGraph.LibraryNode node in graph.b.Values)
			{
				// Nodes with i set are external libraries themselves and are not scanned.
				if (!node.i)
				{
					if (node.j == null)
					{
						node.j = new LibraryInfo(mapper);
					}
					RelocateExternalItems<LibraryGraph.LibraryGroup>(node.c, libraries, group => group.b.f, (group, library, item, path) =>
					{
						group.b.f = path;
						library.c.Add(group);
					}, node.j as LibraryInfo, libraryDirectories);
					LibraryInfo info = node.j as LibraryInfo;
					if (info != null)
					{
						List<SourcePath> headers = (info?.g ?? new SourcePath[0]).ToList<SourcePath>();
						RelocateExternalItems<SourcePath>(headers, libraries, path => path, (path, library, item, relocated) => item.b.Add(relocated), node.j as LibraryInfo, libraryDirectories);
						info.g = headers.ToArray();
					}
				}
			}
			LibraryInfo mainLibrary = graph.b.Values.FirstOrDefault<LibraryGraph.LibraryNode>(node => !node.i)?.j as LibraryInfo;
			foreach (LibraryGraph.LibraryNode library in libraries.Values)
			{
				graph.b[library.g] = library;
				if (mainLibrary != null)
				{
					mainLibrary.e?.Add(library);
				}
			}
		}
		catch (Exception ex)
		{
			k4.p.e(ex, "failed to extract mbed libraries");
		}
	}

	/// <summary>
	/// Rebuilds each node's header list from the include directories reported by HeaderScanner.
	/// Errors on one directory are logged and skipped, and an error outside that step ends
	/// discovery for the remaining nodes.
	/// </summary>
	private void DiscoverHeaderFiles(LibraryGraph graph, PathMapper defaultMapper)
	{
		try
		{
			vw3 ignoreRules = new vw3(".mbedignore");
			foreach (KeyValuePair<SourcePath, LibraryGraph.LibraryNode> pair in graph.b.EnsureNotNull<KeyValuePair<SourcePath, LibraryGraph.LibraryNode>>())
			{
				if (pair.Value.j == null)
				{
					pair.Value.j = new LibraryInfo(defaultMapper);
				}
				List<SourcePath> headers = new List<SourcePath>();
				// The dedup sets are created per node, so two nodes sharing a directory each get
				// its headers. Within a node, a directory is skipped if it was seen either by its
				// raw name or by its mapped full path.
				HashSet<string> processedIncludeDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
				HashSet<string> processedFullDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
				HashSet<LibraryGraph.LibraryInclude> processedSharedIncludes = new HashSet<LibraryGraph.LibraryInclude>();
				PathMapper mapper = pair.Value?.j?.a_2 ?? defaultMapper;
				foreach (LibraryGraph.LibraryGroup group in pair.Value.c)
				{
					foreach (LibraryGraph.LibraryInclude include in group.b.b)
					{
						// Includes with b set are scanned at most once per node, however many
						// groups list them.
						if (include.b)
						{
							if (processedSharedIncludes.Contains(include))
							{
								continue;
							}
							processedSharedIncludes.Add(include);
						}
						HeaderScanner scanner = new HeaderScanner(null);
						foreach (HeaderScanner.m entry in scanner.p(include.c, false).e)
						{
							if (entry.c == default(HeaderScanner.c) || entry.c == HeaderScanner.c.b)
							{
								try
								{
									if (processedIncludeDirs.Contains(entry.d))
									{
										continue;
									}
									processedIncludeDirs.Add(entry.d);
									string fullDir = mapper.a(entry.d).m;
									if (processedFullDirs.Contains(fullDir))
									{
										continue;
									}
									processedFullDirs.Add(fullDir);
									string[] files;
									if (Directory.Exists(fullDir))
									{
										files = Directory.GetFiles(fullDir).Where(file => zj1.l1(file)).ToArray<string>();
									}
									else
									{
										files = new string[0];
									}
									foreach (string file in files)
									{
										// mbed_config.h is mapped through a mapper rooted at its
										// own folder rather than the node's mapper. It is also
										// kept even if .mbedignore rules would exclude it.
										if (Path.GetFileName(file).ToLower() == "mbed_config.h")
										{
											headers.Add(new PathMapper(Path.GetDirectoryName(file), vy.d).a(file));
										}
										else if (!ignoreRules.f(file, null))
										{
											headers.Add(mapper.a(file));
										}
									}
								}
								catch (Exception ex)
								{
									k4.p.e(ex, "failed to enumerate headers from " + entry.d);
								}
							}
						}
					}
				}
				LibraryInfo info = pair.Value.j as LibraryInfo;
				if (info != null)
				{
					info.g = headers.ToArray();
				}
			}
		}
		catch (Exception ex)
		{
			k4.p.e(ex, "failed to discover header files for mbed project");
		}
	}

	/// <summary>
	/// Removes every line starting with GCC_ARM_PATH. The file is rewritten only if a line was
	/// removed, and a missing file is left alone.
	/// </summary>
	private void RemoveToolchainPathOverride(string configFile)
	{
		if (File.Exists(configFile))
		{
			string[] lines = File.ReadAllLines(configFile);
			string[] filteredLines = lines.Where(line => !line.StartsWith("GCC_ARM_PATH")).ToArray<string>();
			if (lines.Length != filteredLines.Length)
			{
				File.WriteAllLines(configFile, filteredLines);
			}
		}
	}

	/// <summary>
	/// The order of steps matters. The output folder must exist before dump files are written
	/// there, the config files are cleaned before any mbed command runs, and deploy runs to
	/// completion before the first session is even built. The test session is added after the
	/// structure session, so it runs only if the structure session exits with code 0.
	/// </summary>
	protected override ProjectSubsystemBase.BuildSessionResult CreateCommandSession(wb2 output)
	{
		MappingSourceBase context = frn ?? throw new Exception("Missing project context");
		BuildConfiguration.BuildSettings settings = context.h3<BuildConfiguration>(true).l(context, true);
		string outputDir = Path.Combine(((id2)context).d, MbedOutputFolder);
		Directory.CreateDirectory(outputDir);
		k74.e(Path.GetDirectoryName(outputDir));
		string dumperDir = xw2.j("GCCCommandDumper");
		RemoveToolchainPathOverride(Path.Combine(settings.g, ".mbed"));
		RemoveToolchainPathOverride(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), ".mbed\\.mbed"));
		if (autoDeploy)
		{
			RunDeploy(settings, outputDir);
		}
		SessionSequence sequence = new SessionSequence(output, this);
		sequence.AddSession(CreateDumpServerSession(sequence, settings, outputDir, dumperDir, false), "Querying project structure");
		if (unitTestsEnabled)
		{
			sequence.AddSession(CreateDumpServerSession(sequence, settings, outputDir, dumperDir, true), "Querying test structure");
		}
		sequence.StartFirst();
		return sequence;
	}

	/// <summary>
	/// The GUID is given both to the build command, through an environment variable, and to the
	/// dumper server. This lets the server collect only this build's commands into dumpFile.
	/// </summary>
	private DumpServerSession CreateDumpServerSession(wb2 output, BuildConfiguration.BuildSettings settings, string outputDir, string dumperDir, bool forTests)
	{
		string dumperPath = Path.Combine(dumperDir, "FastGCCCommandDumper.exe");
		string instanceId = Guid.NewGuid().ToString();
		string dumpFile = Path.Combine(outputDir, forTests ? TestBuildListFile : LibraryIndexFile);
		MbedUnitTestBuildContext testContext = null;
		if (forTests)
		{
			host.f1(this, new BasicStatusMessage("Locating unit tests...", -1.0));
			// In test mode, test cases are listed synchronously before the session exists. States
			// other than Enabled and Disabled drop a test case from both lists.
			MbedTestCase[] testCases = ListTestCases(settings, outputDir, dumperDir);
			if (testCases.Length == 0)
			{
				frl?.a_2("Warning: mbed did not report any test cases", false, null);
			}
			MbedTestCaseList testCaseList = new MbedTestCaseList();
			foreach (MbedTestCase testCase in testCases)
			{
				switch (host.c(testCase))
				{
				case MbedTestCaseState.Enabled:
					testCaseList.ActiveTestCases.Add(testCase);
					break;
				case MbedTestCaseState.Disabled:
					testCaseList.InactiveTestCases.Add(testCase);
					break;
				}
			}
			testContext = new MbedUnitTestBuildContext
			{
				Mode = MbedUnitTestBuildContext.UnitTestMode.BuildTests,
				SelectedTestCases = testCaseList.ActiveTestCases.ToArray()
			};
			string testCaseListPath = Path.Combine(outputDir, TestCaseListFile);
			// The list is saved so that AppendTestStructure can load it after the build finishes.
			XmlTools.SaveObject(testCaseList, testCaseListPath, new Type[0]);
		}
		CommandLineAction action = settings.l(outputDir, new g7(ToolchainSubtype.GCC, dumperDir), testContext, false);
		action.Environment.Records.Add(new ModifiedEnvirionment.Record("DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE", instanceId));
		var buildLog = frl?.c_2(action, null);
		CommandRunner runner = new CommandRunner(action, output, id2.u(false), false, (fw3.b)null, true);
		if (buildLog != null)
		{
			// Build output is mirrored into the log, and the log is disposed when the command
			// exits.
			runner.t += (kind, line) => buildLog.b(line, kind == OutputKind.c);
			runner.x += exitCode => buildLog.Dispose();
		}
		return new DumpServerSession(dumperPath, instanceId, dumpFile, runner);
	}

	/// <summary>
	/// Runs "deploy" to completion on the calling thread. If the second wait handle fires first,
	/// the command is stopped and OperationCanceledException is thrown. If frr is null, the call
	/// waits for the command to finish.
	/// </summary>
	private void RunDeploy(BuildConfiguration.BuildSettings settings, string outputDir)
	{
		qk2 collector = new qk2();
		CommandLineAction action = settings.l(outputDir, BuildConfiguration.m(frn.q?.BSPToolchain), null, false);
		action.Arguments = "deploy";
		var buildLog = frl?.c_2(action, null);
		try
		{
			collector.h += (session, kind, line) => buildLog?.b(line, kind == OutputKind.c);
			using (CommandRunner runner = new CommandRunner(action, (wb2)collector, id2.u(false), false, (fw3.b)null, true))
			{
				runner.v();
				if (WaitHandle.WaitAny(new[]
				{
					collector.b,
					frr
				}.WhereNotNullArray()) != 0)
				{
					runner.r_2();
					throw new OperationCanceledException();
				}
			}
		}
		finally
		{
			if (buildLog != null)
			{
				buildLog.Dispose();
			}
		}
	}

	/// <summary>
	/// Runs mbed in list-tests mode, waits for it the same way RunDeploy does, and then parses the
	/// collected output lines.
	/// </summary>
	private MbedTestCase[] ListTestCases(BuildConfiguration.BuildSettings settings, string outputDir, string dumperDir)
	{
		MbedUnitTestBuildContext testContext = new MbedUnitTestBuildContext
		{
			Mode = MbedUnitTestBuildContext.UnitTestMode.ListTests
		};
		CommandLineAction action = settings.l(outputDir, new g7(ToolchainSubtype.GCC, dumperDir), testContext, false);
		qk2 collector = new qk2();
		var buildLog = frl?.c_2(action, null);
		try
		{
			collector.h += (session, kind, line) => buildLog?.b(line, kind == OutputKind.c);
			using (CommandRunner runner = new CommandRunner(action, (wb2)collector, id2.u(false), false, (fw3.b)null, true))
			{
				runner.v();
				if (WaitHandle.WaitAny(new[]
				{
					collector.b,
					frr
				}.WhereNotNullArray()) != 0)
				{
					runner.r_2();
					throw new OperationCanceledException();
				}
			}
		}
		finally
		{
			if (buildLog != null)
			{
				buildLog.Dispose();
			}
		}
		VisualGDB.Backend.RegularExpressionCollection.MbedRegexes regexes = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.Mbed;
		List<MbedTestCase> testCases = new List<MbedTestCase>();
		MbedTestCase current = default(MbedTestCase);
		// A TestCase line starts a fresh record, while name and path lines fill its fields in
		// either order. A record is emitted once it has both a name and a resolved full path. A
		// path that fails to resolve is logged and leaves the record incomplete.
		foreach (string line in collector.a)
		{
			i51 match;
			if (regexes.TestCase.IsMatch(line))
			{
				current = default(MbedTestCase);
			}
			else if ((match = regexes.TestCaseName.Match(line)).Success)
			{
				current.Name = match.Groups[1].c;
			}
			else if ((match = regexes.TestCasePath.Match(line)).Success)
			{
				try
				{
					current.ReportedPath = match.Groups[1].c;
					// Reported paths are relative to the command's working directory, so they are
					// resolved against it.
					current.FullPath = Path.GetFullPath(Path.Combine(action.WorkingDirectory, match.Groups[1].c));
				}
				catch (Exception ex)
				{
					k4.p.e(ex, "failed to path from mbed test report: " + line);
				}
			}
			if (current.Name != null && current.FullPath != null)
			{
				testCases.Add(current);
				current = default(MbedTestCase);
			}
		}
		return testCases.ToArray();
	}

	private partial class DumpServerSession : ProjectSubsystemBase.ProcessSessionBase
	{
		/// <summary>
		/// Both output streams are read asynchronously and logged line by line. The instance id
		/// variable ties this dumper process to the matching build.
		/// </summary>
		private Process StartDumper(string arguments)
		{
			Process process = Process.Start(new ProcessStartInfo(dumperPath, arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				EnvironmentVariables =
				{
					["DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE"] = instanceId
				},
				RedirectStandardError = true,
				RedirectStandardOutput = true
			});
			process.OutputDataReceived += new DataReceivedEventHandler(OnDumperOutput);
			process.ErrorDataReceived += new DataReceivedEventHandler(OnDumperOutput);
			process.BeginErrorReadLine();
			process.BeginOutputReadLine();
			return process;
		}

		private void OnDumperOutput(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				k4.p.k(e.Data);
			}
		}

		/// <summary>
		/// Empties dumpFile and starts the dump server immediately at construction, before
		/// StartSession runs the build. The guard is created with the server process.
		/// </summary>
		public DumpServerSession(string dumperPath, string instanceId, string dumpFile, CommandRunner runner)
		: base(runner)
		{
			this.dumperPath = dumperPath;
			this.instanceId = instanceId;
			this.runner = runner;
			File.WriteAllText(dumpFile, "");
			serverProcess = StartDumper("--com_dravidor_start_dump_server \"" + dumpFile + "\"");
			serverProcessGuard = new rr1(true, new Process[]
			{
				serverProcess
			});
		}

		public void StartSession()
		{
			runner.v();
		}

		/// <summary>
		/// Asks the server to stop and waits up to 5 seconds for either process. Index 0 means the
		/// stop command finished first. A timeout, a failed stop while the server still runs, or a
		/// server that does not exit with code 0 within 5 more seconds leads to a kill and an
		/// exception. The guard is disposed on every path.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			Process stopProcess = StartDumper("--com_dravidor_stop_dump_server");
			WaitHandle[] handles = new WaitHandle[]
			{
				lt2.a(stopProcess),
				serverProcess == null ? null : lt2.a(serverProcess)
			};
			if (WaitHandle.WaitAny(handles.WhereNotNullArray(), 5000) != 0 || stopProcess.ExitCode != 0)
			{
				if (serverProcess?.HasExited == false)
				{
					try
					{
						serverProcess.Kill();
					}
					catch
					{
					}
					serverProcessGuard?.Dispose();
					throw new Exception("Failed to stop the command line dumper server");
				}
			}
			if (serverProcess != null)
			{
				if (!serverProcess.WaitForExit(5000) || serverProcess.ExitCode != 0)
				{
					try
					{
						serverProcess.Kill();
					}
					catch
					{
					}
					serverProcessGuard?.Dispose();
					throw new Exception("Command line dump server did not exit correctly");
				}
			}
			serverProcessGuard?.Dispose();
		}
	}

	private partial class SessionSequence : ProjectSubsystemBase.BuildSessionResult, IDisposable, wb2
	{
		public SessionSequence(wb2 output, MbedBuildSubsystem owner)
		{
			sessions = new List<SessionEntry>();
			this.output = output;
			this.owner = owner;
		}

		/// <summary>
		/// Disposes every session even if some throw, then rethrows only the first error.
		/// </summary>
		public void Dispose()
		{
			Exception error = null;
			foreach (SessionEntry entry in sessions)
			{
				try
				{
					entry.Session.Dispose();
				}
				catch (Exception ex)
				{
					if (error == null)
					{
						error = ex;
					}
				}
			}
			if (error != null)
			{
				throw error;
			}
		}

		public void LineReceived(CommandSession session, OutputKind kind, string line)
		{
			output?.LineReceived(session, kind, line);
		}

		/// <summary>
		/// A session that exits with code 0 and is not the last one starts the next session, and
		/// its termination is not forwarded. The output sees only the last session's exit or the
		/// first failure.
		/// </summary>
		public void SessionTerminated(CommandSession session, int? exitCode)
		{
			int? index = DataExtensions.IndexOf(sessions, entry => (object)entry.Session.a == (object)session);
			if (index.HasValue && index < sessions.Count - 1 && exitCode == 0)
			{
				RunSession(sessions[index.Value + 1]);
				return;
			}
			output?.SessionTerminated(session, exitCode);
		}

		/// <summary>
		/// Throws if no session was added. CreateCommandSession always adds at least one.
		/// </summary>
		public void StartFirst()
		{
			RunSession(sessions[0]);
		}

		/// <summary>
		/// activeSession is set before the session starts, so Cancel targets the session that is
		/// running.
		/// </summary>
		private void RunSession(SessionEntry entry)
		{
			output?.LineReceived(entry.Session.a, OutputKind.b, "=== " + entry.Name + " ===");
			owner.host.f1(owner, new BasicStatusMessage(entry.Name + "...", -1.0));
			activeSession = entry.Session;
			entry.Session.StartSession();
		}

		public void AddSession(DumpServerSession session, string name)
		{
			sessions.Add(new SessionEntry(session, name));
		}

		/// <summary>
		/// Does nothing before any session has run.
		/// </summary>
		public void Cancel()
		{
			activeSession?.e_2();
		}

		private partial struct SessionEntry
		{
			public SessionEntry(DumpServerSession session, string name)
			{
				Session = session;
				Name = name;
			}
		}
	}
}
