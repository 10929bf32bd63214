/*
 * Runs the mbed build through a GCC command dumper to capture its compiler commands, then turns
 * the captured result into a project layout. CreateBuildSession prepares a workspace directory and
 * can run "mbed deploy" first. It then starts one or two DumperSessions in sequence: project
 * structure always, test structure when TestsEnabled is set. Each session writes a response file
 * into that workspace directory. AnalyzeProject later reads those same files, rewrites their
 * paths, attaches headers and libraries, and can add test cases through ConfigureTestBuildLayout.
 * SaveSnapshot separately packs the source tree and mbed settings into one snapshot file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using System.IO;

using BSPEngine;

using ZalmeZa.Commands;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Project;

partial class MbedProjectProvider : ProjectBuildBase
{
    /// <summary>
    /// The mbed project being built; it supplies the toolchain, progress reporting and the enabled
    /// or disabled state of each test case.
    /// </summary>
    readonly MbedProject Host;
    /// <summary>
    /// When set, CreateBuildSession runs "mbed deploy" before it queries the project structure.
    /// </summary>
    readonly bool SaveSnapshotEnabled;
    /// <summary>
    /// Controls whether a test-structure query is added to the session sequence, and whether
    /// AnalyzeProject builds the test layout (which also needs a feature flag).
    /// </summary>
    readonly bool TestsEnabled;
    readonly FrameworkService FrameworkProvider;

    /// <summary>
    /// The toolchain and its detection mode are taken from the project's configuration and passed
    /// to the base class.
    /// </summary>
    public MbedProjectProvider(MbedProject project, IOutputLog log, ProjectContext context, BuildOptions options, bool testsEnabled, bool saveSnapshotEnabled)
        : base(context, options, log, project.Configuration.Toolchain, project.ToolchainDetectionMode)
    {
        Host = project;
        SaveSnapshotEnabled = saveSnapshotEnabled;
        TestsEnabled = testsEnabled;
        FrameworkProvider = context.GetService<FrameworkService>(true);
    }

    /// <summary>
    /// Writes the mbed build settings, test case states, referenced frameworks and source directory
    /// as named entries, but only when both subsystem settings objects are the mbed types. If
    /// either is some other type, or if writing throws, the raw bytes of the device's saved file
    /// are written instead.
    /// </summary>
    void PatchMbedSettingsForSnapshot(ProjectType.SnapshotWriter writer)
    {
        var tt = Context.Configuration.BuildSubsystemSettings as MbedBuildSubsystemSettings;
        var pp = Context.Configuration.ProjectSubsystemSettings as MbedProjectSubsystemSettings;
        if(tt != null && pp != null)
        {
            try
            {
                writer.AddObject(typeof(MbedBuildSubsystemSettings).Name, tt);
                // The null-conditional yields null instead of throwing when the project has no
                // project-mode settings.
                writer.AddObject(typeof(MbedTestCaseRecord).Name, pp.ProjectModeSettings?.TestCaseStates);
                writer.AddObject(typeof(ConfiguredFrameworkSet).Name, pp.ReferencedFrameworks);
                writer.AddText("SourceDirectory", pp.SourceDirectory);
            }
            catch (Exception ex)
            {
                AppLogging.Instance.LogException(ex, "failed to save mbed settings to canonical project snapshot file");
                writer.AddBytesFromFile(((ProjectBase)Context).Device.SavedFileName);
            }
        }
        else
            writer.AddBytesFromFile(((ProjectBase)Context).Device.SavedFileName);
    }

    /// <summary>
    /// Returns default(BuildResult) on every path. A null entry array writes nothing, and any
    /// failure is logged rather than thrown, so no snapshot file is saved in that case.
    /// </summary>
    protected override BuildResult SaveSnapshot(ProjectEntry[] snapshotEntries, string snapshotFile)
    {
        if (snapshotEntries == null)
            return default(BuildResult);

        try
        {
            var writer = new ProjectType.SnapshotWriter(new MbedProject.MbedFileClassifier());
            PatchMbedSettingsForSnapshot(writer);

            string cacheDir = Context.SourceDirectory;
            if (Directory.Exists(cacheDir))
            {
                string workspaceSubfolder = null;
                string codeDbFolder = ToolchainRegistry.Current.LayoutManager?.GetReferenceHeaderProfile()?.CodeDBSubfolderName;
                // A subfolder name is derived only when the project directory lies under the
                // source directory. The name is taken from the part of the path after the source
                // directory and its separator, so it can be excluded below.
                if (Context.ProjectDirectory.StartsWith(cacheDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                    workspaceSubfolder = PathHelper.Tail(Context.ProjectDirectory.Substring(cacheDir.Length + 1), '\\', null);

                // Holds the folder names to skip: the derived workspace subfolder, the code
                // database subfolder and ".visualgdb". Nulls are dropped and case is ignored. Only
                // top-level directory names are compared, so a deeper folder with one of these
                // names is still included.
                HashSet<string> githubBlacklist = DataExtensions.ToHashSet(DataExtensions.WhereNotNull(new[] { workspaceSubfolder, codeDbFolder, ".visualgdb" }), StringComparer.InvariantCultureIgnoreCase);
                foreach (var dir in Directory.GetDirectories(cacheDir))
                    if(!githubBlacklist.Contains(Path.GetFileName(dir)))
                        writer.AddTree(dir, true);
                // The source root is added last, with the flag cleared, unlike the
                // per-subdirectory calls above.
                writer.AddTree(cacheDir, false);
            }

            {
                // Only the first snapshot entry is looked at, and only when it is a ProfileHolder
                // whose source directory exists on disk.
                ProfileHolder tt = snapshotEntries?.FirstOrDefault() as ProfileHolder;
                if (tt != null && !string.IsNullOrEmpty(tt.SourceDirectory) && Directory.Exists(tt.SourceDirectory))
                    writer.AddTree(tt.SourceDirectory, true);

                writer.AddFile(Context.ProjectDirectory + "\\DravidorFrameworks\\FrameworkProfile.xml");
                writer.AddFile(Context.ProjectDirectory + "\\AdditionalFlags.json");
                writer.AddFile(Context.ProjectDirectory + "\\PatchedProfile.json");
                // Extra source directories are relative to the source directory; redundant
                // relative prefixes are removed before combining. A failure on one entry is
                // swallowed so the remaining directories are still added.
                foreach (var dir in DataExtensions.EnsureNotNull<string>((Context.Configuration.BuildSubsystemSettings as MbedBuildSubsystemSettings)?.ExtraSourceDirectories))
                {
                    try
                    {
                        string extraDir = Path.Combine(Context.SourceDirectory, Context.PathTools.RemoveRedundantRelativeDirPrefixes(dir));
                        writer.AddTree(Path.GetFullPath(extraDir), true);
                    }
                    catch
                    {
                    }
                }

                // Reached only if nothing above threw; otherwise the outer catch logs the error
                // and no file is written.
                writer.Save(snapshotFile);
            }

        }
        catch (Exception ex)
        {
            AppLogging.Instance.LogException(ex, "failed to build the canonical build system state snapshot");
        }

        return default(BuildResult);
    }

    /// <summary>
    /// Returns null when the workspace directory holds no project snapshot file, meaning the dumper
    /// session has not written one yet. Otherwise it loads the snapshot, rewrites its paths,
    /// discovers headers and library layout, and hands off to ConfigureTestBuildLayout.
    /// </summary>
    protected override ProjectEntry[] AnalyzeProject(IEnumerable<string> importBlacklist)
    {
        Host.ReportProgress(this, new ProgressMessage("Analyzing project structure...", -1d));
        var context = Context ?? throw new Exception("Missing project context");
        var settingsFile = context
            .GetService<FrameworkService>(true)
            .LoadFrameworkSet(context, true);

        // This is the same workspace directory that CreateBuildSession creates and that the dumper
        // server writes its response file into.
        string externalProjectDir = Path.Combine(((ProjectBase)context).BaseDirectory, WorkspaceDirectoryName);
        string projectSnapshotFile = Path.Combine(externalProjectDir, ProjectSnapshotFileName);
        
        if (!File.Exists(projectSnapshotFile))
            return null;
        var snapshotProject = new ProjectFile(projectSnapshotFile);

        // Both paths are relative to the source directory. Keys recorded under the workspace
        // directory are moved below so that they point at the project directory instead.
        string externalProjectPath = PathUtils.GetRelativePath(context.SourceDirectory, context.ProjectDirectory, false);
        string snapshotFileProjectPath = PathUtils.GetRelativePath(context.SourceDirectory, externalProjectDir, false);

        ProjectEntry primary = new ProjectLoader(snapshotProject, settingsFile).Load(externalProjectPath, snapshotFileProjectPath, externalProjectDir);

        // The mapping is rebuilt rather than edited in place because the keys themselves change.
        // Example: with workspace path "A\W" and project path "A", key "A\W\lib\x.c" becomes
        // "A\lib\x.c". If two rewritten keys are equal, the later one overwrites the earlier.
        if (primary?.Libraries?.FileMapping != null)
        {
            var nn = primary.Libraries.FileMapping.Values.ToArray();
            primary.Libraries.FileMapping = new Dictionary<ResourcePath, LibraryGraph.ItemMetadata>();
            foreach (var n in nn)
            {
                if(n.Key.Path.StartsWith(snapshotFileProjectPath+"\\"))
                    n.Key = new ResourcePath(n.Key.Base, externalProjectPath + n.Key.Path.Substring(snapshotFileProjectPath.Length));

                primary.Libraries.FileMapping[n.Key] = n;
            }
        }
        // Header discovery runs before the layout pass, so the AdditionalFiles it fills in can be
        // redistributed to libraries by PopulateLayoutManager3.
        if (primary?.Libraries?.FileMapping != null)
        {
            DiscoverHeaderFiles(primary.Libraries, primary.Resolver);
            PopulateLayoutManager2(context, primary.Libraries, primary.Resolver, settingsFile.SourceRoot);
        }
        // Each directory under the EFP base becomes an external library entry keyed by its folder
        // name. Those directories are also passed as root paths, so sources outside the project
        // can be matched to them.
        if (settingsFile.ExtraFrameworks != null)
        {
            var extraFileMappings = new Dictionary<string, LibraryGraph.ItemMetadata>();
            var snapshotDirs = Directory.GetDirectories(ToolchainRegistry.Settings.Directories.EFPBase);
            var projectDir = primary.Resolver;
            foreach(var dir in snapshotDirs)
                extraFileMappings[Path.GetFileName(dir)] = new LibraryGraph.ItemMetadata() { IsExternal = true, Node = new FileNode(projectDir.MakeSubfile(dir).AsSubdirectory()) { DirectoryPath = dir }, Key = projectDir.MakeSubfile(dir) };
            PopulateLayoutManager3(context, primary.Libraries, primary.Resolver, extraFileMappings, snapshotDirs);
        }
        return ConfigureTestBuildLayout(externalProjectDir, primary, settingsFile, externalProjectPath, snapshotFileProjectPath);
    }

    /// <summary>
    /// Returns only the primary entry unless tests are enabled, the unit-test feature flag is on,
    /// and both the test case list and the test project file exist. Otherwise it attaches each test
    /// case to a framework node and returns the primary entry plus a second entry holding the test
    /// library.
    /// </summary>
    ProjectEntry[] ConfigureTestBuildLayout(string externalProjectDir, ProjectEntry primary, FrameworkService.FrameworkSet settingsFile, string projectPath, string snapshotFileProjectPath)
    {
        if(!TestsEnabled || !FeatureFlags.IsEnabled(FeatureFlags.Feature.MbedUnitTests, false))
            return new[] { primary };

        string mbedTestCaseFile = Path.Combine(externalProjectDir, TestCaseResourceFileName);
        string mbedProjectLibraryFile = Path.Combine(externalProjectDir, TestProjectFileName);
        if (!File.Exists(mbedTestCaseFile) || !File.Exists(mbedProjectLibraryFile))
            return new[] { primary };

        var testCases = XmlTools.LoadObject<MbedTestCaseList>(mbedTestCaseFile);

        var testLibrary = new ProjectLoader(new ProjectFile(mbedProjectLibraryFile), settingsFile).LoadLibraries();

        List<FileNode> frameworks = new List<FileNode>();
        SourceNodeBase projectDir = null;
        // The first FolderNode found becomes the fallback owner for test cases. FileNodes that
        // have a Root are kept as candidate frameworks, matched below by path prefix.
        foreach (var k in primary.Libraries.FileMapping.Values)
        {
            if(k.Node is FolderNode pd && projectDir == null)
                projectDir = pd;
            else if (k.Node is FileNode fw && fw.Root != null)
                frameworks.Add(fw);
        }

        // Applies the same workspace-to-project path rewrite that AnalyzeProject applies to the
        // primary mapping.
        foreach (var p in testLibrary.FileMapping.Values)
        {
            if (p.Key.Path.StartsWith(snapshotFileProjectPath + "\\"))
                p.Key = new ResourcePath(p.Key.Base, projectPath + p.Key.Path.Substring(snapshotFileProjectPath.Length));
        }

        var testCaseLibraries = GetAllTestCaseLibraries(testCases, testLibrary);

        for (int i = 0; i < testCaseLibraries.Length; i++)
        {
            var tc = testCaseLibraries[i];
            if (tc.TestCase.FullPath == null)
                continue;

            // The first framework whose root path prefixes the test case path (ignoring case)
            // receives the test case; otherwise the project folder does. When neither exists, the
            // test case is skipped.
            SourceNodeBase fw = frameworks.FirstOrDefault(file => tc.TestCase.FullPath.StartsWith(file.Root.Path, StringComparison.InvariantCultureIgnoreCase)) ?? projectDir;
            if (fw == null)
                continue;
            if (fw.TestCases == null)
                fw.TestCases = new List<TestCaseEntry>();
            // When a test binary was matched to this test case, its node is replaced by a file set
            // of every relevant file found recursively under the test case directory, with paths
            // relative to that directory.
            if (tc.Library != null)
            {
                var testCaseDir = new PathResolver(tc.TestCase.FullPath ?? fw.Root.Path, TextFileEncoding.Default);
                tc.Library.Node = new FileSetBinding(testCaseDir)
                {
                    Files = DataExtensions.ArraySelect<string, ResourcePath>(FileSearch.GetFiles(tc.TestCase.FullPath, "*", SearchOption.AllDirectories).Where(ExtensionFilter.IsRelevantFile), testCaseDir.MakeSubfile)
                };
            }

            // The test case is attached even when no binary library was matched.
            fw.TestCases.Add(tc);
        }

        return new ProjectEntry[] { primary, new StructureResult(testCases) { Resolver = primary.Resolver, Libraries = testLibrary } };
    }

    /// <summary>
    /// Builds a map from each reported test path (leading ".\" removed) to a new entry. For every
    /// library key, it tries directory suffixes of growing length, shortest first, and the first
    /// hit takes the library. Example: "C:\b\TESTS\foo\bar\app.bin" tries "bar", then "foo\bar",
    /// then "TESTS\foo\bar", then "b\TESTS\foo\bar". The file name and the first component are
    /// never part of a candidate. Entries that never match are still returned.
    /// </summary>
    static TestCaseEntry[] GetAllTestCaseLibraries(MbedTestCaseList testCases, LibraryGraph extractedLibrary)
    {
        var testCaseDirs = DataExtensions.ToOverridingDictionary(testCases.AllTestCases, t => ToRelativePath(t.ReportedPath), t => new TestCaseEntry { TestCase = t }, StringComparer.InvariantCultureIgnoreCase);
        foreach (var lib in extractedLibrary.FileMapping)
        {
            bool found = false;
            var path = lib.Key.FullPath.Split(new[] { '\\', '/' });
            for (int i = 1; i < path.Length - 1; i++)
            {
                string testCasePath = string.Join("\\", path.Skip(path.Length - i - 1).Take(i).ToArray());
                TestCaseEntry tcLib;
                if (testCaseDirs.TryGetValue(testCasePath, out tcLib))
                {
                    tcLib.Library = lib.Value;
                    found = true;
                    break;
                }
            }
            if (!found)
                AppLogging.Instance.LogMessage("Could not find a test case binary corresponding to " + lib.Key);
        }

        return testCaseDirs.Values.ToArray();
    }

    /// <summary>
    /// Only a leading ".\" is removed: ".\TESTS\a\b" becomes "TESTS\a\b". Forward-slash forms such
    /// as "./TESTS" are returned unchanged.
    /// </summary>
    static string ToRelativePath(string supposedlyWindowsAbsolutePath)
    {
        if (supposedlyWindowsAbsolutePath.StartsWith(".\\"))
            return supposedlyWindowsAbsolutePath.Substring(2);
        return supposedlyWindowsAbsolutePath;
    }

    /// <summary>
    /// Hands each entry whose first path segment names a library in libraryFiles to that library.
    /// It calls action with the path made relative to the library's root, then removes the entry
    /// from the list. Paths with no separator are never matched.
    /// </summary>
    void PopulateLayoutManager<T>(List<T> entries, Dictionary<string, LibraryGraph.ItemMetadata> libraryFiles, Func<T, ResourcePath> getPath, Action<T, LibraryGraph.ItemMetadata, FileNode, ResourcePath> action, FolderNode relevantFramework, string[] rootPaths = null)
    {
        // Matched entries are removed in contiguous runs. A run is removed only when a new one
        // begins, and i is moved back by its length. Example: for [match, match, miss, match],
        // reaching index 3 removes indices 0 to 1 and sets i to 1. The last run is removed after
        // the loop, leaving only the miss.
        int contigBlockStart = -1;
        int contigBlockEnd = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            var fr = entries[i];
            ResourcePath path = getPath(entries[i]);
            string normalized = path.Path;
            int index = normalized.IndexOfAny(new[] { '/', '\\' });
            if (index != -1)
            {
                string first = normalized.Substring(0, index);
                // For a ".." or drive-letter prefix, the name of the first root path that contains
                // the full path is used instead. If no root matches, ".." or the drive name itself
                // is looked up.
                if (first == ".." || first.EndsWith(":"))
                {
                    string windowsPath = path.FullPath.Replace('/', '\\');
                    foreach (var d in DataExtensions.WhereNotNull(DataExtensions.EnsureNotNull(rootPaths)))
                        if (windowsPath.StartsWith(d + "\\", StringComparison.InvariantCultureIgnoreCase))
                        {
                            first = PathNames.GetName(d);
                            break;
                        }
                }
                LibraryGraph.ItemMetadata lst;
                if (libraryFiles.TryGetValue(first, out lst))
                {
                    // The cast assumes every library record holds a FileNode. Any other node type
                    // throws, and the caller's catch logs it.
                    FileNode framework = (FileNode)lst.Node;
                    action(fr, lst, framework, path.RemovePrefix(framework.Root));

                    if (i == contigBlockEnd)
                        contigBlockEnd++;
                    else
                    {
                        if(contigBlockStart != -1)
                        {
                            entries.RemoveRange(contigBlockStart, contigBlockEnd - contigBlockStart);
                            i -= (contigBlockEnd - contigBlockStart);
                        }

                        contigBlockStart = i;
                        contigBlockEnd = i + 1;
                    }

                    if (relevantFramework != null)
                        relevantFramework.Libraries?.Add(lst);
                }
            }
        }

        if (contigBlockStart != -1)
            entries.RemoveRange(contigBlockStart, contigBlockEnd - contigBlockStart);
    }


    /// <summary>
    /// Creates one external record per top-level ".bld" or ".lib" file in the source directory,
    /// keyed by its name without extension, so "mbed-os.lib" gives "mbed-os". The extension check
    /// ignores case. A non-empty root directory adds one more record with no file path. The records
    /// then go to PopulateLayoutManager3 with that root as the only root path; a null root is
    /// filtered out there.
    /// </summary>
    void PopulateLayoutManager2(ProjectContext context, LibraryGraph remappedLibraries, PathResolver manager, string rootDirectory)
    {
        var allRecords = Directory.GetFiles(context.SourceDirectory, "*.*")
                .Select(f => new
                {
                    SectionName = Path.GetFileNameWithoutExtension(f),
                    Path = f,
                    Extension = Path.GetExtension(f).ToLower(),
                    File = true,
                }).Where(f => f.Extension == ".bld" || f.Extension == ".lib");

        if (!DataExtensions.IsNullOrEmpty(rootDirectory))
            allRecords = DataExtensions.AppendSlow(allRecords, new { SectionName = PathNames.GetName(rootDirectory), Path = rootDirectory, Extension = (string)null, File = false });

        var allRecordsDic = DataExtensions.ToOverridingDictionary(allRecords, r => r.SectionName, r => new LibraryGraph.ItemMetadata
        {
            IsExternal = true,
            Node = new FileNode(manager.MakeSubfile(r.SectionName).AsSubdirectory()) { FilePath = r.File ? r.Path : null },
            Key = manager.MakeSubfile(r.Path),
        }, StringComparer.InvariantCultureIgnoreCase);
        PopulateLayoutManager3(context, remappedLibraries, manager, allRecordsDic, new[] { rootDirectory });
    }

    /// <summary>
    /// For each non-external library, sources and additional files whose paths begin with a
    /// record's name are moved into that record, with paths made relative to it. Every record is
    /// then put into the mapping and listed under the first non-external library. Any failure is
    /// logged, and changes made before it stay in place.
    /// </summary>
    void PopulateLayoutManager3(ProjectContext context, LibraryGraph remappedLibraries, PathResolver manager, Dictionary<string, LibraryGraph.ItemMetadata> allRecordsDic, string[] rootPaths)
    {
        try
        {
            foreach (var lib in remappedLibraries.FileMapping.Values)
            {
                if (!lib.IsExternal)
                {
                    // A library with no node gets an empty folder node, so the matched records
                    // have somewhere to be listed.
                    if (lib.Node == null)
                        lib.Node = new FolderNode(manager);
                    PopulateLayoutManager(lib.Sources, allRecordsDic, f => f.Details.FilePath, (f, record, node, shortName) => { f.Details.FilePath = shortName; record.Sources.Add(f); }, lib.Node as FolderNode, rootPaths);
                    var fw = lib.Node as FolderNode;
                    if(fw != null)
                    {
                        // The files are copied into a list because PopulateLayoutManager removes
                        // the entries it matches. The unmatched rest is written back.
                        var files = (fw?.AdditionalFiles ?? new ResourcePath[0]).ToList();
                        PopulateLayoutManager(files, allRecordsDic, f => f, (f, record, fwMan, shortName) => { fwMan.ExtraFiles.Add(shortName); }, lib.Node as FolderNode, rootPaths);
                        fw.AdditionalFiles = files.ToArray();
                    }
                }
            }
            // The mapping is changed only after the loop above has finished enumerating its
            // values.
            var projectFw = remappedLibraries.FileMapping.Values.FirstOrDefault(v => !v.IsExternal)?.Node as FolderNode;
            foreach (var t in allRecordsDic.Values)
            {
                remappedLibraries.FileMapping[t.Key] = t;
                if (projectFw != null)
                    projectFw.Libraries?.Add(t);
            }
        }
        catch (Exception ex)
        {
            AppLogging.Instance.LogException(ex, "failed to extract mbed libraries");
        }
    }

    /// <summary>
    /// For each library, this gathers the files in every header search directory its sources use
    /// and stores them as the folder node's AdditionalFiles. Only the top level of each directory
    /// is read. Failures on one directory are logged and skipped; any other failure stops discovery
    /// for all remaining libraries.
    /// </summary>
    void DiscoverHeaderFiles(LibraryGraph profile, PathResolver manager)
    {
        try
        {
            IgnoreFilter mbedIgnoreReader = new IgnoreFilter(".mbedignore");
            foreach (var t in DataExtensions.EnsureNotNull(profile.FileMapping))
            {
                if (t.Value.Node == null)
                    t.Value.Node = new FolderNode(manager);
                var extraFiles = new List<ResourcePath>();
                var headerDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                var physicalDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                var processedHeaderProvidingFiles = new HashSet<LibraryGraph.LibraryFile>();

                // Header paths are resolved against the node's physical path, or against the
                // shared resolver when the node has none.
                PathResolver physicalDir = t.Value?.Node?.PhysicalPath ?? manager;

                foreach (var file in t.Value.Sources)
                {
                    foreach (var hph in file.Details.HeaderProvidingFiles)
                    {
                        if (hph.IsFallbackLocation)
                        {
                            //Only process every file once
                            if (processedHeaderProvidingFiles.Contains(hph))
                                continue;
                            processedHeaderProvidingFiles.Add(hph);
                        }

                        // Only File and Missing entries are read. A directory is skipped if its
                        // search path was already handled, or if it resolves to a physical
                        // directory already read for this library.
                        foreach (var x in new HeaderScanner(null).FindFiles(hph.HeaderSearchPath, false).Entries)
                            if (x.Type == HeaderScanner.NodeKind.File || x.Type == HeaderScanner.NodeKind.Missing)
                            {
                                try
                                {
                                    if (headerDirectories.Contains(x.FullPath))
                                        continue;
                                    headerDirectories.Add(x.FullPath);
                                    var headerRoot = physicalDir.MakeSubfile(x.FullPath).FullPath;
                                    if (physicalDirectories.Contains(headerRoot))
                                        continue;
                                    physicalDirectories.Add(headerRoot);

                                    string[] allEntries;
                                    // A directory that does not exist adds nothing instead of
                                    // throwing.
                                    if (Directory.Exists(headerRoot))
                                        allEntries = Directory.GetFiles(headerRoot).Where(n => ExtensionFilter.IsRelevantFile(n)).ToArray();
                                    else
                                        allEntries = new string[0];
                                    foreach (var child in allEntries)
                                    {
                                        // mbed_config.h (ignoring case) is always kept, even if
                                        // the .mbedignore filter would reject it, and it is
                                        // resolved relative to its own directory. Other files are
                                        // kept only if the filter does not ignore them.
                                        if (Path.GetFileName(child).ToLower() == @"mbed_config.h")
                                            extraFiles.Add(new PathResolver(Path.GetDirectoryName(child), TextFileEncoding.Default).MakeSubfile(child));
                                        else if (!mbedIgnoreReader.IsIgnored(child, null))
                                            extraFiles.Add(physicalDir.MakeSubfile(child));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppLogging.Instance.LogException(ex, "failed to enumerate headers from " + x.FullPath);
                                }
                            }
                    }
                }

                // Only folder nodes receive the collected files; for any other node type they are
                // dropped.
                if (t.Value.Node is FolderNode fw)
                    fw.AdditionalFiles = extraFiles.ToArray();
            }
        }
        catch (Exception ex)
        {
            AppLogging.Instance.LogException(ex, "failed to discover header files for mbed project");
        }
    }

    /// <summary>
    /// Removes lines that start with "GCC_ARM_PATH" (exact case) from an existing .mbed file. The
    /// file is rewritten only when a line was removed; a missing file is left alone.
    /// </summary>
    void CleanupEnvironmentVariablesFile(string filePath)
    {
        if (File.Exists(filePath))
        {
            string[] allLines = File.ReadAllLines(filePath);
            string[] linesToKeep = allLines.Where(line => !line.StartsWith("GCC_ARM_PATH")).ToArray();
            if (allLines.Length != linesToKeep.Length)
                File.WriteAllLines(filePath, linesToKeep);
        }
    }

    /// <summary>
    /// Prepares the workspace directory and hides its parent. It strips GCC_ARM_PATH from the
    /// project and user .mbed files, and runs deploy first when SaveSnapshotEnabled is set. It then
    /// queues the dumper sessions and starts the first; the returned sequence runs the rest.
    /// </summary>
    protected override BuildSession CreateBuildSession(IOutputSink outputSink)
    {
        var context = Context ?? throw new Exception("Missing project context");
        var settingsFile = context
            .GetService<FrameworkService>(true)
            .LoadFrameworkSet(context, true);

        string projectToWriteTo = Path.Combine(((ProjectBase)context).BaseDirectory, WorkspaceDirectoryName);
        Directory.CreateDirectory(projectToWriteTo);
        DirectoryUtils.MarkHidden(Path.GetDirectoryName(projectToWriteTo));

        string commandDumperRoot = ToolchainRegistry.GetInstallDir("GCCCommandDumper");
        CleanupEnvironmentVariablesFile(Path.Combine(settingsFile.SettingsFileDir, ".mbed"));
        // If USERPROFILE is unset, Path.Combine receives null and throws.
        CleanupEnvironmentVariablesFile(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), ".mbed", ".mbed"));

        // Deploy runs synchronously, so an abort during it throws OperationCanceledException
        // before any session is created.
        if (SaveSnapshotEnabled)
            RunMbedDeploy(settingsFile, projectToWriteTo);

        var sessionSequence = new DumperSessionSequence(outputSink, this);
        try
        {
            // Each DumperSession launches its dumper server in its constructor. If creating the
            // second session throws, the catch disposes the sessions already added so their
            // servers are stopped.
            sessionSequence.AddSession(CreateSingleQueryObject(sessionSequence, settingsFile, projectToWriteTo, commandDumperRoot, false), "Querying project structure");
            if(TestsEnabled)
                sessionSequence.AddSession(CreateSingleQueryObject(sessionSequence, settingsFile, projectToWriteTo, commandDumperRoot, true), "Querying test structure");
        }
        catch
        {
            sessionSequence.Dispose();
            throw;
        }
        sessionSequence.Start();
        return sessionSequence;
    }

    /// <summary>
    /// Pairs one build command runner with a separate dumper server process; both sides share the
    /// same instance id. The constructor starts the server, Start runs the build, and Dispose stops
    /// the server.
    /// </summary>
    class DumperSession : CommandSession
    {
        readonly string DumperExePath;
        readonly string InstanceId;
        readonly CommandRunner Runner;
        readonly Process ServerProcess;
        readonly IDisposable ServerJob;

        public DumperSession(string glueAppPath, string sessionID, string responseFileDst, CommandRunner runner)
            : base(runner)
        {
            DumperExePath = glueAppPath;
            InstanceId = sessionID;
            Runner = runner;
            // IsDebug is false, so the constructor empties the response file and launches the
            // server every time.
            if (!IsDebug)
            {
                File.WriteAllText(responseFileDst, "");
                ServerProcess = StartCommandLineApp("--com_dravidor_start_dump_server \"" + responseFileDst + "\"");
                // The server is placed in a process job whose handle is released in Dispose.
                ServerJob = ProcessJobs.CreateJob(true, new Process[] { ServerProcess });
            }
        }

        Process StartCommandLineApp(string arguments)
        {
            // The instance id set here matches the one CreateSingleQueryObject puts into the
            // compile command's environment. Both output streams are read asynchronously into the
            // application log.
            Process proc = Process.Start(new ProcessStartInfo(DumperExePath, arguments) { UseShellExecute = false, CreateNoWindow = true, EnvironmentVariables = { ["DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE"] = InstanceId }, RedirectStandardError = true, RedirectStandardOutput = true });
            proc.OutputDataReceived += AsyncOutputDataReceivedHandler;
            proc.ErrorDataReceived += AsyncOutputDataReceivedHandler;
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
            return proc;
        }

        private void AsyncOutputDataReceivedHandler(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                AppLogging.Instance.LogMessage(e.Data);
        }

        bool IsDebug
        {
            get
            {
                return false;
            }
        }

        public void Start()
        {
            Runner.Start();
        }

        /// <summary>
        /// Disposes the runner, then launches a stop command and waits up to 5 seconds for it or
        /// the server to exit. If the stop command did not finish first with exit code 0 and the
        /// server is still running, the server is killed and an exception is thrown. The server
        /// must then exit within 5 more seconds with code 0, or it is killed and an exception is
        /// thrown.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            var proc = StartCommandLineApp("--com_dravidor_stop_dump_server");
            try
            {
                // WhereNotNullArray keeps the order, so index 0 is always the stop command. A
                // timeout returns WaitTimeout, which also counts as failure.
                var waitHandles = new WaitHandle[] { WaitHandleFactory.FromProcess(proc), ServerProcess == null ? null : WaitHandleFactory.FromProcess(ServerProcess) };
                if (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(waitHandles), 5000) != 0 || proc.ExitCode != 0)
                {
                    // When ServerProcess is null, the negated null-conditional is null, so the
                    // comparison is false and nothing is killed.
                    if (!ServerProcess?.HasExited == true)
                    {
                        try
                        {
                            ServerProcess.Kill();
                        }
                        catch { }
                        throw new Exception("Failed to stop the command line dumper server");
                    }
                }
                if (ServerProcess != null)
                    if (!ServerProcess.WaitForExit(5000) || ServerProcess.ExitCode != 0)
                    {
                        try
                        {
                            ServerProcess.Kill();
                        }
                        catch { }
                        throw new Exception("Command line dump server did not exit correctly");
                    }
                if (IsDebug)
                    ToolchainRegistry.InvokeOnUIThread(() => DebugNotice.Show("Please confirm that the debug build of the command line dumper has finished processing"));
            }
            finally
            {
                // The stop process and the job are released whether or not the checks above threw.
                proc.Dispose();
                ServerJob?.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs its sessions one after another and acts as the output sink for each session's runner. A
    /// session that ends with exit code 0 and is not the last one starts the next. Any other ending
    /// is passed to the outer sink, which ends the whole sequence. Example: if the first of two
    /// sessions exits with 1, the second never starts.
    /// </summary>
    class DumperSessionSequence : BuildSession, IDisposable, IOutputSink
    {
        struct SessionEntry
        {
            public readonly DumperSession Session;
            public readonly string Label;

            public SessionEntry(DumperSession session, string label)
            {
                Session = session;
                Label = label;
            }
        }

        readonly List<SessionEntry> Sessions;
        readonly IOutputSink OutputSink;
        readonly MbedProjectProvider Owner;
        /// <summary>
        /// Set by StartSession, so Abort reaches only the session that is running.
        /// </summary>
        DumperSession CurrentSession;

        public DumperSessionSequence(IOutputSink outputSink, MbedProjectProvider owner)
        {
            Sessions = new List<SessionEntry>();
            OutputSink = outputSink;
            Owner = owner;
        }

        /// <summary>
        /// Every session is disposed even if an earlier one throws. Afterwards the first exception
        /// is rethrown and the rest are dropped.
        /// </summary>
        public void Dispose()
        {
            Exception firstError = null;
            foreach (var entry in Sessions)
            {
                try
                {
                    entry.Session.Dispose();
                }
                catch (Exception ex)
                {
                    if (firstError == null)
                        firstError = ex;
                }
            }
            if (firstError != null)
                throw firstError;
        }

        public void LineReceived(ProcessHandle handle, OutputSource source, string line)
        {
            OutputSink?.LineReceived(handle, source, line);
        }

        public void SessionTerminated(ProcessHandle handle, int? exitCode)
        {
            // A handle that belongs to no session gives a null index, so its termination is passed
            // straight to the outer sink.
            int? index = DataExtensions.IndexOf(Sessions, s => s.Session.Handle == handle);
            if (index.HasValue && index < Sessions.Count - 1 && exitCode == 0)
            {
                StartSession(Sessions[index.Value + 1]);
                return;
            }

            OutputSink?.SessionTerminated(handle, exitCode);
        }

        public void Start()
        {
            // Needs at least one added session; with none, indexing the list throws.
            StartSession(Sessions[0]);
        }

        void StartSession(SessionEntry entry)
        {
            // A "=== label ===" header is sent to the outer sink under the session's handle before
            // the session starts.
            OutputSink?.LineReceived(entry.Session.Handle, OutputSource.StdOut, "=== " + entry.Label + " ===");
            Owner.Host.ReportProgress(Owner, new ProgressMessage(entry.Label + "...", -1d));
            CurrentSession = entry.Session;
            entry.Session.Start();
        }

        public void AddSession(DumperSession session, string label)
        {
            Sessions.Add(new SessionEntry(session, label));
        }

        public void Abort()
        {
            CurrentSession?.Abort();
        }
    }


    /// <summary>
    /// Builds one dumper session that writes either the project snapshot or the test project file.
    /// In test mode it first lists the tests, sorts them into active and inactive by the host's
    /// state, saves that list for ConfigureTestBuildLayout, and builds only the active ones.
    /// </summary>
    DumperSession CreateSingleQueryObject(IOutputSink outputSink, FrameworkService.FrameworkSet settingsFile, string projectToWriteTo, string commandDumperRoot, bool generateTestBuild)
    {
        string glueAppPath = Path.Combine(commandDumperRoot, @"FastGCCCommandDumper.exe");

        // A fresh id per session keeps two consecutive sessions' dumper traffic apart.
        string sessionID = Guid.NewGuid().ToString();
        string responseFile = Path.Combine(projectToWriteTo, generateTestBuild ? TestProjectFileName : ProjectSnapshotFileName);
        MbedUnitTestBuildContext unitTestBuildContext = null;
        
        if (generateTestBuild)
        {
            Host.ReportProgress(this, new ProgressMessage("Locating unit tests...", -1d));
            var testCases = GetMbedTestCases(settingsFile, projectToWriteTo, commandDumperRoot);
            if(testCases.Length == 0)
                BackgroundActions?.RecordTextOutput("Warning: mbed did not report any test cases", false, null);

            var enabledTests = new MbedTestCaseList();
            foreach (var tc in testCases)
            {
                switch(Host.GetTestCaseState(tc))
                {
                    case MbedTestCaseState.Enabled:
                        enabledTests.ActiveTestCases.Add(tc);
                        break;
                    case MbedTestCaseState.Disabled:
                        enabledTests.InactiveTestCases.Add(tc);
                        break;
                    default:
                        // Test cases in any state other than Enabled or Disabled go into neither
                        // list, so they are not saved.
                        continue;
                }
            };

            unitTestBuildContext = new MbedUnitTestBuildContext() { Mode = MbedUnitTestBuildContext.UnitTestMode.BuildTests, SelectedTestCases = enabledTests.ActiveTestCases.ToArray() };

            string dstFile = Path.Combine(projectToWriteTo, TestCaseResourceFileName);

            XmlTools.SaveObject(enabledTests, dstFile);
        }

        CommandLineAction dumpToResponseFile = settingsFile.ConstructCompileCommand(projectToWriteTo, new CommandDumperExtension(ToolchainSubtype.GCC, commandDumperRoot), unitTestBuildContext, false);
        dumpToResponseFile.Environment.Records.Add(new ModifiedEnvirionment.Record("DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE", sessionID));

        // When background actions exist, the runner's output is recorded there, and the record is
        // disposed once the process terminates.
        var tr = BackgroundActions?.RegisterBackgroundAction(dumpToResponseFile, null);

        var commandRunner = new CommandRunner(dumpToResponseFile, outputSink, ProjectBase.GetBuildEnvironment(false), false, (JobOptions.Callback)null, true);
        if (tr != null)
        {
            commandRunner.TextOutputAvailable += (s, c) => tr.RecordTextOutput(c, s == OutputSource.StdError);
            commandRunner.ProcessTerminated += c => tr.Dispose();
        }

        return new DumperSession(glueAppPath, sessionID, responseFile, commandRunner);
    }

    /// <summary>
    /// Runs the configured compile command with its arguments replaced by "deploy" and blocks until
    /// it completes. The output goes to a background action record when one is available.
    /// </summary>
    void RunMbedDeploy(FrameworkService.FrameworkSet deviceFamily, string projectToWriteTo)
    {
        var mb = new CommandEvents();

        CommandLineAction args = deviceFamily.ConstructCompileCommand(projectToWriteTo, FrameworkService.CreateCommandExtension(Context.Toolchain), null, false);
        args.Arguments = "deploy";

        var tr = BackgroundActions?.RegisterBackgroundAction(args, null);

        try
        {
            mb.LineReceivedEvent += (handle, stream, line) => tr?.RecordTextOutput(line, stream == OutputSource.StdError);
            using (var p = new CommandRunner(args, mb, ProjectBase.GetBuildEnvironment(false), false, (JobOptions.Callback)null, true))
            {
                p.Start();
                // Index 0 is the completed event. A set abort event stops the process and throws
                // OperationCanceledException; a null abort event is filtered out, so the call then
                // waits for completion alone.
                if (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(new ManualResetEvent[] { mb.CompletedEvent, AbortEvent })) != 0)
                {
                    p.StopSynchronously();
                    throw new OperationCanceledException();
                }
            }
        }
        finally
        {
            tr?.Dispose();
        }
    }

    /// <summary>
    /// Runs the build in list-tests mode, with the same completion and abort handling as
    /// RunMbedDeploy. It then parses the captured lines into test cases.
    /// </summary>
    MbedTestCase[] GetMbedTestCases(FrameworkService.FrameworkSet loadedDevice, string intDir, string commandDumperRoot)
    {
        MbedUnitTestBuildContext unitTestBuildContext = new MbedUnitTestBuildContext() { Mode = MbedUnitTestBuildContext.UnitTestMode.ListTests };

        CommandLineAction args = loadedDevice.ConstructCompileCommand(intDir, new CommandDumperExtension(ToolchainSubtype.GCC, commandDumperRoot), unitTestBuildContext, false);

        var mb = new CommandEvents();

        var tr = BackgroundActions?.RegisterBackgroundAction(args, null);

        try
        {
            mb.LineReceivedEvent += (handle, s, c) => tr?.RecordTextOutput(c, s == OutputSource.StdError);
            using (var p = new CommandRunner(args, mb, ProjectBase.GetBuildEnvironment(false), false, (JobOptions.Callback)null, true))
            {
                p.Start();
                if (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(new ManualResetEvent[] { mb.CompletedEvent, AbortEvent })) != 0)
                {
                    p.StopSynchronously();
                    throw new OperationCanceledException();
                }
            }
        }
        finally
        {
            tr?.Dispose();
        }

        var regexes = RegularExpressionCollection.Instance.BuildMessages.Mbed;
        var tests = new List<MbedTestCase>();

        // A test-case line starts a new record, and name and path lines fill it in. A record is
        // added once both its name and full path are set, then a new one begins. A path that
        // cannot be resolved is logged, and the record stays incomplete.
        MbedTestCase tc = default(MbedTestCase);
        foreach (var line in mb.Lines)
        {
            if (regexes.TestCase.IsMatch(line))
            {
                tc = new MbedTestCase();
                continue;
            }

            RegexMatch m;
            if ((m = regexes.TestCaseName.Match(line)).Success)
                tc.Name = m.Groups[1].Value;
            else if ((m = regexes.TestCasePath.Match(line)).Success)
            {
                try
                {
                    tc.ReportedPath = m.Groups[1].Value;
                    // The full path is resolved against the command's working directory. The
                    // reported path is kept as it was printed, because GetAllTestCaseLibraries
                    // later matches on it.
                    tc.FullPath = Path.GetFullPath(Path.Combine(args.WorkingDirectory, m.Groups[1].Value));
                }
                catch(Exception ex)
                {
                    AppLogging.Instance.LogException(ex, "failed to path from mbed test report: " + line);
                }
            }


            if (tc.Name != null && tc.FullPath != null)
            {
                tests.Add(tc);
                tc = new MbedTestCase();
            }
        }

        return tests.ToArray();
    }
}
