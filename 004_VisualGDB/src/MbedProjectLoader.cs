/*
 * Works out the structure of an mbed project by running its build under a command dumper and then
 * reading the recorded compiler commands back. StartStructureQueries prepares the code database
 * directory and can run mbed deploy first. It then queues one CommandDumperSession for the project
 * and, when tests are included, a second one for the test build; DumpSessionRunner runs them in
 * turn. Each session starts a dump server process that writes to a harvest file, and Dispose stops
 * that server. LoadProjectStructure later reads those harvest files, rebases paths, finds headers,
 * groups sources into libraries and appends test configurations, while BuildProjectSnapshot
 * records settings, directories and files into a profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// Loads the structure of an mbed project by dumping the commands issued by its build.
/// </summary>
internal partial class MbedProjectLoader : g61
{
    /// <summary>
    /// Initializes an instance of MbedProjectLoader
    /// </summary>
    public MbedProjectLoader(y41 _Backend, h9 _SynchronizationContext, u7 _ProjectContext, wf1 _HandlerResources, bool _CanCreateUnitTestConfiguration, bool _RebuildMbedLibraries)
        : base(_ProjectContext, _HandlerResources, _SynchronizationContext, _Backend.h2.c, _Backend.d3)
    {
        host = _Backend;
        // saveSnapshot carries _RebuildMbedLibraries: StartStructureQueries checks it to decide
        // whether RebuildLibraries runs mbed deploy before the dumps.
        saveSnapshot = _RebuildMbedLibraries;
        // includeTests controls two things: whether a second, test-build dump is queued, and
        // whether AppendUnitTestStructure adds test configurations.
        includeTests = _CanCreateUnitTestConfiguration;
        projectCache = _ProjectContext.f4<c52>(true);
    }

    /// <summary>
    /// Settings are written only when both m.w.g and m.w.f have the mbed settings types. If either
    /// check fails, or any write throws, the profile gets f with m.b.SavedFileName instead.
    /// </summary>
    private void SaveMbedOptionsToProfile(ds.apc _FrameworkProfile)
    {
        if (m.w.g is MbedBuildSubsystemSettings settings && m.w.f is MbedProjectSubsystemSettings targetSettings)
            try
            {
                _FrameworkProfile.k(typeof(MbedBuildSubsystemSettings).Name, settings);
                // When ProjectModeSettings is null, this passes null as the test case states
                // rather than skipping the entry.
                _FrameworkProfile.k(typeof(MbedTestCaseRecord).Name, targetSettings.ProjectModeSettings?.TestCaseStates);
                _FrameworkProfile.k(typeof(ConfiguredFrameworkSet).Name, targetSettings.ReferencedFrameworks);
                _FrameworkProfile.b("SourceDirectory", targetSettings.SourceDirectory);
            }
            catch (Exception ex)
            {
                LoggingHub.v1.g(ex, "failed to save mbed settings to canonical project snapshot file");
                _FrameworkProfile.f(m.b.SavedFileName);
            }
        else
            _FrameworkProfile.f(m.b.SavedFileName);
    }

    /// <summary>
    /// Every path returns default(g61.aou), so the work is done through the profile and ends in its
    /// c call with the error title. Null profiles return at once, and any exception is logged
    /// before that c call is reached.
    /// </summary>
    protected override g61.aou BuildProjectSnapshot(hh[] _Profiles, string _ErrorTitle)
    {
        if (_Profiles == null)
            return default(g61.aou);

        try
        {
            var profile = new ds.apc(new y41.apw());
            SaveMbedOptionsToProfile(profile);

            string rootDir = m.j4;

            // Each immediate subdirectory of the root not in excludeDirs is added with true, and
            // the root itself is added last with false.
            if (System.IO.Directory.Exists(rootDir))
            {
                string auxDir = null;
                string outputDir = CommandRunner.a2.d_2?.c_2()?.CodeDBSubfolderName;

                // When m.a3 lies below rootDir, the part after rootDir and its backslash goes to
                // u.y, and the result becomes one of the directory names to skip. For example,
                // rootDir C:\p and m.a3 C:\p\.visualgdb\x give ".visualgdb\x".
                if (m.a3.StartsWith(rootDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                    auxDir = global::u.y(m.a3.Substring(rootDir.Length + 1), '\\', null);

                // WhereNotNull drops auxDir or outputDir when they are null. Names are compared by
                // directory file name only, ignoring case.
                var excludeDirs = new[] { auxDir, outputDir, ".visualgdb" }.WhereNotNull().ToHashSet(StringComparer.InvariantCultureIgnoreCase);

                //With mbed, make sure we don't add the directory containing the additional build systems (.visualgdb) as additional project location.
                foreach (var sd in Directory.GetDirectories(rootDir))
                    if (!excludeDirs.Contains(Path.GetFileName(sd)))
                        profile.i(sd, true);
                profile.i(rootDir, false);
            }

            // Only the first profile is checked, and its a is added only when it is a non-empty
            // path to an existing directory.
            var theFirstProfile = _Profiles?.FirstOrDefault() as oc2;
            if (theFirstProfile != null && !string.IsNullOrEmpty(theFirstProfile.a) && Directory.Exists(theFirstProfile.a))
                profile.i(theFirstProfile.a, true);

            profile.j(m.a3 + @"\DravidorFrameworks\FrameworkProfile.xml");
            profile.j(m.a3 + @"\AdditionalFlags.json");
            profile.j(m.a3 + @"\PatchedProfile.json");

            // A null ExtraSourceDirectories yields no iterations. Each path is first passed
            // through m.t.j_2, then combined with m.j4 and made absolute. A failure on one path is
            // swallowed so the others are still added.
            foreach (var path in ((m.w.g as MbedBuildSubsystemSettings)?.ExtraSourceDirectories).EnsureNotNull())
                try
                {
                    string fullPath = Path.Combine(m.j4, m.t.j_2(path));
                    profile.i(Path.GetFullPath(fullPath), true);
                }
                catch {}

            // c runs after all the i and j calls. An exception in any earlier step skips it, and
            // the exception is only logged.
            profile.c(_ErrorTitle);
        }
        catch (Exception ex)
        {
            LoggingHub.v1.g(ex, "failed to build the canonical build system state snapshot");
        }

        return default(g61.aou);
    }

    /// <summary>
    /// Returns null when the main harvest file is missing. Otherwise it parses the file, rebases
    /// entries stored under the code database directory, finds headers, moves sources into
    /// libraries, and passes the result to AppendUnitTestStructure.
    /// </summary>
    protected override hh[] LoadProjectStructure(IEnumerable<string> _FilePaths)
    {
        host.p2(this, new VisualGDB.Common_GUI.WPF.BasicStatusMessage("Analyzing project structure...", -1));
        u7 context = m ?? throw new Exception("Missing project context");
        c52.apn toolchain = context.f4<c52>(true).m(context, true);
        // This must match the directory StartStructureQueries gives the dumper, because both
        // combine ((fb1)context).h with magicFolderName.
        string codedbpath = Path.Combine(((fb1)context).h, magicFolderName);
        string harvestedDbCopy = Path.Combine(codedbpath, mbedHarvestDbFileName);

        if (!File.Exists(harvestedDbCopy))
            return null;

        var xmlCodeDB = new ia2(harvestedDbCopy);

        string sourceRelativeTo = RelativePathHelper.c(context.j4, context.a3, false);
        string codeDbDirRelativeTo = RelativePathHelper.c(context.j4, codedbpath, false);

        // codeDbDirRelativeTo and sourceRelativeTo are both relative to context.j4, so the prefix
        // swap below works within one base.
        hh ret = new wd(xmlCodeDB, toolchain).c(sourceRelativeTo, codeDbDirRelativeTo, codedbpath);
        // Keys are rebuilt because entries can change their k. For example, with
        // codeDbDirRelativeTo "build\db" and sourceRelativeTo "src", the key "build\db\main"
        // becomes "src\main", since the kept substring starts with the backslash. If two entries
        // end up with the same key, the later one overwrites the earlier.
        if (ret?.d?.g != null)
        {
            o11.n[] allEntries = ret.d.g.Values.ToArray();
            ret.d.g = new Dictionary<SourceFileItem2, o11.n>();
            foreach (var entry in allEntries)
            {
                if (entry.k.n.StartsWith(codeDbDirRelativeTo + "\\"))
                    entry.k = new SourceFileItem2(entry.k.p, sourceRelativeTo + entry.k.n.Substring(codeDbDirRelativeTo.Length));
                ret.d.g[entry.k] = entry;
            }
        }

        if (ret?.d?.g != null)
        {
            // Headers are found first so that ExpandLibraries can also move the header lists of tp
            // groups into libraries.
            DiscoverHeaders(ret.d, ret.g);
            CollectLibraries(context, ret.d, ret.g, toolchain.f);
        }

        // When toolchain.k is set, each directory under EFPBase becomes a library keyed by its
        // folder name. The same directories are also passed as alternative prefixes, so sources
        // reached through ".." or a drive path can still match. Earlier libraries already have c
        // set and are skipped on this second pass.
        if (toolchain.k != null)
        {
            var libraries = new Dictionary<string, o11.n>();
            string[] libraryDirs = Directory.GetDirectories(CommandRunner.h3.d1.EFPBase);
            MakefileItem root = ret.g;
            foreach (var dir in libraryDirs)
                libraries[Path.GetFileName(dir)] = new o11.n() { c = true, g = new c42(root.f(dir).k()) { c = dir }, k = root.f(dir) };
            ExpandLibraries(context, ret.d, ret.g, libraries, libraryDirs);
        }

        return AppendUnitTestStructure(codedbpath, ret, toolchain, sourceRelativeTo, codeDbDirRelativeTo);
    }

    /// <summary>
    /// Returns just the main structure unless tests are included, the g8 flag is set, and both the
    /// test case list and the test harvest file exist. Otherwise it parses the test harvest,
    /// matches each test case to an owning group, and returns a second v21 entry.
    /// </summary>
    private hh[] AppendUnitTestStructure(string _CodeDBDirectory, hh _Structure, c52.apn _Toolchain, string _SourceRelativeTo, string _CodeDbDirRelativeTo)
    {
        if (!includeTests || !g8.a(g8.b.l, false))
            return new hh[] { _Structure };

        var testCaseListFile = Path.Combine(_CodeDBDirectory, mbedJsonHarvestDbFileName);
        var testHarvestedDb = Path.Combine(_CodeDBDirectory, unitTestHarvestDbFileName);
        if (!File.Exists(testCaseListFile) || !File.Exists(testHarvestedDb))
            return new hh[] { _Structure };

        var allConfigs = BSPEngine.XmlTools.LoadObject<MbedTestCaseList>(testCaseListFile);
        o11 testStructure = new wd(new ia2(testHarvestedDb), _Toolchain).a();
        List<c42> rootResolvers = new List<c42>();
        ob2 fallbackResolver = null;

        // The first tp group found becomes the fallback owner. c42 libraries with a non-null b
        // become candidate owners, checked by path prefix.
        foreach (var c in _Structure.d.g.Values)
            if (c.g is tp fallback && fallbackResolver == null)
                fallbackResolver = fallback;
            else if (c.g is c42 library && ((ob2)library).b != null)
                rootResolvers.Add(library);

        // The same prefix swap as in LoadProjectStructure is applied here, but to each entry's k
        // in place, without rebuilding the dictionary.
        foreach (var patch in testStructure.g.Values)
            if (patch.k.n.StartsWith(_CodeDbDirRelativeTo + "\\"))
                patch.k = new SourceFileItem2(patch.k.p, _SourceRelativeTo + patch.k.n.Substring(_CodeDbDirRelativeTo.Length));

        foreach (var config in ConvertTestCasesToConfigurations(allConfigs, testStructure))
        {
            if (config.c.FullPath == null)
                continue;

            // The owner is the first candidate whose b.g is a case-insensitive prefix of the test
            // path, otherwise the fallback. Tests with no FullPath, or with no owner at all, are
            // skipped.
            ob2 owner = rootResolvers.FirstOrDefault(r => config.c.FullPath.StartsWith(((ob2)r).b.g, StringComparison.InvariantCultureIgnoreCase)) ?? fallbackResolver;
            if (owner == null)
                continue;

            if (owner.a == null)
                owner.a = new List<eb2>();

            // config.b is set only when ConvertTestCasesToConfigurations matched a binary. Its
            // file list is every file under the test directory, at any depth, that passes
            // ProjectRoot.j, made relative to testRoot.
            if (config.b != null)
            {
                MakefileItem testRoot = new MakefileItem(config.c.FullPath ?? owner.b.g, jo1.d);
                config.b.g = new ky(testRoot) { k = uh2.d(config.c.FullPath, "*", SearchOption.AllDirectories).Where(ProjectRoot.j).ArraySelect<string, SourceFileItem2>(testRoot.f) };
            }

            owner.a.Add(config);
        }

        // The test entry shares the main structure's root g and carries the parsed test structure
        // as d.
        return new hh[] { _Structure, new v21(allConfigs) { g = _Structure.g, d = testStructure } };
    }

    /// <summary>
    /// Makes one configuration per distinct normalized ReportedPath, compared without case. It then
    /// attaches each code database entry to the test whose path matches a trailing run of that
    /// entry's folders.
    /// </summary>
    private static eb2[] ConvertTestCasesToConfigurations(MbedTestCaseList _TestCases, o11 _OriginalCodeDB)
    {
        var fileLocationConfigs = _TestCases.AllTestCases.ToOverridingDictionary(k => NormalizePath(k.ReportedPath),
            k => new eb2() { c = k }, StringComparer.InvariantCultureIgnoreCase);

        foreach (var file in _OriginalCodeDB.g)
        {
            bool matched = false;
            // Example: key "a\b\TESTS\x\y\out" gives six parts. folderCount 1 to 4 tries "y",
            // "x\y", "TESTS\x\y" and "b\TESTS\x\y" in that order. The file name and the first part
            // are never used, and the shortest match wins.
            string[] fileFolderParts = file.Key.g.Split(new[] { '\\', '/' });
            for (int folderCount = 1; folderCount < fileFolderParts.Length - 1; folderCount++)
            {
                string testCaseName = String.Join("\\", fileFolderParts.Skip(fileFolderParts.Length - folderCount - 1).Take(folderCount).ToArray());
                if (fileLocationConfigs.TryGetValue(testCaseName, out var match))
                {
                    match.b = file.Value;
                    matched = true;
                    break;
                }
            }

            // Unmatched entries are only logged. Their configurations keep a null b and later get
            // no file list.
            if (!matched)
                LoggingHub.v1.d("Could not find a test case binary corresponding to " + file.Key);
        }

        return fileLocationConfigs.Values.ToArray();
    }

    /// <summary>
    /// Only a leading ".\" is removed, so ".\TESTS\x" becomes "TESTS\x" and matches the
    /// backslash-joined suffixes built above.
    /// </summary>
    static string NormalizePath(string path)
    {
        if (path.StartsWith(".\\"))
            return path.Substring(2);
        return path;
    }

    /// <summary>
    /// For each entry, the first path segment of its name picks a library. If that segment is ".."
    /// or ends with ":", the name of the first alternative prefix of the full path is used instead.
    /// Each matched entry goes to handler with its name rebased by l, and is then removed from
    /// entries, while unmatched entries stay.
    /// </summary>
    private void ExpandSources<_Ty>(List<_Ty> entries, Dictionary<string, o11.n> libraries, Func<_Ty, SourceFileItem2> fileNameGetter, Action<_Ty, o11.n, c42, SourceFileItem2> handler,
        tp proj, string[] alternativePaths)
    {
        // Runs of adjacent matches are removed in one RemoveRange. initialReplaceIndex marks where
        // the current run starts and newCount marks one past its end.
        int initialReplaceIndex = -1, newCount = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            SourceFileItem2 name = fileNameGetter(entries[i]);
            string fileName = name.n;
            int slash = fileName.IndexOfAny(new[] { '/', '\\' });
            if (slash != -1)
            {
                string sub = fileName.Substring(0, slash);
                if (sub == ".." || sub.EndsWith(":"))
                {
                    string path = name.g.Replace('/', '\\');
                    foreach (var prefix in alternativePaths.EnsureNotNull().WhereNotNull())
                        if (path.StartsWith(prefix + "\\", StringComparison.InvariantCultureIgnoreCase))
                        {
                            sub = PathHelper.e(prefix);
                            break;
                        }
                }

                if (libraries.TryGetValue(sub, out var lib))
                {
                    var fileGroup = (c42)lib.g;
                    handler(entry, lib, fileGroup, name.l(((ob2)fileGroup).b));
                    // Example with [A,B,C,D] where only B and D match: B opens the run (1,2). At D
                    // the run is not adjacent, so B is removed and i drops to 2, which opens the
                    // run (2,3). The final RemoveRange leaves [A,C].
                    if (i == newCount)
                        newCount++;
                    else
                    {
                        if (initialReplaceIndex != -1)
                        {
                            entries.RemoveRange(initialReplaceIndex, newCount - initialReplaceIndex);
                            i -= (newCount - initialReplaceIndex);
                        }
                        initialReplaceIndex = i;
                        newCount = i + 1;
                    }

                    // proj.j receives the library once for every matched entry, not once per
                    // library.
                    if (proj != null)
                        proj.j?.Add(lib);
                }
            }
        }

        if (initialReplaceIndex != -1)
            entries.RemoveRange(initialReplaceIndex, newCount - initialReplaceIndex);
    }

    /// <summary>
    /// Only .bld and .lib files at the top of m.j4 are collected, with the extension compared in
    /// lower case. The harvested path is added as a non-local library whose c42 gets a null b.
    /// Names are matched without case.
    /// </summary>
    private void CollectLibraries(u7 _InputContext, o11 project, MakefileItem rootPath, string harvestedPath)
    {
        var libraryFiles = Directory.GetFiles(_InputContext.j4, "*.*").Select(p => new LibraryFile() { Name = Path.GetFileNameWithoutExtension(p), FullPath = p, Extension = Path.GetExtension(p).ToLower(), IsLocal = true })
            .Where(p => p.Extension == ".bld" || p.Extension == ".lib");

        if (!harvestedPath.IsNullOrEmpty())
            libraryFiles = libraryFiles.AppendSlow(new LibraryFile() { Name = PathHelper.e(harvestedPath), FullPath = harvestedPath });

        var libraries = libraryFiles.ToOverridingDictionary(p => p.Name, p => new o11.n() { c = true, g = new c42(rootPath.f(p.Name).k()) { b = p.IsLocal ? p.FullPath : null }, k = rootPath.f(p.FullPath) }, StringComparer.InvariantCultureIgnoreCase);

        // When harvestedPath is null, the array holds only null, which ExpandSources filters out.
        ExpandLibraries(_InputContext, project, rootPath, libraries, new[] { harvestedPath });
    }

    /// <summary>
    /// Only components with c unset are expanded. Their sources, matched by f.c.h, get the rebased
    /// path written back and are moved into the library's b. Their tp headers are moved into the
    /// library group's a. Every library is then added to project.g under its k, with c set, so
    /// later calls skip it.
    /// </summary>
    private void ExpandLibraries(u7 _InputContext, o11 project, MakefileItem rootPath, Dictionary<string, o11.n> libraries, string[] alternativePaths)
    {
        try
        {
            foreach (var component in project.g.Values)
            {
                if (!component.c)
                {
                    if (component.g == null)
                        component.g = new tp(rootPath);

                    ExpandSources(component.b, libraries, f => f.c.h, (_Source, _Library, _File, _ExpandedPath) =>
                    {
                        _Source.c.h = _ExpandedPath;
                        _Library.b.Add(_Source);
                    }, component.g as tp, alternativePaths);

                    if (component.g is tp p)
                    {
                        List<SourceFileItem2> headers = (p?.k ?? new SourceFileItem2[0]).ToList();
                        ExpandSources(headers, libraries, f => f, (_Source, _Library, _File, _ExpandedPath) =>
                        _File.a.Add(_ExpandedPath), component.g as tp, alternativePaths);
                        p.k = headers.ToArray();
                    }
                }
            }

            // The first non-library component in dictionary order also receives every library in
            // its tp j list.
            var proj = project.g.Values.FirstOrDefault(c => !c.c)?.g as tp;

            foreach (var l in libraries.Values)
            {
                project.g[l.k] = l;
                if (proj != null)
                    proj.j?.Add(l);
            }
        }
        catch (Exception ex)
        {
            LoggingHub.v1.g(ex, "failed to extract mbed libraries");
        }
    }

    /// <summary>
    /// Locate all header files used in the build.
    /// mbed does not report header files upfront, so find out which registered include paths could contain them.
    /// </summary>
    private void DiscoverHeaders(o11 project, MakefileItem rootPath)
    {
        try
        {
            // For each component, every include path of every source is scanned. Each new file's
            // containing directory is listed once, and the files in that directory that pass
            // ProjectRoot.j become the component's header list.
            var ignoreFilter = new vx2(".mbedignore");
            foreach (var component in project.g.EnsureNotNull())
            {
                if (component.Value.g == null)
                    component.Value.g = new tp(rootPath);

                List<SourceFileItem2> headers = new List<SourceFileItem2>();
                HashSet<string> allDirectories = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                HashSet<string> allFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                HashSet<o11.c> allIncludePaths = new HashSet<o11.c>();

                var rootDir = component.Value?.g?.a_2 ?? rootPath;

                foreach (var source in component.Value.b)
                {
                    foreach (var ip in source.c.f)
                    {
                        // Include paths are skipped as duplicates only when their e flag is set;
                        // the others are scanned every time they appear.
                        if (ip.e)
                        {
                            if (allIncludePaths.Contains(ip))
                                continue;
                            allIncludePaths.Add(ip);
                        }
                        xm2 folderScanner = new xm2(null);
                        foreach (var file in folderScanner.m(ip.d, false).cjk)
                            if (file.f == default(xm2.j) || file.f == xm2.j.b)
                            {
                                try
                                {
                                    // allFiles and allDirectories are per component, so the same
                                    // directory can be listed again for another component.
                                    if (allFiles.Contains(file.b))
                                        continue;
                                    else
                                        allFiles.Add(file.b);

                                    string containerDir = rootDir.f(file.b).g;
                                    if (allDirectories.Contains(containerDir))
                                        continue;
                                    else
                                        allDirectories.Add(containerDir);

                                    foreach (var f in Directory.Exists(containerDir) ? Directory.GetFiles(containerDir).Where(ProjectRoot.j).ToArray() : new string[0])
                                    {
                                        // mbed_config.h is kept whatever the .mbedignore filter
                                        // says, and it gets an item rooted at its own directory.
                                        // Other files are skipped when ignoreFilter.b returns
                                        // true.
                                        if (Path.GetFileName(f).ToLower() == "mbed_config.h")
                                            headers.Add(new MakefileItem(Path.GetDirectoryName(f), jo1.d).f(f));
                                        else if (!ignoreFilter.b(f, null))
                                            headers.Add(rootDir.f(f));
                                    }
                                } catch (Exception ex)
                                {
                                    LoggingHub.v1.g(ex, "failed to enumerate headers from " + file.b);
                                }
                            }
                    }
                }

                // Only tp groups store the result. Here it replaces the previous k, so headers are
                // not merged between runs.
                if (component.Value.g is tp r)
                    r.k = headers.ToArray();
            }
        }
        catch (Exception ex)
        {
            LoggingHub.v1.g(ex, "failed to discover header files for mbed project");
        }
    }

    /// <summary>
    /// Removes every line that starts with GCC_ARM_PATH. The file is rewritten only when a line was
    /// removed, and a missing file is ignored.
    /// </summary>
    private void RemoveArmPathSetting(string _FilePath)
    {
        if (File.Exists(_FilePath))
        {
            var allLines = File.ReadAllLines(_FilePath);
            var allPatchedLines = allLines.Where(_Line => !_Line.StartsWith("GCC_ARM_PATH")).ToArray();
            if (allLines.Length != allPatchedLines.Length)
                File.WriteAllLines(_FilePath, allPatchedLines);
        }
    }

    /// <summary>
    /// Order matters here. The directory is created, the settings files are cleaned and deploy runs
    /// to completion, and only then are the sessions built. Each CommandDumperSession constructor
    /// starts its server at once, so all servers are running before StartQueue.
    /// </summary>
    protected override g61.aos StartStructureQueries(uu1 _InputDataDispatcher)
    {
        u7 context = m ?? throw new Exception("Missing project context");
        c52.apn toolchain = context.f4<c52>(true).m(context, true);
        string codeDBDir = Path.Combine(((fb1)context).h, magicFolderName);
        Directory.CreateDirectory(codeDBDir);
        j31.d(Path.GetDirectoryName(codeDBDir));

        string toolDir = CommandRunner.e("GCCCommandDumper");
        RemoveArmPathSetting(Path.Combine(toolchain.d, ".mbed"));
        RemoveArmPathSetting(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), ".mbed\\.mbed"));

        if (saveSnapshot)
            RebuildLibraries(toolchain, codeDBDir);

        DumpSessionRunner runner = new DumpSessionRunner(_InputDataDispatcher, this);
        // Building the test session runs test discovery synchronously, so the test listing has
        // finished before any dump starts.
        runner.EnqueueDump(TryLaunchDumpingSession(runner, toolchain, codeDBDir, toolDir, false), "Querying project structure");
        if (includeTests)
            runner.EnqueueDump(TryLaunchDumpingSession(runner, toolchain, codeDBDir, toolDir, true), "Querying test structure");
        runner.StartQueue();
        return runner;
    }

    /// <summary>
    /// Prepares a session that builds the project (or its tests) while the dump server records the compiler commands.
    /// </summary>
    private CommandDumperSession TryLaunchDumpingSession(uu1 _InputDataDispatcher, c52.apn _Toolchain, string _CodeDBDirectory, string _ToolDirectory, bool _UnitTestCandidateDetectionMode)
    {
        // The same new GUID is set as DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE on the build action
        // here and on the dumper processes in CommandDumperSession. Each session therefore has its
        // own instance ID.
        string dumpToolPath = Path.Combine(_ToolDirectory, "FastGCCCommandDumper.exe");
        System.Guid guid = System.Guid.NewGuid();
        string instanceID = guid.ToString();

        string harvestDbPath = Path.Combine(_CodeDBDirectory, _UnitTestCandidateDetectionMode ? unitTestHarvestDbFileName : mbedHarvestDbFileName);

        MbedUnitTestBuildContext unitTestProtocol = null;
        if (_UnitTestCandidateDetectionMode)
        {
            host.p2(this, new VisualGDB.Common_GUI.WPF.BasicStatusMessage("Locating unit tests...", -1));
            MbedTestCase[] allTestCases = TryDiscoverMbedTestCases(_Toolchain, _CodeDBDirectory, _ToolDirectory);
            // An empty discovery result only produces a warning, and the test build still runs,
            // with no selected cases.
            if (allTestCases.Length == 0)
                brr?.h("Warning: mbed did not report any test cases", false, null);

            MbedTestCaseList l = new MbedTestCaseList();
            // States other than Enabled and Disabled leave a test case out of both lists.
            foreach (var a in allTestCases)
                switch (host.x(a))
                {
                    case MbedTestCaseState.Enabled:
                        l.ActiveTestCases.Add(a);
                        break;
                    case MbedTestCaseState.Disabled:
                        l.InactiveTestCases.Add(a);
                        break;
                }
            unitTestProtocol = new MbedUnitTestBuildContext() { Mode = MbedUnitTestBuildContext.UnitTestMode.BuildTests, SelectedTestCases = l.ActiveTestCases.ToArray() };

            string encodedDbPath = Path.Combine(_CodeDBDirectory, mbedJsonHarvestDbFileName);
            // This XML file is the test case list that AppendUnitTestStructure later loads with
            // LoadObject.
            BSPEngine.XmlTools.SaveObject(l, encodedDbPath);
        }

        var buildAction = _Toolchain.j(_CodeDBDirectory, new sh(default(BSPEngine.ToolchainSubtype), _ToolDirectory), unitTestProtocol);
        buildAction.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE", instanceID));
        var errorHandler = brr?.p(buildAction, null);
        // The session is only created here. It starts when DumpSessionRunner calls RunDump.
        var session = new re2(buildAction, _InputDataDispatcher, fb1.g(false), false, false, true);

        if (errorHandler != null)
        {
            // Each output line goes to the error handler, flagged when its type is cy.c, and the
            // handler is disposed when the session exits.
            session.a += (_Type, _Text) => errorHandler.b(_Text, _Type == cy.c);
            session.l += (_ExitCode) => errorHandler.Dispose();
        }

        return new CommandDumperSession(dumpToolPath, instanceID, harvestDbPath, session);
    }

    /// <summary>
    /// Rebuilds the libraries by calling mbed deploy.
    /// </summary>
    private void RebuildLibraries(c52.apn _Toolchain, string _CodeDBDirectory)
    {
        // Runs the toolchain command with "deploy" and blocks until output.j or brv is signalled.
        // If brv fires first, the session is stopped with d_2 and OperationCanceledException
        // propagates. The error handler is disposed in either case.
        cp output = new cp();
        ZalmeZa.Commands.CommandLineAction deployAction = _Toolchain.j(_CodeDBDirectory, c52.a(m.j?.BSPToolchain), null);
        deployAction.Arguments = "deploy";
        var errorHandler = brr?.p(deployAction, null);
        try
        {
            output.g += (_Session, _Type, _Text) => errorHandler?.b(_Text, _Type == cy.c);
            using (re2 session = new re2(deployAction, output, fb1.g(false), false, false, true))
            {
                session.g();
                WaitHandle[] handles = new ManualResetEvent[] { output.j, brv }.WhereNotNullArray();
                if (WaitHandle.WaitAny(handles) != 0)
                {
                    session.d_2();
                    throw new OperationCanceledException();
                }
            }
        }
        finally
        {
            errorHandler?.Dispose();
        }
    }

    /// <summary>
    /// Runs the build in ListTests mode and waits in the same way as RebuildLibraries, so
    /// cancellation throws. It then parses the collected output lines into test cases.
    /// </summary>
    private MbedTestCase[] TryDiscoverMbedTestCases(c52.apn _Toolchain, string _CodeDBDirectory, string _ToolDirectory)
    {
        MbedUnitTestBuildContext listContext = new MbedUnitTestBuildContext() { Mode = MbedUnitTestBuildContext.UnitTestMode.ListTests };
        ZalmeZa.Commands.CommandLineAction listAction = _Toolchain.j(_CodeDBDirectory, new sh(default(BSPEngine.ToolchainSubtype), _ToolDirectory), listContext);
        cp output = new cp();
        var errorHandler = brr?.p(listAction, null);
        try
        {
            output.g += (_Session, _Type, _Text) => errorHandler?.b(_Text, _Type == cy.c);
            using (re2 session = new re2(listAction, output, fb1.g(false), false, false, true))
            {
                session.g();
                WaitHandle[] handles = new ManualResetEvent[] { output.j, brv }.WhereNotNullArray();
                if (WaitHandle.WaitAny(handles) != 0)
                {
                    session.d_2();
                    throw new OperationCanceledException();
                }
            }
        }
        finally
        {
            errorHandler?.Dispose();
        }

        var regexes = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.Mbed;
        List<MbedTestCase> testCases = new List<MbedTestCase>();
        MbedTestCase current = default(MbedTestCase);

        // A TestCase line resets the pending case. A TestCaseName line sets Name, and a
        // TestCasePath line sets ReportedPath and a FullPath resolved against the action's working
        // directory. The case is emitted and reset as soon as both Name and FullPath are set, so a
        // name followed by a path yields one test.
        foreach (string line in output.e)
        {
            if (regexes.TestCase.IsMatch(line))
                current = default(MbedTestCase);
            else
            {
                sx2 match;
                if ((match = regexes.TestCaseName.Match(line)).Success)
                    current.Name = match.Groups[1].c;
                else if ((match = regexes.TestCasePath.Match(line)).Success)
                {
                    try
                    {
                        current.ReportedPath = match.Groups[1].c;
                        current.FullPath = Path.GetFullPath(Path.Combine(listAction.WorkingDirectory, match.Groups[1].c));
                    }
                    catch (Exception ex)
                    {
                        // A path that cannot be resolved leaves FullPath unset, so that case is
                        // not emitted unless a later path line succeeds.
                        LoggingHub.v1.g(ex, "failed to path from mbed test report: " + line);
                    }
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

    private partial class CommandDumperSession : g61.aot
    {
        /// <summary>
        /// Starts m_ExePath with the given flags and this session's instance ID in its environment.
        /// Both output streams are logged line by line.
        /// </summary>
        Process StartDumperProcess(string _ExtraDumperFlags)
        {
            var dumpProcess = Process.Start(new ProcessStartInfo(m_ExePath, _ExtraDumperFlags) { UseShellExecute = false, CreateNoWindow = true, EnvironmentVariables = { ["DRAVIDOR_GCC_COMMAND_DUMPER_INSTANCE"] = m_InstanceID }, RedirectStandardError = true, RedirectStandardOutput = true });
            dumpProcess.OutputDataReceived += dumpProcess_OutputDataReceived;
            dumpProcess.ErrorDataReceived += dumpProcess_OutputDataReceived;
            dumpProcess.BeginErrorReadLine();
            dumpProcess.BeginOutputReadLine();
            return dumpProcess;
        }

        void dumpProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of a stream and is not logged.
            if (e.Data != null)
                 LoggingHub.v1.d(e.Data);
        }

        /// <summary>
        /// Starts the command line dump server.
        /// </summary>
        public CommandDumperSession(string _ExePath, string _InstanceID, string _DataFilePath, re2 _Session) : base(_Session)
        {
            m_ExePath = _ExePath;
            m_InstanceID = _InstanceID;
            m_Session = _Session;
            // The harvest file is created or emptied before the server starts, so content from an
            // earlier run is not kept.
            File.WriteAllText(_DataFilePath, "");
            m_ServerProcess = StartDumperProcess("--com_dravidor_start_dump_server \"" + _DataFilePath + "\"");
            // The guard holds the server process and is released at the end of Dispose.
            m_ProcessGuard = new r82(true, new[] { m_ServerProcess });
        }

        /// <summary>
        /// Starts the build session whose commands are dumped.
        /// </summary>
        public void RunDump()
        {
            m_Session.g();
        }

        /// <summary>
        /// Terminates the command line dump server.
        /// </summary>
        public override void Dispose()
        {
            // Runs the stop command, then waits up to five seconds. WaitAny returns 0 only when
            // the stop command finishes first. If the wait fails, or the command exits non-zero, a
            // still-running server is killed and an exception is thrown. The server must then exit
            // within five seconds with code 0, or it is killed and an exception is thrown.
            base.Dispose();

            Process command = StartDumperProcess("--com_dravidor_stop_dump_server");
            if (WaitHandle.WaitAny(new WaitHandle[] { sr1.a(command), m_ServerProcess == null ? null : sr1.a(m_ServerProcess) }.WhereNotNullArray(), 5000) != 0 || command.ExitCode != 0)
            {
                if (m_ServerProcess?.HasExited == false)
                {
                    try { m_ServerProcess.Kill(); }
                    catch { }

                    throw new Exception("Failed to stop the command line dumper server");
                }
            }
            if (m_ServerProcess != null && (!m_ServerProcess.WaitForExit(5000) || m_ServerProcess.ExitCode != 0))
            {
                try { m_ServerProcess.Kill(); }
                catch { }

                throw new Exception("Command line dump server did not exit correctly");
            }

            m_ProcessGuard?.Dispose();
        }
    }

    /// <summary>
    /// Runs several dump sessions one after another, forwarding their output to a single dispatcher.
    /// </summary>
    private partial class DumpSessionRunner : g61.aos, IDisposable, uu1
    {
        private partial struct QueuedDump
        {
            /// <summary>
            /// Pairs a session with the title used for its output header and status message.
            /// </summary>
            public QueuedDump(CommandDumperSession _Session, string _Title)
            {
                Session = _Session;
                Title = _Title;
            }
        }

        /// <summary>
        /// Initializes an instance of DumpSessionRunner
        /// </summary>
        public DumpSessionRunner(uu1 _Dispatcher, MbedProjectLoader _Parent)
        {
            m_Sessions = new List<QueuedDump>();
            m_Dispatcher = _Dispatcher;
            m_Owner = _Parent;
        }

        /// <summary>
        /// Stops all command line dumpers.
        /// </summary>
        public void Dispose()
        {
            // Every queued session is disposed, including those never run, because each one
            // started its server when it was constructed.
            foreach (var s in m_Sessions)
                s.Session.Dispose();
        }

        /// <summary>
        /// Forwards output of the running session.
        /// </summary>
        public void LineReceived(xi1 _Session, cy _Type, string _Text)
        {
            m_Dispatcher?.LineReceived(_Session, _Type, _Text);
        }

        /// <summary>
        /// Handles the session termination for individual sessions.
        /// </summary>
        public void SessionTerminated(xi1 _Session, int? _ExitCode)
        {
            // Sessions are chained here. When a session that is not last exits with 0, the next
            // one opens and the dispatcher is not told. For example, with two sessions, a zero
            // exit from the first starts the second, while exit code 1 is forwarded and the second
            // never runs.
            int? index = m_Sessions.IndexOf(s => ((g61.aot)s.Session).a == _Session);
            if (index.HasValue && index < m_Sessions.Count - 1 && _ExitCode == 0)
                OpenSession(m_Sessions[index.Value + 1]);
            else
                m_Dispatcher?.SessionTerminated(_Session, _ExitCode);
        }

        /// <summary>
        /// Starts the first queued dump session.
        /// </summary>
        public void StartQueue()
        {
            // At least one dump must be queued; StartStructureQueries always queues the project
            // dump first.
            OpenSession(m_Sessions[0]);
        }

        /// <summary>
        /// Launches a new dumping session.
        /// </summary>
        private void OpenSession(QueuedDump _Session)
        {
            // A "=== title ===" line is written under the new session before it starts, separating
            // the outputs in the shared dispatcher.
            m_Dispatcher?.LineReceived(((g61.aot)_Session.Session).a, cy.a, "=== " + _Session.Title + " ===");
            m_Owner.host.p2(m_Owner, new VisualGDB.Common_GUI.WPF.BasicStatusMessage(_Session.Title + "...", -1));
            // This is tracked so that CancelDumps reaches only the session that is running. Before
            // StartQueue it is null and cancelling does nothing.
            m_CurrentSession = _Session.Session;
            _Session.Session.RunDump();
        }

        public void EnqueueDump(CommandDumperSession _Session, string _Title)
        {
            m_Sessions.Add(new QueuedDump(_Session, _Title));
        }

        /// <summary>
        /// Cancels the session that is currently running.
        /// </summary>
        public void CancelDumps()
        {
            m_CurrentSession?.c();
        }
    }
}
