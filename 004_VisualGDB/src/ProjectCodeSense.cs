/*
 * Wraps one C++ project's code-intelligence session. The constructor gathers default flags,
 * per-file overrides and external source lists from a profile, then creates a CppSession. If a
 * pre-packed database is configured but fails to load, it falls back to a regular database. It
 * then reports the project's source files with their flags and applies indexing and
 * header-discovery options. Most editor-facing methods (completions, tooltips, references, macro
 * preprocessing, stubs) delegate to that session; several first call FlushUnsavedContents so the
 * engine works on the editor's current text. ReadSourceText is the shared reader: unsaved editor
 * text wins over remote paths, and remote paths over the local disk. Background work (the comment
 * task scan and queued preprocessing) checks _Disposing so Dispose can stop it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CppEngine;
using CppProjectEngine.GUI.Legacy;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using SourceProvider = RefactorScript.SourceProvider;
using DataValue2 = RefactorScript.DataValue2;
using GalleRio.CppEngine;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// Backend for a VisualGDB-managed C++ project
/// </summary>
public partial class ProjectCodeSense : IDisposable
{
    /// <summary>
    /// Per-file compiler flag overrides, keyed case-insensitively by full path. Filled from the
    /// profile at construction and updated by UpdateCompilerArguments; CreateSession looks files up
    /// here before preparing their arguments.
    /// </summary>
    Dictionary<string, CompilerFlagsForCodeSense> _SpecificFileConfigurations;
    /// <summary>
    /// Default C flags used for .c files. LoadExternalSourceFiles replaces both this and _CXXFlags
    /// when a list file has an "args=" line, and SetCompilerFlags replaces them at run time.
    /// </summary>
    CompilerFlagChunkForCodeSense _CFlags;
    CompilerFlagChunkForCodeSense _CXXFlags;
    public readonly PathUtilities2 Host;
    /// <summary>
    /// The engine session that nearly every query goes through. Dispose sets it to null, and
    /// EnsureDatabaseOpen checks for that.
    /// </summary>
    CppSession _Session;
    PerProjectCodeSenseSettings _ProjectSettings;
    public HeaderDiscoveryMode headerDiscoveryMode;
    readonly string[] _DownloadablePackageRoots;
    /// <summary>
    /// Non-null only when the project exposes a remote file system accessor. Paths containing "://"
    /// are read and time-stamped through it, and StatisticsObject requires it to exist.
    /// </summary>
    RemoteFileSystemCache _RemoteCache;
    public readonly IRemoteFSServerStatisticsObject statistics;
    readonly TooltipBuilder _TooltipBuilder;
    public readonly IProjectRef ProjectInfo;
    public readonly ILogger logger;
    public readonly ILogger headerDiscoveryLogger;
    public readonly ILogger codeGenerationLogger;
    public readonly ILogger preprocessorLogger;
    readonly bool _SuppressClangMacros;
    /// <summary>
    /// Set to null by CreateSession if the pre-packed database fails to load, so later checks (task
    /// scanning, retries) see a regular database.
    /// </summary>
    string _PackedDatabaseURL;
    public readonly DomainSpecificLanguageExtension languageExtension;
    /// <summary>
    /// Where Arduino function prototypes get injected into the main sketch. It is recomputed
    /// whenever that sketch's text changes, and ApplyPrototypeInjection pushes it to the session.
    /// </summary>
    PrototypeInjectionLocator.InjectionPoint _PrototypeInjection;
    SourceFileSet _SourceFiles;
    public readonly string projectDirectory;
    /// <summary>
    /// Registry of files named by external source list files. It stays null until
    /// LoadExternalSourceFiles processes at least one list file.
    /// </summary>
    SourceFileRegistry _ExternalSourceFiles;
    /// <summary>
    /// Absolute or project-relative list file paths, already joined with the project directory by
    /// PrepareExternalSourceSetList.
    /// </summary>
    readonly List<string> _ExternalSourceSetFiles;
    /// <summary>
    /// When its argument table, data and string table are all present, CreateSession submits this
    /// block instead of enumerating source files.
    /// </summary>
    readonly CodeSenseProfile.CodeSenseDataBlock _PrebuiltDataBlock;
    CompilerFlagFactory _FlagFactory;
    readonly string[] _AdditionalTracepointDirectories;
    /// <summary>
    /// Files that were looked up even though they are not project members. IsFileInProject then
    /// reports them as members; they are removed when the file is closed.
    /// </summary>
    Dictionary<string, bool> _SuppressedFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Set by Dispose before files are closed. The comment scan thread, OpenSourceFile and queued
    /// preprocessing check it and stop early.
    /// </summary>
    bool _Disposing;
    /// <summary>
    /// Editor text captured by FlushUnsavedContents. ReadSourceText returns this instead of the
    /// disk contents until OnSourceFileChanged removes the entry.
    /// </summary>
    Dictionary<FileKey, string> _UnsavedContents = new Dictionary<FileKey, string>();
    /// <summary>
    /// Open editors whose text still needs to be captured. FlushUnsavedContents drains this
    /// dictionary; CreateSnapshot reads it without draining.
    /// </summary>
    Dictionary<string, UnsavedFileContent> _ActiveContentProviders = new Dictionary<string, UnsavedFileContent>(StringComparer.InvariantCultureIgnoreCase);
    public readonly ISymbolCacheFile symbolCache;
    /// <summary>
    /// Directory prefixes, each ending in a separator, used by IsInSystemDirectory.
    /// </summary>
    readonly string[] _SystemTUDirectoryPrefixes;
    public readonly string[] WellKnownIncludeDirectories;
    /// <summary>
    /// Overlay over the project's source file set recording files attached or detached at run time.
    /// Later calls for the same path overwrite earlier ones.
    /// </summary>
    Dictionary<DocumentPath, FileChangeKind> _FileChanges = new Dictionary<DocumentPath, FileChangeKind>();
    ProjectTypeSummary _ProjectType;
    readonly string _ProjectPath;
    /// <summary>
    /// Runs ScanProjectForComments when task scanning is enabled; it is only started from the
    /// constructor.
    /// </summary>
    Thread _TaskScanThread;
    /// <summary>
    /// Serializes whole FlushUnsavedContents calls, so two flushes never interleave their provider
    /// capture and session updates.
    /// </summary>
    object _FlushLock = new object();
    /// <summary>
    /// Open editors of this project, guarded by locking the set itself. ActiveFilesSnapshot copies
    /// it so callers can iterate without holding the lock.
    /// </summary>
    HashSet<EditorContext> _ActiveFiles = new HashSet<EditorContext>();
    object _Tag;
    /// <summary>
    /// Incremented for every SchedulePreprocessing call; queued work runs only if its id is still
    /// the latest.
    /// </summary>
    int _PreprocessRequestId;

    public bool IsInProjectDirectory(string normalizedFilePath)
    {
        string root = _RemoteCache?.Accessor?.DisplayName;
        if (root != null)
            return normalizedFilePath?.StartsWith(root) ?? false;

        return false;
    }

    public IToolchainProvider2 RemoteFileAccessor => _RemoteCache?.Accessor;

    public ProjectTypeSummary ProjectType
    {
        get { return _ProjectType; }
        private set { _ProjectType = value; }
    }

    /// <summary>
    /// Field set-up order matters. Logger scopes and flags are prepared before CreateSession uses
    /// them, and _RemoteCache is created before the session is given its ProjectStorage. The
    /// session exists before the Arduino injection is applied, and Host.OnProjectOpened runs last,
    /// once every field is set.
    /// </summary>
    internal ProjectCodeSense(PathUtilities2 host, IProjectRef project, SourceFileSet sourceFiles, CodeSenseProfile profile)
    {
        ProjectInfo = project;
        // The tooltip builder is configured once from the global code completion settings; later
        // changes to those settings do not reach this instance.
        _TooltipBuilder = new TooltipBuilder(host.Settings.CodeCompletion.MaxHintLineLength, host.Settings.CodeCompletion.MaxPrecedingCommentLines, host.Settings.CodeCompletion.MaxFollowingCommentLines, host.Settings.CodeCompletion.MaxDeclarationLines, host.Settings.CodeCompletion.CondenseFunctionSummaries);
        Host = host;
        ProjectType = profile?.TypeSummary;
        _ProjectSettings = profile != null ? profile.Settings : default(PerProjectCodeSenseSettings);
        _SuppressClangMacros = profile?.SuppressClangMacros ?? false;
        _PackedDatabaseURL = profile?.PackedDatabaseURL;
        _SourceFiles = sourceFiles;
        projectDirectory = project.Directory;
        _FlagFactory = new CompilerFlagFactory(host);
        _AdditionalTracepointDirectories = profile?.AdditionalCodedTracepointDirectories;
        // advancedProject is null when the project frontend is not an ICppProjectFrontend;
        // languageExtension and the remote accessor are then null as well.
        var advancedProject = (project.Project as ICppProjectFrontend)?.AdvancedProject;
        languageExtension = advancedProject?.LanguageExtension;
        _ProjectPath = project.Path.FullPath;
        logger = host.Log.CreateScope(EntryLogger.Component.ProjectBackend);
        headerDiscoveryLogger = host.Log.CreateScope(EntryLogger.Component.HeaderDiscovery);
        codeGenerationLogger = host.Log.CreateScope(EntryLogger.Component.CodeGeneration);
        preprocessorLogger = host.Log.CreateScope(EntryLogger.Component.Preprocessor);
        // With no discovery settings, headerDiscoveryMode keeps the enum's default value.
        var discoverySettings = _ProjectSettings.DiscoverySettings;
        headerDiscoveryMode = discoverySettings == null ? default(HeaderDiscoveryMode) : discoverySettings.Mode;
        _DownloadablePackageRoots = profile?.DownloadablePackageRoots;
        _ExternalSourceSetFiles = PrepareExternalSourceSetList(project.Path.FullPath, profile?.ExternalSourceSetFiles);
        _PrebuiltDataBlock = profile?.RawDataBlock;
        // The second argument selects C (true) or C++ (false) preparation; a null profile passes
        // null flags to Prepare.
        _CFlags = _FlagFactory.Prepare(profile?.DefaultCFLAGS, true, null);
        _CXXFlags = _FlagFactory.Prepare(profile?.DefaultCXXFLAGS, false, null);
        // Relative per-file paths are resolved against the directory of the project file, not
        // against project.Directory.
        _SpecificFileConfigurations = PrepareFileConfigurations(Path.GetDirectoryName(project.Path.FullPath), profile);
        var remoteAccessor = advancedProject?.RemoteFSAccessor;
        if (remoteAccessor != null)
        {
            // The cache refresh period comes from the global settings. A cache refresh request
            // resets the session through OnRemoteCacheRefreshRequested.
            _RemoteCache = new RemoteFileSystemCache(remoteAccessor, Host.Settings.Other.RemoteDirectoryRefreshPeriod);
            _RemoteCache.RefreshRequested += OnRemoteCacheRefreshRequested;
            // Must follow the cache's creation, because StatisticsObject subscribes to
            // _RemoteCache in its constructor.
            statistics = new StatisticsObject(this);
        }

        _Session = CreateSession(Host.GetContext(true));

        // For Arduino projects, the prototype injection point is found in the main sketch and
        // pushed to the new session. A failure is only logged, and the project still opens.
        var arduino = languageExtension as DomainSpecificLanguageExtension.Arduino;
        if (arduino != null)
        {
            try
            {
                var doc = ReadSourceText(arduino.MainSketchPath);
                _PrototypeInjection = PrototypeInjectionLocator.FindInjectionPoint(arduino.MainSketchPath, doc, arduino.PrototypeMacroName, logger);
                ApplyPrototypeInjection(_Session);
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "while trying to insert Arduino function prototypes", ProbeOptions.None);
            }
        }

        if (Host.Settings.Comments.ScanEntireProjectForComments)
        {
            // Task scanning is skipped when the profile suppresses it or a pre-packed database is
            // in use. The file list is copied to an array here, so the scan thread does not
            // enumerate the live set.
            if ((profile == null || !profile.SuppressTaskScanning) && _PackedDatabaseURL == null)
            {
                SourceFileEntry[] filesToScan = _SourceFiles.EnumerateAllSourceFilesFromAnyThread().ToArray();
                _TaskScanThread = new Thread(() => ScanProjectForComments(filesToScan));
                _TaskScanThread.Start();
            }
        }

        // The cache file is stored in the project directory; symbolCache stays null when the host
        // has no Services.
        symbolCache = host.Services?.CreateSymbolCacheFile(Path.Combine(project.Directory, "KnownDeclarationCache.dat"));

        // Prefixes are normalized to end with exactly one separator. For example, "/opt/sdk"
        // becomes "/opt/sdk/", so "/opt/sdkextra/x.h" does not count as inside it.
        _SystemTUDirectoryPrefixes = profile?.SystemTUDirectoryPrefixes?.Select(AddSlashIfMissing)?.ToArray();
        WellKnownIncludeDirectories = profile?.WellKnownIncludeDirectories;
        host.OnProjectOpened(this);
    }

    /// <summary>
    /// Trims every trailing separator of the path's style and adds a single one back. For example,
    /// "/usr/include//" becomes "/usr/include/", and "C:\\sdk" becomes "C:\\sdk\\".
    /// </summary>
    static string AddSlashIfMissing(string txt)
    {
        if (PathUtilities2.IsUnixPath(txt))
            return txt.TrimEnd('/') + "/";
        else
            return txt.TrimEnd('\\') + "\\";
    }

    /// <summary>
    /// Any exception from Reset is swallowed, so a failing reset never reaches the cache that
    /// raised the event.
    /// </summary>
    private void OnRemoteCacheRefreshRequested()
    {
        try
        {
            _Session?.Reset();
        }
        catch { }
    }

    /// <summary>
    /// Builds the per-file override map from the profile. The map is empty, never null, when there
    /// is no profile or no per-file list; keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, CompilerFlagsForCodeSense> PrepareFileConfigurations(string projectDirectory, CodeSenseProfile profile)
    {
        Dictionary<string, CompilerFlagsForCodeSense> result = new Dictionary<string, CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);
        if (profile != null && profile.PerFileConfigurations != null)
            foreach (var cfg in profile.PerFileConfigurations)
            {
                try
                {
                    string file = cfg.FilePathRelativeToProject;
                    // Unix-style paths are kept exactly as given. Other paths are joined with the
                    // project directory and normalized, so "src\\a.c" becomes a full Windows path.
                    if (!PathUtilities2.IsUnixPath(file))
                        file = PathUtilities2.NormalizePath(Path.Combine(projectDirectory, cfg.FilePathRelativeToProject));
                    // Only non-empty overrides are stored; null and empty ones are skipped. A
                    // malformed entry is skipped without affecting the others.
                    if (cfg.CompilerArgumentsOverride?.IsEmpty == false)
                        result[file] = cfg.CompilerArgumentsOverride;
                }
                catch { }
            }

        return result;
    }

    public string ProjectPath => _ProjectPath;
    public string ProjectDirectory => Path.GetDirectoryName(ProjectPath);

    public string[] DefaultCxxFlags => _CXXFlags?.Flags;
    public bool SupportsLightweightReferenceAnalysis => _ProjectSettings.SupportLightweightReferenceAnalysis;

    /// <summary>
    /// Returns the session's statistics, or a default SearchUpdate if the call throws for any
    /// reason, including a session already disposed.
    /// </summary>
    public SearchUpdate GetCodeDatabaseState()
    {
        try
        {
            return _Session.GetStatistics();
        }
        catch
        {
            return default(SearchUpdate);
        }
    }

    public bool CanModifySettings => Host.Services.CanModifyCodeSenseSettings(ProjectPath);

    public override string ToString()
    {
        return ProjectPath;
    }

    /// <summary>
    /// Sets or clears the bits of val in mask. For example, mask 0b0110 with val 0b0100 gives
    /// 0b0110 when enable is true, and 0b0010 when it is false.
    /// </summary>
    static void SetIndexingFlag(ref DisplayFormat mask, bool enable, DisplayFormat val)
    {
        if (enable)
        {
            mask = mask | val;
            return;
        }
        mask = mask & ~val;
    }

    /// <summary>
    /// Rebuilds the engine options from CompilerOptions.Default on every call, so calling again
    /// from UpdateSettings replaces the earlier options rather than adding to them. Values come
    /// from the global Host.Settings and from the per-project _ProjectSettings.
    /// </summary>
    private void ApplyCoreSettings(CppSession session)
    {
        CompilerOptions css = CompilerOptions.Default;

        css.Ast.MaxPrecompiledHeadersPerFile = Host.Settings.Indexing.PrecompiledHeaders.MaxPrecompiledHeadersPerFile;
        css.Ast.PrecompiledHeaderRefThreshold = Host.Settings.Indexing.PrecompiledHeaders.PrecompiledHeaderRefThreshold;
        css.Ast.PreambleThresholdInSeconds = Host.Settings.Indexing.PrecompiledHeaders.PreambleThresholdInSeconds;
        css.Ast.MacroTableSize = AstDefaults.MacroTableSize;
        css.Linker.MultithreadedParsing = Host.Settings.Indexing.GlobalCache.EnableMultithreadedParsing;
        css.Linker.MinValidFileFractionPerChunk = Host.Settings.Indexing.GlobalCache.MinValidFileFractionPerChunk;
        css.Linker.MinCoverageForFirstChunk = Host.Settings.Indexing.GlobalCache.MinCoverageForFirstChunk;
        css.Linker.MinFilesInLinkedChunk = Host.Settings.Indexing.GlobalCache.MinFilesInLinkedChunk;
        css.Linker.MemoryLimitMB = Host.Settings.Indexing.GlobalCache.DefinitionLinkerMemorySoftLimitMB;
        css.Linker.MaxParseThreads = Host.Settings.Indexing.GlobalCache.MaxParseThreads;
        css.Linker.MultiThreadParserMemoryLimit = Host.Settings.Indexing.GlobalCache.MultiThreadParserMemoryLimit;

        // The flag calls run in order, so where two settings map to the same DisplayFormat bit,
        // the last call decides that bit.
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexSymbolDefinitions, DisplayFormat.SymbolDefinitions);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexSymbolReferences, DisplayFormat.SymbolReferences);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexMacroReferences, DisplayFormat.SymbolReferences);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexInheritanceTree, DisplayFormat.InheritanceTree);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexOverrideTree, DisplayFormat.OverrideTree);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexDataUses, DisplayFormat.DataUses);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexCallTree, DisplayFormat.CallTree);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexFunctionPointerAssignments, DisplayFormat.FunctionPointerAssignments);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexTypeLifecycle, DisplayFormat.TypeLifecycle);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexIndirectTypeInstances, DisplayFormat.IndirectTypeInstances);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexTypeLifecycle, DisplayFormat.TypeLifecycleExtended);
        SetIndexingFlag(ref css.IndexingFlags, Host.Settings.Indexing.GlobalCache.IndexLocalVariables, DisplayFormat.IndirectTypeInstances);

        css.SetOption(CoreOption.RecordUnverifiedCalls, Host.Settings.Indexing.GlobalCache.RecordUnverifiedCalls);
        css.SetOption(CoreOption.HideSystemErrors, _ProjectSettings.HideErrorsInSystemHeaders);
        css.SetOption(CoreOption.ShowVariableSizes, _ProjectSettings.ShowVariableSizes);
        css.SetOption(CoreOption.SuppressClangMacros, _SuppressClangMacros);
        css.SetOption(CoreOption.ShowEvaluatedConstantValues, Host.Settings.Other.ShowEvaluatedConstantValues);
        css.SetOption(CoreOption.UseOptimizedPreprocessor, true);
        css.SetOption(CoreOption.UseSensitivePreprocessor, true);

        // The options are applied before the PCH check below, so a missing PCH file leaves the
        // rest of the configuration in effect.
        session.Configure(css, Host.Settings.Indexing.Other.EnableHeaderFileOptimization, Host.Settings.Other.DiagnoseTULookup);

        // The coding-assistance-only PCH path is relative to the project file's directory. If that
        // file does not exist, an error is reported and the session's working directory is left
        // unchanged.
        if (_ProjectSettings.IntelliSenseOnlyPCH.IsNullOrEmpty() == false)
        {
            var pchFile = Path.Combine(Path.GetDirectoryName(ProjectPath), _ProjectSettings.IntelliSenseOnlyPCH);
            if (!File.Exists(pchFile))
            {
                Host.ReportMessage("Coding Assistance-only PCH file (" + pchFile + ") does not exist", EntryLogger.EntryType.Error);
                return;
            }
            session.SetWorkingDirectory(pchFile);
        }
    }

    /// <summary>
    /// Reads each external list file line by line. "basedir=" changes the base directory; "args="
    /// replaces the default C and C++ flags. Any other line names a source file, optionally
    /// followed by "|args" or "|+args". Returns null when there are no list files; otherwise it
    /// returns every entry read, including those from a file that failed partway.
    /// </summary>
    List<KeyValuePair<string, CompilerFlagsForCodeSense>> LoadExternalSourceFiles()
    {
        List<KeyValuePair<string, CompilerFlagsForCodeSense>> rdmList = null;
        foreach (var listFile in _ExternalSourceSetFiles.EnsureNotNull())
        {
            try
            {
                // Both collections are created lazily, so they stay null when no list file is
                // configured. CreateSession relies on that to skip the external-file checks.
                if (rdmList == null)
                    rdmList = new List<KeyValuePair<string, CompilerFlagsForCodeSense>>();
                if (_ExternalSourceFiles == null)
                    _ExternalSourceFiles = new SourceFileRegistry();
                // Paths are relative to the list file's own directory until a "basedir=" line
                // changes it.
                string relativeDir = Path.GetDirectoryName(listFile);

                bool isUnix = false;
                foreach (var line in File.ReadAllLines(listFile))
                {
                    // "basedir=" is 8 characters. The new base also decides whether later paths
                    // are joined Unix-style.
                    if (line.StartsWith("basedir="))
                    {
                        relativeDir = line.Substring(8);
                        isUnix = PathUtilities2.IsUnixPath(relativeDir);
                    }
                    else if (line.StartsWith("args="))
                    {
                        // "args=" is 5 characters. $(ProjectDir) is replaced with the current base
                        // directory, and the result is split on single spaces. Both C and C++
                        // defaults are replaced, which affects every later "|+" line and the flags
                        // CreateSession passes to the engine.
                        _CFlags = _CXXFlags = new CompilerFlagChunkForCodeSense(line.Substring(5).Replace("$(ProjectDir)", relativeDir).Split(' '));
                    }
                    else
                    {
                        // A line without '|' is a bare path with null flags, which the engine
                        // treats as using the defaults. For example, "src/a.cpp|-DX -O2" gives
                        // basedir/src/a.cpp with flags ["-DX", "-O2"].
                        int index = line.IndexOf('|');
                        KeyValuePair<string, CompilerFlagsForCodeSense> rdm;
                        if (index == -1)
                            rdm = new KeyValuePair<string, CompilerFlagsForCodeSense>(MakeFullPath(relativeDir, line, isUnix), null);
                        else if (line.Length > index + 1 && line[index + 1] == '+')
                        {
                            string fn = MakeFullPath(relativeDir, line.Substring(0, index), isUnix);
                            // A case-insensitive ".c" suffix selects C flags; every other
                            // extension, such as .cpp, .cc or .h, gets the C++ flags.
                            CompilerFlagChunkForCodeSense baseArgs = fn.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase) ? _CFlags : _CXXFlags;
                            rdm = new KeyValuePair<string, CompilerFlagsForCodeSense>(fn, new CompilerFlagChunkForCodeSense(line.Substring(index + 2).Replace("$(ProjectDir)", relativeDir).Split(' '), baseArgs).ToFlagCollection());
                        }
                        else
                            rdm = new KeyValuePair<string, CompilerFlagsForCodeSense>(MakeFullPath(relativeDir, line.Substring(0, index), isUnix), new CompilerFlagChunkForCodeSense(line.Substring(index + 1).Replace("$(ProjectDir)", relativeDir).Split(' ')).ToFlagCollection());

                        rdmList.Add(rdm);
                        // Registering the file here makes CreateSession skip the project's own
                        // entry for it, so the list file's flags win.
                        _ExternalSourceFiles.AddFile(new DocumentPath(rdm.Key), true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing list file is logged and skipped; entries it produced before the
                // failure remain, and later list files are still read.
                logger.LogException(ex, "while trying to load source file list from " + listFile, ProbeOptions.None);
            }
        }

        return rdmList;
    }

    /// <summary>
    /// Creates and fully configures a session: loads external lists, opens the database with
    /// retries, submits the source configuration, then applies core settings, header discovery,
    /// tuning data and the extra keywords.
    /// </summary>
    CppSession CreateSession(EngineFactory context)
    {
        var rdmList = LoadExternalSourceFiles();

        CppSession res = null;

        int retryCount = 0;
        // A Version of 0 is accepted, except when a packed database was requested and GetStatus is
        // 0. In that case the URL is cleared and the loop retries once with a regular database. A
        // nonzero Version is retried after a 100 ms sleep until retryCount reaches 5; the sixth
        // session is then kept whatever its Version.
        while (true)
        {
            res = context.CreateSession(_PackedDatabaseURL ?? projectDirectory, _CFlags?.Flags, _CXXFlags?.Flags, _RemoteCache?.ProjectStorage, languageExtension is DomainSpecificLanguageExtension.Arduino);
            if (res.Version == 0)
            {
                if (_PackedDatabaseURL == null || res.GetStatus() != 0)
                    break;

                Host.Log.WriteEntryAt(EntryLogger.EntryType.Warning, EntryLogger.Component.CodeDatabase, "Failed to load pre-packed code database from " + _PackedDatabaseURL + ". Will create a regular code database instead.", DateTime.Now);
                _PackedDatabaseURL = null;
                res.Dispose();
                // Offsets the retryCount++ below, so the switch to a regular database does not use
                // up one of the retries.
                retryCount--; //Re-create a regular database once
            }
            else
            {
                if (retryCount >= 5)
                    break;
                ActionDisposable.DisposeAndClear(ref res);
                Thread.Sleep(100);
            }

            retryCount++;
        }

        // A complete prebuilt block replaces the per-file enumeration entirely; external list
        // entries are then not submitted.
        if (_PrebuiltDataBlock?.ArgumentTable != null && _PrebuiltDataBlock?.Data != null && _PrebuiltDataBlock?.StringTable != null)
        {
            using (logger.BeginOperation("Reporting pre-built source configuration block to Clang engine...", -1, ScopeOptions.Default))
                res.Compile(new CppSession.CompilationBuffers { Metadata = _PrebuiltDataBlock.ArgumentTable, Symbols = _PrebuiltDataBlock.StringTable, Contents = _PrebuiltDataBlock.Data });
        }
        else
        {
            using (logger.BeginOperation(string.Format("Reporting {0} + {1} extra sources to Clang engine...", _SourceFiles?.Count ?? 0, rdmList?.Count ?? 0), -1, ScopeOptions.Default))
            {
                CppProjectEngine.Settings.CFLAGSFilters filter = _FlagFactory.CreateFilter();
                ProjectDataCodec.Codec sources = new ProjectDataCodec.Codec();

                // A null source set is treated as empty, and disabled entries are skipped.
                foreach (var file in _SourceFiles?.EnumerateAllSourceFilesFromAnyThread() ?? new SourceFileEntry[0])
                {
                    var pair = file;
                    if (!pair.IsEnabled)
                        continue;
                    bool isExternal;

                    // When external lists exist, a project file that also appears in them is left
                    // out here and submitted only with the list's flags.
                    if (rdmList == null || _ExternalSourceFiles == null || !_ExternalSourceFiles.ContainsFile(pair.Path, out isExternal))
                    {
                        CompilerFlagsForCodeSense flagsToUse = null;
                        // A missing override leaves flagsToUse null, and PrepareArguments then
                        // builds the default C or C++ arguments, chosen by the ".c" suffix and
                        // passed through the CFLAGS filter.
                        _SpecificFileConfigurations?.TryGetValue(pair.Path.FullPath, out flagsToUse);

                        flagsToUse = _FlagFactory.PrepareArguments(flagsToUse, pair.Path.FullPath.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase), filter);

                        // Only files with an extension the host accepts are submitted, for example
                        // ".c" or ".cpp"; the arguments are prepared either way.
                        if (IsCodeSenseableFile(pair.Path.FullPath))
                            sources.WriteEntry(pair.Path.FullPath, flagsToUse);
                    }
                }

                // External entries are written without the extension check and with the flags
                // parsed from their list line.
                if (rdmList != null)
                {
                    logger.Log(string.Format("Adding {0} external source files from {1} external files", rdmList.Count, _ExternalSourceSetFiles?.Count ?? 0), Constants.Minor);
                    foreach (var fileToAdd in rdmList)
                        sources.WriteEntry(fileToAdd.Key, fileToAdd.Value);
                }

                CacheStatistics preReport = res.Compile(sources.ToTables());
                logger.Log("Code model submitted to Clang engine: " + preReport.ToString(), Constants.Minor);
            }
        }

        // Clears the flag factory's state once submission is done; later PrepareArguments calls
        // (UpdateCompilerArguments) start from that reset state.
        _FlagFactory.Reset();
        ApplyCoreSettings(res);

        // Header discovery is configured only when the project mode is not Disabled and the global
        // switch is on. The project directory is searched only if the settings ask for it and
        // ProjectPath is set.
        var hs = _ProjectSettings.DiscoverySettings ?? new HeaderDiscoverySettings();
        if (headerDiscoveryMode != HeaderDiscoveryMode.Disabled && Host.Settings.Other.EnableHeaderDiscovery)
        {
            List<string> dirs = new List<string>();
            if (hs.SearchInProjectDir && ProjectPath != null)
                dirs.Add(Path.GetDirectoryName(ProjectPath));

            if (hs.ExtraSearchDirs != null)
                dirs.AddRange(hs.ExtraSearchDirs);
            res.SetCompileFlags(true, dirs.ToArray(), hs.SearchInSourceDirs, hs.SearchInIncludeSubdirs, _DownloadablePackageRoots);
            // The first SetSearchPaths call receives the ignored header patterns and the second
            // the ignored directories, each without overriding existing entries.
            res.SetSearchPaths(true, hs.IgnoredHeaders, false);
            res.SetSearchPaths(false, hs.IgnoredDirs, false);
        }

        // Smart pointer, allocator and deallocator names loaded from the product's app data
        // directory go to the engine for every project.
        var tuningInfo = ClangEngineTuningInfo.Load(Host.Services?.ProductAppDataDirectory);
        res.SetFileOptions(tuningInfo.SmartPointers, tuningInfo.Allocators, tuningInfo.Deallocators);

        // Remote projects queue this call on the cache, so it runs in the cache's order of work;
        // local projects run it immediately.
        if (_RemoteCache == null)
            res.Shutdown();
        else
            _RemoteCache.ScheduleTask(res.Shutdown);

        // The keyword setting is a semicolon list with empty entries dropped. For example, "a;;b;"
        // gives ["a", "b"], and a null setting gives an empty array.
        res.SetForcedIncludes((Host.Settings.CodeCompletion.ExtraSuggestedCPPKeywords ?? "").Split(';').ArrayWhere(c => !string.IsNullOrEmpty(c)));

        return res;
    }

    /// <summary>
    /// Uses the text after the last '.', prefixed with a dot. For example, "/src/main.cpp" is
    /// checked as ".cpp".
    /// </summary>
    bool IsCodeSenseableFile(string fn)
    {
        return Host.IsCodeSenseableExtension("." + KeyValueSplitter.AfterLast(fn, '.', null));
    }

    /// <summary>
    /// Works out which clang-format configuration applies to a file. The search order is: a
    /// .clang-format file found by walking up from the file's folder, then the project's explicit
    /// file, then the host's default file. Returns null when none is found by walking up and the
    /// effective engine is not ClangFormat.
    /// </summary>
    public PathUtilities2.FormattingResult GetFormattingSettings(string fullPath)
    {
        using (logger.BeginOperation("Determining code formatting settings for " + fullPath, -1, ScopeOptions.Default))
        {
            // Project settings override the global ones whenever the project value is set.
            bool effectiveCheckHint = _ProjectSettings.CheckForClangFormatFiles ?? Host.Settings.FormattingEngine.CheckForClangFormatFiles;
            CppCodeFormattingEngine effectiveEngineHint = _ProjectSettings.FormattingEngine ?? Host.Settings.FormattingEngine.DefaultFormattingEngine;

            string configFile = null;

            // The upward search is done only for local Windows-style paths; remote Unix paths skip
            // straight to the explicit and default files.
            if (effectiveCheckHint && !PathUtilities2.IsUnixPath(fullPath))
                try
                {
                    var folder = Path.GetDirectoryName(fullPath);
                    for (;;)
                    {
                        var candidate = Path.Combine(folder, ".clang-format");
                        if (File.Exists(candidate))
                        {
                            configFile = candidate;
                            break;
                        }

                        string parent = Path.GetDirectoryName(folder);
                        // Stops at the root, where GetDirectoryName returns null or a path no
                        // shorter than the current one. For example, "C:\\a\\b" then "C:\\a" then
                        // "C:\\".
                        if (string.IsNullOrEmpty(parent) || parent.Length >= folder.Length)
                            break;
                        folder = parent;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex, "while trying to locate .clang-format file for " + fullPath, ProbeOptions.None);
                }

            // A .clang-format file found by walking up is used even when the chosen engine is not
            // ClangFormat; without one, other engines get null.
            if (configFile == null && effectiveEngineHint != CppCodeFormattingEngine.ClangFormat)
                return null;

            // The explicit file is relative to the project file's directory. If it is missing,
            // that is only logged, and the host default is tried next.
            if (configFile == null && !string.IsNullOrEmpty(_ProjectSettings.ExplicitClangFormatFile))
                try
                {
                    var explicitConfig = Path.Combine(Path.GetDirectoryName(ProjectPath), _ProjectSettings.ExplicitClangFormatFile);
                    if (!File.Exists(explicitConfig))
                        throw new Exception("Missing " + explicitConfig);
                    configFile = explicitConfig;
                }
                catch (Exception ex)
                {
                    logger.LogException(ex, "while trying to check the explicit .clang-format file for " + fullPath, ProbeOptions.None);
                }

            if (configFile == null)
                configFile = Host.Services.ClangFormatSettingsFile;

            string args = null;
            try
            {
                // A configuration file that does not exist gives empty argument text rather than
                // an error.
                if (configFile != null && File.Exists(configFile))
                    args = ReadSourceText(configFile).Text;
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "while trying load " + configFile, ProbeOptions.None);
                // A read failure produces a result carrying the exception, so the caller can
                // report it against the file name.
                return new PathUtilities2.FormattingResult(configFile, ex);
            }

            return new PathUtilities2.FormattingResult(Host, args ?? "", configFile);
        }
    }

    /// <summary>
    /// Drops null and empty entries and keeps Unix or rooted paths as given. Relative paths are
    /// joined with the project file's directory, so "lists/ext.txt" becomes
    /// "&lt;projectdir&gt;/lists/ext.txt". Always returns a list, possibly empty.
    /// </summary>
    static List<string> PrepareExternalSourceSetList(string projectFullPath, string[] externalSourceSetFiles)
    {
        var result = new List<string>();
        if (externalSourceSetFiles != null)
        {
            foreach (string rdm in externalSourceSetFiles)
            {
                if (!string.IsNullOrEmpty(rdm))
                {
                    string normalizedPath;
                    if (PathUtilities2.IsUnixPath(rdm) || Path.IsPathRooted(rdm))
                        normalizedPath = rdm;
                    else
                        normalizedPath = Path.Combine(Path.GetDirectoryName(projectFullPath), rdm);

                    (result ?? (result = new List<string>())).Add(normalizedPath);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Only Arduino projects are affected. A known injection point sets the prototype macro at its
    /// byte offset; without one, the macro is cleared with (null, -1, null).
    /// </summary>
    void ApplyPrototypeInjection(CppSession session)
    {
        if (languageExtension is DomainSpecificLanguageExtension.Arduino)
        {
            var proto = _PrototypeInjection;
            if (proto != null)
            {
                session.SetMacro(proto.FilePath, proto.ByteOffset, proto.Content);
                return;
            }
            session.SetMacro(null, -1, null);
        }
    }

    /// <summary>
    /// Runs a caller-built request against the live session, always with ActivityState.Inactive.
    /// </summary>
    public int RunWith(SessionRequest request)
    {
        return request.Execute(_Session, ActivityState.Inactive);
    }

    /// <summary>
    /// Decodes the raw block returned by the session as an array of TaggedText, starting at offset
    /// 0.
    /// </summary>
    public TaggedText[] GetDataObjects(FileHandle handle, string file, string[] names)
    {
        return RawBlockReader.Deserialize<TaggedText[]>(_Session.GetRawContents(handle, file, names), 0, RawBlockWriter.SerializeOptions.None);
    }

    public void SaveDatabase()
    {
        _Session?.Save();
    }

    /// <summary>
    /// Runs on its own thread. It loads the previous results from CommentTasks.dat, re-scans only
    /// files whose write time changed, keeps unchanged results, and drops entries for files no
    /// longer in the list. It then saves the file and reports every task to the host. Any failure
    /// is reported to the host and does not propagate.
    /// </summary>
    void ScanProjectForComments(SourceFileEntry[] files)
    {
        try
        {
            Lexer commentScanner = new Lexer(null, false);
            HashSet<string> keywords = DataExtensions.ToHashSet2((Host.Settings.Comments.TaskKeywords ?? "").Split(';'), StringComparer.InvariantCultureIgnoreCase);
            string commentFile = Path.Combine(projectDirectory, "CommentTasks.dat");

            // Every loaded entry starts unmatched. Entries still unmatched after the loop belong
            // to files that are no longer scanned and are removed before saving.
            Dictionary<string, CommentBasedTaskCollection> existingData = new Dictionary<string, CommentBasedTaskCollection>();
            try
            {
                if (File.Exists(commentFile))
                {
                    using (var fs = File.OpenRead(commentFile))
                    {
                        foreach (var item in CommentBasedTaskCollection.DeserializeAll(new BinaryReader(fs)))
                        {
                            item.Matched = false;
                            existingData[item.FilePath] = item;
                        }
                    }
                }
            }
            catch { }

            Host.UpdateStatusText("Scanning source/header files for tasks...");
            int taskCount = 0;
            int totalFiles = files.Count();
            int currentFile = 0;

            DateTime lastUpdate = DateTime.Now;

            foreach (var file in files)
            {
                try
                {
                    currentFile++;

                    // Checked per file and per tokenized line, so Dispose stops the scan without
                    // waiting for it to finish.
                    if (_Disposing)
                        return;

                    // Status text is updated at most about once per second, so large projects do
                    // not flood the status bar.
                    if ((DateTime.Now - lastUpdate).TotalMilliseconds > 1000)
                    {
                        lastUpdate = DateTime.Now;
                        Host.UpdateStatusText(string.Format("Scanning {0} ({1}/{2}) for task comments...", file.Path.FullPath, currentFile, totalFiles));
                    }

                    var timestamp = GetLastWriteTime(file.Path);

                    CommentBasedTaskCollection oldTasks;
                    // A file whose recorded timestamp equals its current write time keeps its old
                    // tasks without being read; its task count is still added to the total.
                    if (existingData.TryGetValue(file.Path.FullPath, out oldTasks) && oldTasks.Timestamp == timestamp)
                    {
                        oldTasks.Matched = true;
                        taskCount += oldTasks.Tasks.Count;
                        continue;
                    }

                    // Carries lexer state from line to line, so a block comment spanning several
                    // lines is still recognized as a comment.
                    Lexer2.TokenType contextState = Lexer2.TokenType.Whitespace;

                    var result = new CommentBasedTaskCollection() { FilePath = file.Path.FullPath, Matched = true, Timestamp = timestamp };

                    foreach (SourceText.SourceLine line in ReadSourceText(file.Path.FullPath).GetLines())
                    {
                        var tokens = commentScanner.Tokenize(line.Text, ref contextState, true);
                        if (tokens != null)
                        {
                            if (_Disposing)
                                return;
                            foreach (var token in tokens.Where(t => t.Type == Lexer2.TokenType.Comment))
                            {
                                string match = line.Text.Substring(token.Start, token.Length);

                                int tokenStart = -1, tokenEnd = match.Length;

                                for (int ch = 0; ch < match.Length; ch++)
                                {
                                    if (tokenStart == -1 && Lexer2.IsIdentifierChar(match[ch]))
                                        tokenStart = ch;

                                    if (tokenStart != -1 && !Lexer2.IsIdentifierChar(match[ch]))
                                    {
                                        tokenEnd = ch;
                                        break;
                                    }
                                }

                                if (tokenStart >= 0)
                                {
                                    string firstKeyword = match.Substring(tokenStart, tokenEnd - tokenStart);
                                    if (keywords.Contains(firstKeyword))
                                    {
                                        result.Tasks.Add(new CommentBasedTaskCollection.Task()
                                        {
                                            Line = line.Line,
                                            Character = tokenStart + token.Start,
                                            Text = match.Trim(' ', '\t', '*', '/'),
                                        });
                                        taskCount++;
                                    }
                                }
                            }
                        }
                    }

                    // A re-scanned file replaces its old entry even when it now has no tasks; the
                    // entry stays matched, so it is saved.
                    existingData[result.FilePath] = result;
                }
                catch { }
            }

            // Materialized with ToArray first, because removing keys while enumerating the
            // dictionary would throw.
            var outdated = existingData.Where(d => !d.Value.Matched).ToArray();
            foreach (var item in outdated)
                existingData.Remove(item.Key);

            try
            {
                // A write failure is ignored; the tasks are still reported to the host below.
                using (var fs = File.OpenWrite(commentFile))
                    CommentBasedTaskCollection.Serialize(existingData.Values.ToArray(), new BinaryWriter(fs));
            }
            catch { }
            Host.UpdateStatusText(string.Format("Found {0} tasks after scanning {1} files.", taskCount, totalFiles));
            Host.Services.ReportCommentTasksForProject(ProjectPath, existingData.Values.ToArray());
        }
        catch (Exception ex)
        {
            Host.ReportException(ex, "while trying to scan project for comments");
        }
    }

    /// <summary>
    /// Returns the session's IsDirty result for the handle.
    /// </summary>
    public bool HasTranslationUnit(FileHandle handle)
    {
        return _Session.IsDirty(handle);
    }

    /// <summary>
    /// Throws when the session returns no data, rather than handing null to the deserializer.
    /// </summary>
    public DataValue2[] QueryDataObjects(FileHandle handle, string file, string[] names)
    {
        return ObjectDeserializer.ReadArrayByNames(_Session.GetPreprocessed(handle, file, names) ?? throw new Exception("Failed to query data object"), names);
    }

    /// <summary>
    /// Unix-style bases are joined with the forward-slash helper. Other bases use Path.Combine, so
    /// a rooted txt replaces the base.
    /// </summary>
    private static string MakeFullPath(string relativeDir, string txt, bool unix)
    {
        if (unix)
            return PathUtil2.Combine(relativeDir, txt);
        return Path.Combine(relativeDir, txt);
    }

    /// <summary>
    /// Restarts discovery on the host context, which is shared across projects; failures go to the
    /// header discovery log.
    /// </summary>
    public void RetryHeaderDiscovery()
    {
        try
        {
            Host.GetContext(true).RestartHeaderDiscovery();
        }
        catch (Exception ex)
        {
            headerDiscoveryLogger.LogException(ex, "while trying to retry header discovery", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Does nothing when register is false. When it is true, a file with an accepted extension is
    /// registered with the session, and any other file is removed from it.
    /// </summary>
    public void UpdateFileRegistration(string path, bool register)
    {
        if (register)
        {
            if (IsCodeSenseableFile(path))
            {
                _Session.RegisterFile(path, null);
                return;
            }
            _Session.RemoveFile(path);
        }
    }

    /// <summary>
    /// Shutdown order: the active editor list is copied and cleared, and _Disposing is set so
    /// background work stops. Then each copied editor is closed, the remote cache is disposed
    /// before the session, and the host is told last, by project path.
    /// </summary>
    public void Dispose()
    {
        EditorContext[] files = ActiveFilesSnapshot;
        lock (_ActiveFiles)
        {
            _ActiveFiles.Clear();
        }

        _Disposing = true;
        foreach (EditorContext file in files)
            file.Close();

        ActionDisposable.DisposeAndClear(ref _RemoteCache);
        ActionDisposable.DisposeAndClear(ref _Session);
        Host.OnProjectClosed(ProjectPath);
    }

    public void CancelHeaderDiscovery(bool clearSearchPaths)
    {
        try
        {
            Host.GetContext(true).AbortHeaderDiscovery();
            // Clearing search paths sends empty header discovery settings to the session after the
            // host context abort.
            if (clearSearchPaths)
                _Session.SetCompileFlags(false, null, false, false, null);
        }
        catch (Exception ex)
        {
            headerDiscoveryLogger.LogException(ex, "while trying to cancel header search", ProbeOptions.None);
        }
    }

    /// <summary>
    /// headers selects whether patterns apply to header names (true) or to directories (false);
    /// overrideExisting replaces rather than adds.
    /// </summary>
    public void UpdateIgnoredHeaders(bool headers, string[] patterns, bool overrideExisting)
    {
        try
        {
            _Session.SetSearchPaths(headers, patterns, overrideExisting);
        }
        catch (Exception ex)
        {
            headerDiscoveryLogger.LogException(ex, "while trying to update ignored header list", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Failures are logged to the header discovery log rather than thrown.
    /// </summary>
    public void AddHeaderDiscoveryDirectory(string path, bool add)
    {
        try
        {
            _Session.SetFileFlag(path, add);
        }
        catch (Exception ex)
        {
            headerDiscoveryLogger.LogException(ex, "while trying to add a new header discovery directory", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Marks the file changed in its translation unit with the flag true; OnSourceFileClosed and
    /// ExportParseResults use false for the same call.
    /// </summary>
    public void ReportTUChange(FileHandle handle, string file)
    {
        try
        {
            _Session.MarkChanged(handle, file, true);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to report TU change", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Points the session at the coding-assistance-only precompiled header (the same engine value
    /// that ApplyCoreSettings sets from the project settings), or clears it when disabled.
    /// </summary>
    public void SetPrecompiledHeader(string path, bool enabled)
    {
        try
        {
            _Session.SetWorkingDirectory(enabled ? path : null);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to set the precompiled header", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Drops the session's cached results, then re-parses every open editor of this project on the
    /// main thread.
    /// </summary>
    public void RefreshAfterFlagChange()
    {
        _Session?.Clear();
        Host.RunOnMainThread(RefreshActiveFiles);
    }

    /// <summary>
    /// Errors during the refresh are logged against the project, and the remaining editors are not
    /// updated.
    /// </summary>
    void RefreshActiveFiles()
    {
        try
        {
            foreach (var file in ActiveFilesSnapshot)
                file.Document.Update(UpdateKinds.Full);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to handle project flag changes for " + ProjectPath, ProbeOptions.None);
        }
    }

    /// <summary>
    /// Enabled files of the project's source set, plus files attached at run time, minus those
    /// detached. Paths compare by the default string comparer, so only exact case matches merge.
    /// </summary>
    public string[] GetSourceFilePaths()
    {
        HashSet<string> paths = DataExtensions.ToHashSet(_SourceFiles.EnumerateAllSourceFilesFromAnyThread().Where(f => f.IsEnabled).Select(f => f.Path.FullPath), null);

        lock (_FileChanges)
        {
            foreach (var change in _FileChanges)
            {
                if (change.Value == FileChangeKind.Attached)
                    paths.Add(change.Key.FullPath);
                else if (change.Value == FileChangeKind.Detached)
                    paths.Remove(change.Key.FullPath);
            }
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Tells the backend the compiler flags to be used for some of the source files
    /// </summary>
    public void UpdateCompilerArguments(List<KeyValuePair<string, CompilerFlagsForCodeSense>> configsToUpdate)
    {
        // A null list is ignored. Each entry is prepared, stored in _SpecificFileConfigurations
        // and pushed to the session; afterwards, open editors showing any updated file are
        // re-parsed in the background.
        if (configsToUpdate == null)
            return;

        try
        {
            // Case-insensitive, so an open editor path differing only in case from an updated file
            // is still re-parsed.
            HashSet<string> updatedFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var source in configsToUpdate)
                try
                {
                    var normalizedFilename = PathUtilities2.NormalizePath(source.Key);
                    var args = source.Value;
                    updatedFiles.Add(normalizedFilename);
                    bool isCFile = normalizedFilename.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
                    // The ".c" suffix check picks C or C++ defaults for null or partial arguments;
                    // the prepared value is stored even when the session rejects it.
                    args = _FlagFactory.PrepareArguments(args, isCFile, null);
                    _SpecificFileConfigurations[normalizedFilename] = args;
                    // A false result means the session does not know the file; only a warning is
                    // logged, and the stored override is kept.
                    if (!_Session.SetFileDependencies(normalizedFilename, args?.AllFlags))
                        logger.Log("Cannot update arguments for " + normalizedFilename + ": file not in project", Constants.Warning);
                }
                catch (Exception ex)
                {
                    logger.LogException(ex, "while trying to update arguments for " + source.Key, ProbeOptions.None);
                }

            // Runs at background priority on the dispatcher after all entries are processed. An
            // entry that threw is still listed in updatedFiles if it failed after being added.
            Host.Services.Dispatcher.InvokeAsync(() =>
            {
                foreach (var session in ActiveFilesSnapshot)
                    if (updatedFiles.Contains(session.FilePath))
                        session.Document.Update(UpdateKinds.Full);
            }, DispatchPriority.Background);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to update arguments", ProbeOptions.None);
        }
    }

    /// <summary>
    /// The session registration happens only when asked for and when the file has an accepted
    /// extension. The Attached mark is recorded either way, overriding any earlier Detached mark
    /// for the path.
    /// </summary>
    public void AttachFile(string path, bool register)
    {
        try
        {
            if (register && IsCodeSenseableFile(path))
                _Session.RegisterFile(path, null);

            lock (_FileChanges)
            {
                _FileChanges[ToDocumentPath(path)] = FileChangeKind.Attached;
            }

            Host.ProjectChangeNotifier?.Notify();
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to attach a new file to a project", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Removes the file from the session and marks it Detached, so IsFileInProject and
    /// GetSourceFilePaths exclude it even though the source set still lists it.
    /// </summary>
    public void RemoveFile(string path)
    {
        try
        {
            _Session.RemoveFile(path);
            lock (_FileChanges)
            {
                _FileChanges[ToDocumentPath(path)] = FileChangeKind.Detached;
            }

            Host.ProjectChangeNotifier?.Notify();
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to remove a file from a project", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Decides membership in this order: the run-time overlay first (Detached gives false, Attached
    /// gives true), then the project source set, then the external list registry, and finally the
    /// suppressed-file set.
    /// </summary>
    public bool IsFileInProject(string path)
    {
        DocumentPath normalized = ToDocumentPath(path);
        lock (_FileChanges)
        {
            // Paths absent from the overlay return FileChangeKind's default, Unchanged, which
            // falls through to the other checks.
            FileChangeKind status = _FileChanges.GetOrDefault(normalized);
            if (status == FileChangeKind.Detached)
                return false;
            if (status == FileChangeKind.Attached)
                return true;
        }

        bool isExternal;
        // The project set is queried with a path built directly from the argument, while the
        // external registry uses the host-normalized form.
        if (!_SourceFiles.ContainsFile(new DocumentPath(path, null, null), out isExternal))
        {
            if (_ExternalSourceFiles == null || !_ExternalSourceFiles.ContainsFile(normalized, out isExternal))
                return _SuppressedFiles.ContainsKey(path);
        }

        return true;
    }

    /// <summary>
    /// Captures the pending editor providers and the attach/detach overlay under their own locks,
    /// then builds the snapshot outside them. Editor text is fetched only after both locks are
    /// released.
    /// </summary>
    internal FileStateSnapshot CreateSnapshot()
    {
        KeyValuePair<string, UnsavedFileContent>[] providers;
        lock (_ActiveContentProviders)
        {
            providers = _ActiveContentProviders.ToArray();
        }

        Dictionary<DocumentPath, FileChangeKind> changesSnapshot;
        lock (_FileChanges)
        {
            changesSnapshot = new Dictionary<DocumentPath, FileChangeKind>(_FileChanges);
        }

        // Each provider is keyed by its host-normalized DocumentPath and valued by the text it
        // currently returns, which may be null when fetching fails.
        return new FileStateSnapshot(this, _SourceFiles, providers.ToOverridingDictionary(GetEntryPath, p => p.Value.GetContent(), null), changesSnapshot, _AdditionalTracepointDirectories);
    }

    /// <summary>
    /// Flags are prepared and stored only while a session exists, but editors are refreshed in
    /// every case.
    /// </summary>
    public void SetCompilerFlags(CompilerFlagChunkForCodeSense cFlags, CompilerFlagChunkForCodeSense cxxFlags)
    {
        if (_Session != null)
        {
            cFlags = _FlagFactory.Prepare(cFlags, true, null);
            cxxFlags = _FlagFactory.Prepare(cxxFlags, false, null);
            _CFlags = cFlags;
            _CXXFlags = cxxFlags;
            _Session.SetMacros(cFlags?.Flags, cxxFlags?.Flags);
        }

        RefreshAfterFlagChange();
    }

    /// <summary>
    /// An unknown file is added to _SuppressedFiles before the lookup, so later IsFileInProject
    /// calls count it as a member until it is closed.
    /// </summary>
    public TranslationUnitLocator LookupTranslationUnit(LookupRequest request, bool registerUnknownFiles = true)
    {
        if (registerUnknownFiles && !IsFileInProject(request.FilePath))
            _SuppressedFiles[request.FilePath] = true;
        return _Session.FindTranslationUnit(request);
    }

    /// <summary>
    /// Looks up the file's translation unit, in lightweight mode when parsing is not allowed, and
    /// waits 100 ms for it. If the lookup is still running, it either shows a progress form and
    /// waits another 100 ms, or waits up to int.MaxValue milliseconds when progress display is off.
    /// </summary>
    public FileHandle ResolveCompletion(string path, bool allowParsing, FileHandle hint, out bool isCached)
    {
        FileHandle result = default(FileHandle);
        bool cached = false;
        TranslationUnitLocator locator = _Session.FindTranslationUnit(new LookupRequest(path, hint) { Lightweight = !allowParsing });
        locator.TryGetResult(100, out result, out cached);
        if (!result.IsValid && locator.IsRunning)
        {
            int timeout = 100;
            if (Host.ShowLookupProgress)
                HeaderLookupProgressForm.Show(path, locator);
            else
                timeout = int.MaxValue;
            locator.TryGetResult(timeout, out result, out cached);
        }

        isCached = cached;
        return result;
    }

    public FileHandle GetTranslationUnit(string path)
    {
        return _Session.GetFileHandle(path);
    }

    /// <summary>
    /// Translates the boolean options into CompletionFlags and asks the session for completions.
    /// Immediate completion data makes the session complete inside substituted text, and its line
    /// and character are moved to match.
    /// </summary>
    public CompletionResultSet GetCompletions(FileHandle handle, string fileName, int line, int character, AdditionalCompletionContext context, bool showExceptionStatement, bool filterNonExistingFunctions, bool showPreprocessorCompletions, ImmediateCompletionData immediateCompletionData)
    {
        CompletionFlags flags = CompletionFlags.Default;
        if (showExceptionStatement)
            flags |= CompletionFlags.ShowExceptionStatement;
        if (filterNonExistingFunctions)
            flags |= CompletionFlags.FilterNonExistentFunctions;
        if (showPreprocessorCompletions)
            flags |= CompletionFlags.PreprocessorCompletions;

        string immediateCompletionSource = null;
        int immediateCompletionLine = 0, immediateCompletionChar = 0;
        if (immediateCompletionData != null)
            immediateCompletionSource = SubstituteImmediateExpression(fileName, ref line, ref character, immediateCompletionData, out immediateCompletionLine, out immediateCompletionChar);

        CompletionTemplate template = default(CompletionTemplate);
        // Template bracket insertion is requested only for member access (a line ending in "." or
        // "->") when no immediate source is used. It also needs the call chain before the cursor
        // to parse; parse errors just skip the feature.
        if (Host.Settings.CodeCompletion.AutoInsertTemplateBrackets && immediateCompletionSource == null && context.LineBeforeCursor != null)
        {
            try
            {
                if (context.LineBeforeCursor.EndsWith(".") || context.LineBeforeCursor.EndsWith("->"))
                {
                    var lineSource = new TokenLineSource(context.LineBeforeCursor, context.TokenType);
                    CallChainParser.ChainExpression chain = CallChainParser.ExtractCallChain(lineSource, lineSource.Tokens.Reverse(), true);
                    if (chain != null)
                    {
                        flags |= CompletionFlags.TemplateBrackets;
                        template = new CompletionTemplate(chain.GetRange());
                    }
                }
            }
            catch { }
        }

        CompletionSession autoCompleteResult = _Session.ResolveSymbol(handle, fileName, line, character, (int)flags, immediateCompletionSource);
        // A null session result becomes a null result set rather than an empty one.
        if (autoCompleteResult == null)
            return null;

        CompletionMetadata metadata = autoCompleteResult.Metadata;
        // Underscore filtering is turned on only when the engine reported underscored items and
        // the setting allows it.
        bool filterUnderscored = metadata.HasUnderscoredItems && Host.Settings.CodeCompletion.EnableUnderscoreFiltering;

        // Plain results carry -1, -1 as their immediate position; immediate results carry the
        // moved line and character, which GetTooltip later reuses.
        if (immediateCompletionData == null || immediateCompletionSource == null)
            return new CompletionResultSet(autoCompleteResult, null, -1, -1) { Template = template, FilterUnderscored = filterUnderscored };
        return new CompletionResultSet(autoCompleteResult, immediateCompletionSource, line, character) { Template = template, FilterUnderscored = filterUnderscored };
    }

    string SubstituteImmediateExpression(string file, ref int line, ref int character, ImmediateCompletionData icd, out int immediateCompletionLine, out int immediateCompletionChar)
    {
        var source = ReadSourceText(file);
        int originalCharacter = character;
        // Without a valid statement start, the expression is placed at the start of the original
        // line.
        if (icd.StatementStart.Valid)
        {
            immediateCompletionLine = icd.StatementStart.Line;
            immediateCompletionChar = icd.StatementStart.CharOffset;
        }
        else
        {
            immediateCompletionLine = icd.OriginalLine;
            immediateCompletionChar = 0;
        }

        int index = source.GetLineOffset(immediateCompletionLine) + immediateCompletionChar;
        // An offset past the end of the file throws rather than cutting the text short.
        if (index > source.Text.Length)
            throw new Exception("Invalid immediate completion location");
        string substitutedSource = source.Text.Substring(0, index) + icd.Expression + "\r\n\r\n\r\n";
        line = immediateCompletionLine;
        character = immediateCompletionChar + Math.Min(originalCharacter, icd.Expression?.Length ?? 0);
        return substitutedSource;
    }

    /// <summary>
    /// Asks the session for signature and parameter hints. When an immediate expression is
    /// substituted, both ranges are shifted by its line and column, so they point into the real
    /// file again.
    /// </summary>
    public SymbolQuery GetArgumentHints(FileHandle handle, string file, int line, int character, ImmediateCompletionData immediateCompletionData)
    {
        bool resolveTemplateTypes = Host.Settings.ArgumentHints.ResolveTemplateTypes;
        bool qualifyTypedefs = Host.Settings.ArgumentHints.QualifyTypedefs;

        string src = null;
        int immediateCompletionLine = 0;
        int immediateCompletionChar = 0;
        if (immediateCompletionData != null)
            src = SubstituteImmediateExpression(file, ref line, ref character, immediateCompletionData, out immediateCompletionLine, out immediateCompletionChar);

        SymbolQuery query = _Session.CreateSymbolQuery(handle, file, line, character, resolveTemplateTypes, qualifyTypedefs, src);
        if (src != null)
        {
            query.Signature.Shift(immediateCompletionLine, immediateCompletionChar);
            query.Parameters.Shift(immediateCompletionLine, immediateCompletionChar);
        }

        return query;
    }

    public SourceText GetSourceTextForPath(DocumentPath path)
    {
        return ReadSourceText(GetFullPath(path));
    }

    /// <summary>
    /// Remote paths are time-stamped through the cache; every other path uses the local file
    /// system, which reports a fixed minimum date for missing files.
    /// </summary>
    public DateTime GetLastWriteTime(DocumentPath path)
    {
        DateTime result;
        if (_RemoteCache != null && path.FullPath.Contains("://"))
            result = _RemoteCache.GetLastWriteTime(path.FullPath);
        else
            result = File.GetLastWriteTime(path.FullPath);
        return result;
    }

    /// <summary>
    /// Shared reader for most of this class. The path is normalized first, so unsaved contents are
    /// found whatever slashes or case the caller used.
    /// </summary>
    public SourceText ReadSourceText(string path)
    {
        path = PathUtilities2.NormalizePath(path);
        lock (_UnsavedContents)
        {
            string content;
            if (_UnsavedContents.TryGetValue(FileKey.FromPath(path), out content))
                return new SourceText(content);
        }

        // A remote path in a project without a cache is delegated to the project that owns it. It
        // throws when no such project has a remote accessor.
        if (path.Contains("://"))
        {
            if (_RemoteCache == null)
            {
                ProjectCodeSense project = Host.Services.FindProjectForSourceFile(path);
                if (project?.RemoteFileAccessor == null)
                    throw new Exception("Could not find the project for " + path);
                return project.ReadSourceText(path);
            }
            return new SourceText(_Session.ReadFile(path));
        }

        // Local files are read as raw bytes and decoded by SourceText.
        return new SourceText(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Returns null when the session finds no include entries, so callers cannot tell "no
    /// references" from "no data".
    /// </summary>
    public EntityReferences GetReferences(FileHandle handle, SymbolInfo symbol, FindOptions options, bool force = false)
    {
        CppSession.DependencyData data = _Session.FindSymbolLocations(handle, null, symbol, false, (int)options, force);
        CppSession.IncludeEntry[] references = data?.ParseIncludes();
        if (references == null || references.Length < 1)
            return null;
        return new EntityReferences(symbol, data.Version) { References = references };
    }

    /// <summary>
    /// Returns null for a null item. Otherwise it asks the session for full tooltip data for the
    /// item's name and kind, and builds the tooltip with the item's priority, or priority 0 when an
    /// entity name is given.
    /// </summary>
    public TooltipBuilder.TooltipResult GetTooltip(string file, int line, int character, bool showExceptionStatement, CompletionResultSet.CompletionItem item, bool compact, out TooltipData tooltipData, string entityName = null, bool unused = false)
    {
        if (item == null)
        {
            tooltipData = null;
            return null;
        }

        CompletionResultSet resultSet = item.ResultSet;
        CompletionFlags flags = CompletionFlags.Tooltip | CompletionFlags.TooltipDocumentation | CompletionFlags.TooltipDeclaration | CompletionFlags.TooltipOverloads;
        if (showExceptionStatement)
            flags |= CompletionFlags.ShowExceptionStatement;
        flags |= CompletionFlags.TemplateBrackets;

        string name = item.Name;
        ErrorCode kind = item.Info.Kind;
        int priority = item.Info.Priority;
        // Items from an immediate completion are looked up at the position inside the substituted
        // text, not at the caller's position.
        if (resultSet.ImmediateSource != null)
        {
            line = resultSet.ImmediateLine;
            character = resultSet.ImmediateColumn;
        }
        if (entityName != null)
            priority = 0;

        tooltipData = _Session.GetCompletions(resultSet.Handle, file, line, character, (int)flags, name, (int)kind, resultSet.ImmediateSource, entityName);
        return _TooltipBuilder.Build(tooltipData, priority, compact, Host.Settings.CodeCompletion.ParseStructuredCommentsInTooltips, Host.Settings.CodeCompletion.ShowFunctionDeclarationInTooltips);
    }

    /// <summary>
    /// Called when a file's on-disk content is the current one. It drops any captured editor text
    /// for the path, recomputes the Arduino injection if this is the main sketch, and tells the
    /// session about the file, re-parsing it unless reparse is false.
    /// </summary>
    public void OnSourceFileChanged(EditorContext file, bool reparse = true)
    {
        string path = file.FilePath;
        try
        {
            // ApplyContent(null) runs the editor-side content check; failures are logged and do
            // not stop the rest of the update.
            file.ApplyContent(null);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to check " + path + " for inconsistent line endings", ProbeOptions.None);
        }

        lock (_ActiveContentProviders)
        {
            _ActiveContentProviders.Remove(path);
        }

        lock (_UnsavedContents)
        {
            _UnsavedContents.Remove(FileKey.FromPath(path));
        }

        // Paths are compared case-insensitively after normalization. A sketch that cannot be read
        // clears the injection point.
        var arduino = languageExtension as DomainSpecificLanguageExtension.Arduino;
        if (arduino != null && StringComparer.InvariantCultureIgnoreCase.Compare(PathUtilities2.NormalizePath(path), arduino.MainSketchPath) == 0)
        {
            try
            {
                var doc = ReadSourceText(path);
                _PrototypeInjection = PrototypeInjectionLocator.FindInjectionPoint(path, doc, arduino.PrototypeMacroName, logger);
            }
            catch
            {
                _PrototypeInjection = null;
            }
        }

        // Skipped after Dispose has cleared the session.
        if (_Session != null)
        {
            _Session.SetFileType(path, reparse);
            ApplyPrototypeInjection(_Session);
        }
    }

    /// <summary>
    /// Uses the tooltip flags plus SymbolRange, so the session returns the symbol's range along
    /// with its description.
    /// </summary>
    public CppSession.SymbolRange GetSymbolInfo(FileHandle handle, string file, int line, int character, string name, string scope)
    {
        CompletionFlags flags = CompletionFlags.Tooltip | CompletionFlags.TooltipDocumentation | CompletionFlags.TooltipDeclaration | CompletionFlags.SymbolRange;
        return _Session.GetRange(handle, file, line, character, (int)flags, name, scope);
    }

    /// <summary>
    /// Returns null for an invalid handle without asking the session.
    /// </summary>
    public string[] GetCompletionTriggers(FileHandle handle, char typedChar)
    {
        if (!handle.IsValid)
            return null;
        return _Session.GetEntries(handle, typedChar);
    }

    /// <summary>
    /// Refreshes the unit for the path with no hint handle and no extra content.
    /// </summary>
    public FileHandle GetTranslationUnitForFile(string path)
    {
        return _Session.RefreshUnit(path, default(FileHandle), null);
    }

    /// <summary>
    /// Replaces any earlier provider for the same path, so only the latest editor's text is
    /// captured at the next flush.
    /// </summary>
    public void RegisterContentProvider(string path, EditorContext file)
    {
        lock (_ActiveContentProviders)
        {
            _ActiveContentProviders[path] = new ActiveFileContentProvider(file);
        }

        Host.OnContentProviderRegistered(file);
    }

    /// <summary>
    /// Copies the editor text of every pending provider, stores the non-empty ones so
    /// ReadSourceText sees them, and sends them to the session. If anything was stored, the Arduino
    /// injection is reapplied last.
    /// </summary>
    public void FlushUnsavedContents()
    {
        lock (_FlushLock)
        {
            List<KeyValuePair<string, UnsavedFileContent>> providers;
            // The providers are taken and cleared in one locked step, so a provider registered
            // during the flush waits for the next one.
            lock (_ActiveContentProviders)
            {
                providers = new List<KeyValuePair<string, UnsavedFileContent>>(_ActiveContentProviders);
                _ActiveContentProviders.Clear();
            }

            List<KeyValuePair<string, string>> contents = new List<KeyValuePair<string, string>>();
            foreach (var provider in providers)
            {
                string text = provider.Value.GetContent();
                // Apply runs even when the text is null or empty; only non-empty text is stored
                // and sent to the session.
                provider.Value.Apply(text);
                var arduino = languageExtension as DomainSpecificLanguageExtension.Arduino;
                // Editing the main sketch moves the prototype injection point, so it is recomputed
                // from the captured text.
                if (text != null && arduino != null && StringComparer.InvariantCultureIgnoreCase.Compare(PathUtilities2.NormalizePath(provider.Key), arduino.MainSketchPath) == 0)
                    _PrototypeInjection = PrototypeInjectionLocator.FindInjectionPoint(provider.Key, new SourceText(text), arduino.PrototypeMacroName, logger);

                if (!string.IsNullOrEmpty(text))
                    contents.Add(new KeyValuePair<string, string>(provider.Key, text));
            }

            if (contents.Count != 0)
            {
                lock (_UnsavedContents)
                {
                    foreach (var content in contents)
                        _UnsavedContents[FileKey.FromPath(content.Key)] = content.Value;
                }

                // Sent to the session after _UnsavedContents is updated, and outside that lock.
                foreach (var content in contents)
                    _Session.SetContents(content.Key, content.Value);

                ApplyPrototypeInjection(_Session);
            }
        }
    }

    /// <summary>
    /// Handles an editor closing: content is reset as if the file changed (without re-parsing), any
    /// pending provider is dropped, the file loses suppressed status, and its translation unit is
    /// marked changed with false.
    /// </summary>
    public void OnSourceFileClosed(FileHandle handle, EditorContext file)
    {
        string path = file.FilePath;
        logger.Log("Closed source file: " + path, Constants.Minor);
        try
        {
            OnSourceFileChanged(file, false);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to handle source file close event", ProbeOptions.None);
        }

        lock (_ActiveContentProviders)
        {
            _ActiveContentProviders.Remove(path);
        }

        // _SuppressedFiles is keyed by the same path string used at lookup, compared
        // case-insensitively.
        _SuppressedFiles.Remove(path);
        _Session.MarkChanged(handle, path, false);
    }

    /// <summary>
    /// Ignored once the session is closed.
    /// </summary>
    public void UpdateTranslationUnitState(FileHandle handle, string path)
    {
        if (_Session == null)
            return;
        _Session.ClearChanged(handle, path);
    }

    /// <summary>
    /// Decodes the session's symbol table for the given line from offset 0.
    /// </summary>
    public SymbolTableData GetDataBlock(FileHandle handle, string file, int line)
    {
        return RawBlockReader.Deserialize<SymbolTableData>(_Session.GetSymbolTable(handle, file, line), 0, RawBlockWriter.SerializeOptions.None);
    }

    internal DependencyReader ParseFile(FileHandle handle, DependencyFlags flags)
    {
        return _Session.OpenReader(handle, true, flags);
    }

    /// <summary>
    /// Opens a dependency reader for the file and exports its parse results. When no valid handle
    /// is given, a unit is refreshed just for this call and released in the finally block. Returns
    /// default results when there is no session or no reader.
    /// </summary>
    private DependencyReader.ParseResults ExportParseResults(FileHandle handle, string path, DependencyFlags flags, out DependencyReader reader)
    {
        reader = null;
        if (_Session != null)
        {
            FileHandle actualHandle = handle;
            bool temporaryHandle = false;
            // The temporary handle is created with no hint and no extra content.
            if (!actualHandle.IsValid)
            {
                actualHandle = _Session.RefreshUnit(path, default(FileHandle), null);
                temporaryHandle = true;
            }

            try
            {
                reader = _Session.OpenReader(actualHandle, true, flags);
            }
            finally
            {
                // Runs even if OpenReader throws, so the temporary unit is always released.
                if (temporaryHandle)
                    _Session.MarkChanged(actualHandle, path, false);
            }
        }

        // The reader stays owned by the caller through the out parameter; this method never
        // disposes it.
        if (reader == null)
            return default(DependencyReader.ParseResults);

        DependencyReader.ParseResults results;
        using (logger.BeginOperation("Exporting parse results", -1, ScopeOptions.Default))
            results = reader.Export(path);

        logger.Log(string.Format("Checked {0}: {1} error records", path, results.Errors?.Length ?? 0), Constants.Minor);
        return results;
    }

    /// <summary>
    /// Captures editor text before invalidating the new active file's handle, so its next parse
    /// uses the current text. Failures are only logged.
    /// </summary>
    public void OnActiveDocumentChanged(EditorContext file)
    {
        try
        {
            logger.Log("Active document changed to " + file.FilePath, Constants.Minor);
            FlushUnsavedContents();
            _Session.Invalidate(file.Handle);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to handle source file activation event", ProbeOptions.None);
        }
    }

    /// <summary>
    /// Searches for fileName under the given directories. Remote Unix-style directories are checked
    /// first through the accessor, then local directories on disk. Returns the first match, or
    /// null.
    /// </summary>
    public string FindSourceFile(string[] directories, string fileName)
    {
        if (_RemoteCache != null)
        {
            // Unix-style directories are taken out of the local search list when a remote cache
            // exists.
            string[] remoteDirectories = directories.Where(PathUtilities2.IsUnixPath).ToArray();
            directories = directories.Except(remoteDirectories).ToArray();
            // A relative name with folders moves its folder part onto each remote directory. For
            // example, "sys/types.h" under "/usr/include" lists "/usr/include/sys" and looks for
            // "types.h".
            int lastSlash = fileName.LastIndexOf('/');
            string nameOnly = fileName;
            if (lastSlash != -1)
            {
                nameOnly = fileName.Substring(lastSlash + 1);
                remoteDirectories = remoteDirectories.Select(d => d + "/" + fileName.Substring(0, lastSlash)).ToArray();
            }

            foreach (SourceBundle bundle in _RemoteCache.Accessor.ResolveArtifacts(remoteDirectories))
            {
                string match = bundle.Entries?.FirstOrDefault(f => f.Name == nameOnly).Name;
                // A remote match is returned as the bundle label plus "/" plus the bare name.
                if (match != null)
                    return bundle.Label + "/" + nameOnly;
            }
        }

        // Invalid directory strings make Path.Combine or File.Exists throw; those directories are
        // skipped.
        foreach (string dir in directories)
        {
            try
            {
                string candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch { }
        }

        return null;
    }

    public SourceRange GetSourceRangeForOffset(string fullPath, int offset)
    {
        if (string.IsNullOrEmpty(fullPath))
            return SourceRange.Invalid;

        var file = ReadSourceText(fullPath);
        int line = 0;
        // The offset goes through ToCharOffset first, so it is measured in the text's characters
        // when compared with the line positions below.
        offset = file.ToCharOffset(offset);
        int lineStart = 0;
        while (lineStart < file.Text.Length)
        {
            int nextLine = file.Text.IndexOf('\n', lineStart);
            if (nextLine == -1)
                nextLine = file.Text.Length;
            else
                nextLine++;

            if (offset < nextLine)
                return SourceRange.MakeSingleLine(line, offset - lineStart, offset - lineStart);

            lineStart = nextLine;
            line++;
        }

        return SourceRange.Invalid;
    }

    /// <summary>
    /// Maps each offset to its line, column, trimmed line text and identifier length. Offsets must
    /// be in ascending order; any offset lower than one already mapped, or past the end of the
    /// text, keeps a default entry. Returns null when the path or array is missing.
    /// </summary>
    public SourceLine2[] GetTokenSpans(string fullPath, int[] characters)
    {
        if (string.IsNullOrEmpty(fullPath) || characters == null)
            return null;
        var ranges = new SourceLine2[characters.Length];
        if (characters.Length == 0)
            return ranges;

        var file = ReadSourceText(fullPath);
        int index = 0, rangeIndex = 0;

        // Copied so the caller's array is not converted in place.
        characters = (int[])characters.Clone();
        if (file.HasMultibyteChars)
            for (int i = 0; i < characters.Length; i++)
                characters[i] = file.ToCharOffset(characters[i]);

        int lineStart = 0;
        while (lineStart < file.Text.Length)
        {
            int nextLine = file.Text.IndexOf('\n', lineStart);
            if (nextLine == -1)
                nextLine = file.Text.Length;
            else
                nextLine++;

            // Fills every remaining offset that falls before the next line start; the early return
            // stops the walk once all offsets are mapped.
            while (characters[rangeIndex] < nextLine)
            {
                ranges[rangeIndex].Line = index;
                ranges[rangeIndex].Column = characters[rangeIndex] - lineStart;
                ranges[rangeIndex].Text = file.Text.Substring(lineStart, nextLine - lineStart).TrimEnd();

                int instrStart = characters[rangeIndex];
                int instrLength = 1;

                // The first character always counts, and the span grows while identifier
                // characters follow. For example, offset 4 in "int foo;" gives length 3.
                for (; instrStart + instrLength < file.Text.Length; instrLength++)
                    if (!Lexer2.IsIdentifierChar(file.Text[instrStart + instrLength]))
                        break;
                ranges[rangeIndex].Length = instrLength;

                rangeIndex++;
                if (rangeIndex >= characters.Length)
                    return ranges;
            }

            lineStart = nextLine;
            index++;
        }

        return ranges;
    }

    /// <summary>
    /// Throws OperationCanceledException once Dispose has cleared the session.
    /// </summary>
    public void EnsureDatabaseOpen()
    {
        if (_Session == null)
            throw new OperationCanceledException("Code database for " + ProjectPath + " has been closed");
    }

    /// <summary>
    /// Failures, including an empty result, are logged and rethrown to the caller.
    /// </summary>
    public Document2 GetExtendedRdbData(FileHandle handle, string fullPath, DependencyFlags flags, bool force)
    {
        try
        {
            byte[] result = _Session.GetDependencyData(handle, fullPath, flags, force);
            if (result == null)
                throw new Exception("Cannot fetch extended RDB data block - no further information available");
            return Document2.y(result);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to get advanced RDB data block", ProbeOptions.None);
            throw;
        }
    }

    /// <summary>
    /// Resolves the symbol at a position in the file through the session's definition lookup.
    /// </summary>
    public SymbolInfo GetTranslationUnitId(FileHandle handle, string fullPath, uint position, bool force = false)
    {
        return _Session.FindDefinition(handle, fullPath, position, force);
    }

    /// <summary>
    /// Flushes editor text first, so the stub is built from what the editor shows. A null session
    /// result throws.
    /// </summary>
    public DeclarationInfo BuildFunctionStub(FileHandle handle, string path, int line, int statementStartChar, int statementEndLine, int statementEndChar)
    {
        FlushUnsavedContents();
        var res = _Session.GetPreprocessedRange(handle, path, line, statementStartChar, statementEndLine, statementEndChar);
        if (res == null)
            throw new Exception("Failed to collect information required to build a function/method stub");
        return RawBlockReader.Deserialize<DeclarationInfo>(res, 0, RawBlockWriter.SerializeOptions.None);
    }

    /// <summary>
    /// Flushes editor text first, like the other stub builders, and throws on a null session
    /// result.
    /// </summary>
    public MethodStubInfo BuildMethodStub(FileHandle handle, string path, int line)
    {
        FlushUnsavedContents();
        var res = _Session.GetTokens(handle, path, line);
        if (res == null)
            throw new Exception("Failed to collect information required to build a function/method stub");
        return RawBlockReader.Deserialize<MethodStubInfo>(res, 0, RawBlockWriter.SerializeOptions.None);
    }

    /// <summary>
    /// Flushes editor text first and throws when the session has no data for the range.
    /// </summary>
    public FieldStubInfo BuildStubWithOffsets(FileHandle handle, string path, int startLine, int startChar, int endLine, int endChar, int bodyEnd)
    {
        FlushUnsavedContents();
        var res = _Session.GetHoverInfo(handle, path, startLine, startChar, endLine, endChar, bodyEnd);
        if (res == null)
            throw new Exception("Failed to collect information required to build a function/method stub");
        return RawBlockReader.Deserialize<FieldStubInfo>(res, 0, RawBlockWriter.SerializeOptions.None);
    }

    /// <summary>
    /// Any exception from the reader counts as invalid.
    /// </summary>
    public bool IsParseResultValid(DependencyReader reader)
    {
        try
        {
            return reader.IsValid();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false, and changes nothing, when the new settings equal the current ones. Otherwise
    /// it reapplies the core options and the PCH; header discovery and source submission from
    /// CreateSession are not redone.
    /// </summary>
    public bool UpdateSettings(PerProjectCodeSenseSettings newSettings)
    {
        if (_ProjectSettings.Equals(newSettings))
            return false;
        _ProjectSettings = newSettings;
        ApplyCoreSettings(_Session);
        return true;
    }

    object _SupportAssemblies;

    /// <summary>
    /// A slot that the host keeps per project for what it computed once for the project (016's
    /// documentation lookup keeps the project's matching documentation sets here); null until set.
    /// </summary>
    public object GetSupportAssemblies() => _SupportAssemblies;

    public void SetSupportAssemblies(object value) => _SupportAssemblies = value;

    /// <summary>
    /// Returns a copy, so callers can keep it while the set changes.
    /// </summary>
    public List<string> GetSuppressedFiles()
    {
        return new List<string>(_SuppressedFiles.Keys);
    }

    /// <summary>
    /// A null sequence is treated as empty; duplicates are harmless.
    /// </summary>
    public void AddSuppressedFiles(IEnumerable<string> files)
    {
        foreach (var file in files.EnsureNotNull())
            _SuppressedFiles[file] = true;
    }

    /// <summary>
    /// Opens the location through the host services with the last argument false.
    /// </summary>
    public IOpenedSourceFileEditor GoToSource(string path, SourceRange rawLocation)
    {
        return Host.Services.GoTo(path, rawLocation, false);
    }

    /// <summary>
    /// Widens each location to the token under its start column; an include argument is widened to
    /// the end of the last include argument on that line. Locations are visited in sorted order, so
    /// a single lexer pass walks forward through each file. Invalid files and lines past the end
    /// are left unchanged.
    /// </summary>
    public void ApplyIncludeRanges(List<TaskLocation> locations, string fullPath, SourceText text)
    {
        List<int> order = new List<int>();
        PathUtilities2 host = Host;
        for (int i = 0; i < locations.Count; i++)
            order.Add(i);

        // Sorts indices rather than the list, so results are written back in the caller's original
        // order. The order is by file path, then line, then column.
        order.Sort((first, second) =>
        {
            if (locations[first].File != locations[second].File)
                return locations[first].File.FullPath.CompareTo(locations[second].File.FullPath);
            if (locations[first].Range.InclusiveStart.Line != locations[second].Range.InclusiveStart.Line)
                return locations[first].Range.InclusiveStart.Line.CompareTo(locations[second].Range.InclusiveStart.Line);
            return locations[first].Range.InclusiveStart.CharOffset.CompareTo(locations[second].Range.InclusiveStart.CharOffset);
        });

        Lexer lexer = new Lexer(host.GetLexerSettings(), false);
        CommentScanState state = null;
        foreach (int index in order)
        {
            TaskLocation location = locations[index];
            if (!location.File.IsValid)
                continue;

            // A new file starts a fresh lexer state. The file the caller is editing uses the
            // supplied text; others are read through ReadSourceText. A read failure leaves lines
            // null, and that file's locations are skipped.
            if (state == null || locations[index].File != state.file)
            {
                state = new CommentScanState { file = locations[index].File };
                try
                {
                    if (CppSession.PathsMatch(state.file.FullPath, fullPath))
                        state.lines = text.Text.Split('\n');
                    else
                        state.lines = ReadSourceText(state.file.FullPath).Text.Split('\n');
                }
                catch { }
            }

            if (state.lines == null)
                continue;

            int line = locations[index].Range.InclusiveStart.Line;
            if (line >= state.lines.Length)
                continue;

            while (state.lineIndex < line)
                state.tokens = lexer.Tokenize(state.lines[++state.lineIndex], ref state.tokenType, true);

            int column = locations[index].Range.InclusiveStart.CharOffset;
            if (state.tokens != null)
            {
                foreach (Lexer2.Token token in state.tokens)
                {
                    if (column >= token.Start && column < token.End)
                    {
                        TaskLocation updated = locations[index];
                        int start = token.Start;
                        int end;
                        // For example, in #include <sys/types.h> a column on "sys" is widened to
                        // the end of the last include argument token, so the whole header name is
                        // covered.
                        if (token.Type == Lexer2.TokenType.IncludeDirectiveArgument)
                        {
                            end = token.End;
                            for (int k = state.tokens.Length - 1; k >= 0; k--)
                            {
                                if (state.tokens[k].Type == Lexer2.TokenType.IncludeDirectiveArgument)
                                {
                                    end = state.tokens[k].End;
                                    break;
                                }
                            }
                        }
                        else
                            end = token.End;

                        // The start and end lines are kept; only the columns change, to the
                        // token's start and the chosen end.
                        updated.Range = new SourceRange(new SourceCoordinates(updated.Range.InclusiveStart.Line, start), new SourceCoordinates(updated.Range.ExclusiveEnd.Line, end));
                        locations[index] = updated;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive prefix match against the separator-terminated prefixes. Returns false when
    /// none are configured or the path is null.
    /// </summary>
    public bool IsInSystemDirectory(string path)
    {
        if (_SystemTUDirectoryPrefixes == null || path == null)
            return false;
        foreach (string prefix in _SystemTUDirectoryPrefixes)
            if (path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Finds the entities referenced at a position. A macro token adds the Macros filter, and a
    /// token that is neither a macro nor an identifier sends no name.
    /// </summary>
    public SymbolInfo[] GetReferenceEntities(FileHandle handle, string file, SharedResource resource, SourceCoordinates position, Lexer2.TokenType tokenType, string tokenString, ReferenceFilter filter)
    {
        if (tokenType == Lexer2.TokenType.PreprocessorMacro)
            filter |= ReferenceFilter.Macros;
        else if (tokenType != Lexer2.TokenType.Identifier)
            tokenString = null;

        // Two offsets are passed: one mapped through the parse result's owner, and one computed
        // from the file text. The second falls back to the first when the file cannot be read as
        // text.
        int offset = resource.Owner.ToOffset(position, SnapSupport.MappingMode.Exact);
        int textOffset = ReadSourceText(file)?.GetOffset(position) ?? offset;
        return _Session.FindReferences(handle, file, offset, tokenString, (int)filter, resource.GetTarget(), textOffset);
    }

    /// <summary>
    /// Returns null when no entity is found. Each entity gets its own reference list; a null
    /// dependency result leaves the default version and no references.
    /// </summary>
    public EntityReferences[] GetReferenceLists(FileHandle handle, string file, SharedResource resource, SourceCoordinates position, Lexer2.TokenType tokenType, string tokenString, bool caseSensitiveMatch, ReferenceFilter filter, FindOptions options)
    {
        SymbolInfo[] entities = GetReferenceEntities(handle, file, resource, position, tokenType, tokenString, filter);
        if (entities == null || entities.Length < 1)
            return null;

        EntityReferences[] result = new EntityReferences[entities.Length];
        for (int i = 0; i < entities.Length; i++)
        {
            CppSession.DependencyData data = resource.GetTarget().CollectReferences(entities[i], file, caseSensitiveMatch, (int)options);
            result[i] = new EntityReferences(entities[i], data == null ? default : data.Version);
            if (data != null)
                result[i].References = data.ParseIncludes();
        }

        return result;
    }

    /// <summary>
    /// Expands the macros in a range of text. A valid range covers whole lines, from the start of
    /// the first line to the start of the line after the last; an invalid range covers the whole
    /// text. Definitions are looked up through the parse result as each macro is met.
    /// </summary>
    public LexerExtensions.TokenInfo[] PreprocessRange(SharedResource resource, string file, SourceText text, SourceRange range, FileLocation location, bool expandAll = false)
    {
        TextJoiner.SourceText document = new TextJoiner.SourceText(file, text.Text);
        TextJoiner joiner = new TextJoiner();
        int start, end;
        if (range.IsValid)
        {
            start = text.GetLineOffset(range.InclusiveStart.Line);
            end = text.GetLineOffset(range.ExclusiveEnd.Line + 1);
        }
        else
        {
            start = 0;
            end = text.Text.Length;
        }

        List<LexerExtensions.TokenInfo> tokens = joiner.ParseMacroCall(document, start, end, expandAll, true);
        // Definition files are loaded once per call and reused for every macro defined in the same
        // file.
        var loadedFiles = new Dictionary<string, KeyValuePair<SourceText, TextJoiner.SourceText>>();
        return joiner.ExpandMacros(tokens.ToArray(), (macroName, lineText) =>
        {
            FileLocation current = location;
            if (current != null && current.file != null)
                file = location.file;
            else if (lineText is LexerExtensions.LineTextFragment fragment)
                current = new FileLocation { file = file, line = fragment.Offset };
            else
                current = new FileLocation();

            int offset;
            // The offset is mapped through the parse owner when the current file is the owner's
            // file, computed from the supplied text otherwise, and 0 when there is no file.
            if (CppSession.PathsMatch(current.file, resource.Owner.FilePath))
                offset = resource.Owner.ToOffset(new SourceCoordinates(current.line, 0), SnapSupport.MappingMode.Exact);
            else if (text != null && current.file != null)
                offset = text.GetOffset(new SourceCoordinates(current.line, 0));
            else
                offset = 0;

            // A definition with no file makes the callback return null for that macro.
            CppSession.SourceLocation definition = resource.GetTarget().ResolveDefinition(current.file, offset, macroName);
            if (string.IsNullOrEmpty(definition.File))
                return null;

            try
            {
                KeyValuePair<SourceText, TextJoiner.SourceText> entry;
                if (!loadedFiles.TryGetValue(definition.File, out entry))
                {
                    SourceText definitionText = ReadSourceText(definition.File);
                    entry = new KeyValuePair<SourceText, TextJoiner.SourceText>(definitionText, new TextJoiner.SourceText(definition.File, definitionText.Text));
                    loadedFiles[definition.File] = entry;
                }

                // AdjustOffset adapts the definition line for the loaded text before it is turned
                // into a character offset.
                resource.Owner.AdjustOffset(definition.File, ref definition.Line, entry.Key);
                return joiner.ParseMacroDefinition(entry.Value, entry.Key.ToCharOffset(definition.Line), macroName);
            }
            catch (Exception ex)
            {
                preprocessorLogger.LogException(ex, "while trying to parse the definition of " + macroName, ProbeOptions.None);
                return null;
            }
        });
    }

    /// <summary>
    /// Builds a SharedResource from the file's parse results and an outline. The resource takes
    /// ownership of the reader; on any failure the reader is disposed in the finally block and null
    /// is returned.
    /// </summary>
    public SharedResource CreateParseSession(FileHandle handle, string file, DependencyFlags flags, SourceText text)
    {
        bool outlineCurlyBrackets = Host.Settings.BracketHighlight.OutlineCurlyBrackets;
        DependencyReader reader = null;
        try
        {
            DependencyReader.ParseResults results = ExportParseResults(handle, file, flags, out reader);
            ISemanticOutline outline = new ParsedFileOutline(this, file, text, results, outlineCurlyBrackets, handle, logger);
            SharedResource resource = new SharedResource(this, outline, reader);
            // Clearing the local hands the reader to the resource, so the finally block does not
            // dispose it.
            reader = null;
            return resource;
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to parse " + file, ProbeOptions.None);
            return null;
        }
        finally
        {
            ActionDisposable.DisposeAndClear(ref reader);
        }
    }

    /// <summary>
    /// Builds a tooltip for a macro token. Unless the mode is TargetEntityDescription, it first
    /// tries the configured macro view: the preprocessed line, the expanded invocation or the raw
    /// definition. Otherwise, or when that gives nothing, it tooltips the matching completion
    /// items.
    /// </summary>
    public TooltipBuilder.TooltipResult GetMacroTip(FileHandle handle, string file, SharedResource resource, SourceCoordinates position, Lexer2.TokenType tokenType, string tokenString, EditorContext context, TextDocument2 document, out EntityReferences[] references)
    {
        references = GetReferenceLists(handle, file, resource, position, tokenType, tokenString, true, ReferenceFilter.Standard, FindOptions.All);
        // The macro views need a token name and a reference that is a macro of that exact name
        // with a known file.
        if (Host.Settings.CodeCompletion.PreprocessorMacroTipMode != CppLanguageServiceSettings.PreprocessorMacroTipMode.TargetEntityDescription && !string.IsNullOrEmpty(tokenString))
        {
            EntityReferences macro = references?.FirstOrDefault(r => r.IsMacro && r.Entity.Name == tokenString);
            if (!string.IsNullOrEmpty(macro?.Entity.FilePath))
            {
                SourceText text = ReadSourceText(file);
                switch (Host.Settings.CodeCompletion.PreprocessorMacroTipMode)
                {
                    case CppLanguageServiceSettings.PreprocessorMacroTipMode.PreprocessedLine:
                        // A range starting and ending on the same line still covers that whole
                        // line, because PreprocessRange ends at the start of the next line.
                        SourceRange lineRange = new SourceRange(new SourceCoordinates(position.Line, 0), new SourceCoordinates(position.Line, 0));
                        LexerExtensions.TokenInfo[] tokens = PreprocessRange(resource, file, text, lineRange, null, false);
                        if (tokens != null && tokens.Length != 0)
                            return TooltipBuilder.TooltipResult.FromText(TextJoiner.CombineTokens(tokens, false));
                        break;

                    case CppLanguageServiceSettings.PreprocessorMacroTipMode.PreprocessedValue:
                        // Finds where the invocation ends by scanning tokens after the macro name
                        // on the dispatcher thread. The resulting source text is then formatted by
                        // the host.
                        string value = Host.Services.Dispatcher.InvokeSync<string>(() =>
                        {
                            SourceCoordinates invocationEnd = position.AddChars(tokenString.Length);
                            using (SyntaxSessions.ScanCursor cursor = context.CreateScanCursor(position.Line, position.CharOffset, document, text.Text.Split('\n')))
                            {
                                // Tracks parenthesis depth. For "FOO(a);" the tokens "(", "a", ")"
                                // bring depth back to 0, and ";" ends the range, giving "FOO(a)".
                                // For "FOO;" the ";" ends it at once, and an unmatched ")" ends it
                                // at that ")".
                                int depth = 0;
                                foreach (SyntaxSessions.ScanToken token in cursor.Scan(true, position.CharOffset, -1, false).Skip(1))
                                {
                                    string tokenText = cursor.GetText(token);
                                    if (tokenText == "(")
                                        depth++;
                                    else
                                    {
                                        if (tokenText == ")")
                                        {
                                            if (depth-- > 0)
                                                continue;
                                            invocationEnd = new SourceCoordinates(token.Line, token.Token.Start);
                                            break;
                                        }
                                        if (depth <= 0)
                                        {
                                            invocationEnd = new SourceCoordinates(token.Line, token.Token.Start);
                                            break;
                                        }
                                    }
                                }
                            }

                            SourceRange invocation = new SourceRange(position, invocationEnd);
                            int startOffset = text.GetLineOffset(invocation.InclusiveStart.Line) + invocation.InclusiveStart.CharOffset;
                            int endOffset = text.GetLineOffset(invocation.ExclusiveEnd.Line) + invocation.ExclusiveEnd.CharOffset;
                            return text.Text.Substring(startOffset, endOffset - startOffset);
                        });
                        if (value != null)
                            return TooltipBuilder.TooltipResult.FromText(Host.FormatPreprocessedValue(value, file, position.Line, context, false));
                        break;

                    case CppLanguageServiceSettings.PreprocessorMacroTipMode.MacroDefinition:
                        SourceText definitionText = ReadSourceText(macro.Entity.FilePath);
                        int definitionOffset = definitionText.ToCharOffset(macro.Entity.Offset);
                        StringBuilder definition = new StringBuilder();
                        bool found = false;
                        // Starts at the line containing the definition and keeps lines while they
                        // end in a backslash. For example, "#define M(x) \\" followed by "  (x+1)"
                        // gives both lines.
                        foreach (SourceText.SourceLine line in definitionText.GetLines())
                        {
                            if (!found && definitionOffset >= line.Offset && definitionOffset < line.Offset + line.Text.Length)
                                found = true;
                            if (found)
                            {
                                definition.AppendLine(line.Text.TrimEnd());
                                if (!line.Text.TrimEnd().EndsWith("\\"))
                                    break;
                            }
                        }
                        return TooltipBuilder.TooltipResult.FromText(definition.ToString().TrimEnd('\r', '\n'));
                }
            }
        }

        // Fallback: completions at the token position, including preprocessor items; no items
        // means no tooltip.
        CompletionResultSet completions = GetCompletions(handle, file, position.Line, position.CharOffset, default(AdditionalCompletionContext), false, false, true, null);
        if (completions == null || completions.Items == null || completions.Items.IsNullOrEmpty())
            return null;

        // Maps each reference's short name to its index, so completion items can be matched to
        // entities. A later reference with the same short name overwrites an earlier one.
        Dictionary<string, int> nameIndex = new Dictionary<string, int>();
        if (references != null)
        {
            for (int i = 0; i < references.Length; i++)
            {
                string name = references[i].UserFriendlyName;
                if (string.IsNullOrEmpty(name))
                    continue;

                string shortName = null;
                // Strips a trailing, possibly nested, argument list. For "ns::A<int>::f(g(x))" the
                // walk back finds the matching '(' and leaves "ns::A<int>::f".
                if (name.EndsWith(")"))
                {
                    int depth = 0;
                    for (int j = name.Length - 2; j >= 0; j--)
                    {
                        if (name[j] == ')')
                            depth++;
                        else if (name[j] == '(')
                        {
                            if (--depth < 0)
                            {
                                name = name.Substring(0, j);
                                break;
                            }
                        }
                    }
                }

                // The same walk strips trailing template arguments. For "ns::vec<T>" it leaves
                // "ns::vec".
                if (name.EndsWith(">"))
                {
                    int depth = 0;
                    for (int j = name.Length - 2; j >= 0; j--)
                    {
                        if (name[j] == '>')
                            depth++;
                        else if (name[j] == '<')
                        {
                            if (--depth < 0)
                            {
                                name = name.Substring(0, j);
                                break;
                            }
                        }
                    }
                }

                // Keeps the part after the last "::". For example, "ns::A<int>::f" gives "f" and
                // "vec" stays "vec".
                int scopeEnd = name.LastIndexOf("::");
                if (scopeEnd == -1)
                    shortName = name;
                else
                    shortName = name.Substring(scopeEnd + 2);
                nameIndex[shortName] = i;
            }
        }

        TooltipBuilder.TooltipResult result = null;
        foreach (CompletionResultSet.CompletionItem item in completions.Items.OfType<CompletionResultSet.CompletionItem>())
        {
            string entityName = null;
            // Without references, an item must match the token exactly, in both text length and
            // name.
            if (references == null || references.Length == 0)
            {
                if (item.Info.TextLength != tokenString.Length)
                    continue;
                if (item.Name != tokenString)
                    continue;
            }
            else
            {
                // With references, only items whose name is a known short name are used, and the
                // full entity name is passed on to the tooltip.
                int index;
                if (!nameIndex.TryGetValue(item.Name, out index))
                    continue;
                entityName = references[index].Entity.Name;
            }

            TooltipData tooltipData;
            TooltipBuilder.TooltipResult tip = GetTooltip(file, position.Line, position.CharOffset, false, item, false, out tooltipData, entityName, false);
            // Every matching item's tooltip is joined into the first one found.
            if (tip != null)
            {
                if (result == null)
                    result = tip;
                else
                    result.Append(tip);
            }
        }

        return result;
    }

    /// <summary>
    /// Runs a symbol search. Relation queries and plain queries need different session calls, so
    /// mixing them throws InvalidOperationException before any search starts.
    /// </summary>
    public CppSession.TranslationUnitResult SearchSymbols(ActivityState state, IEnumerable<SymbolSearch.Query> queries, DiagnosticMessage message)
    {
        Host.ActivityTracker.Report(this, state);
        EnsureDatabaseOpen();
        bool hasRelationSearch = queries.Any(q => q.IsRelationSearch);
        bool hasRegularSearch = queries.Any(q => !q.IsRelationSearch);
        if (hasRelationSearch && hasRegularSearch)
            throw new InvalidOperationException("Cannot combine relation search and regular search into the same search operation");

        if (hasRelationSearch)
            return _Session.ParseWithOptions(state, queries.SelectMany(q => q.Relations.EnsureNotNull()).ToArray(), message);
        return _Session.ParseFiles(state, queries.Select(q => new CppSession.SymbolBinding { Source = q.Target, Flags = q.Options }).ToArray(), message);
    }

    public SourceProvider CreateSourceTextProvider()
    {
        return new SourceTextProvider(this);
    }

    public FileHandle[] GetTranslationUnitsForFile(string path)
    {
        return _Session.GetFileHandles(path, false);
    }

    /// <summary>
    /// Adds the editor to the active set, registers it as a text provider when it tracks unsaved
    /// content, and starts host tracking. The returned disposable removes it from the set and ends
    /// the tracking. Returns null for a null editor.
    /// </summary>
    internal IDisposable RegisterActiveFile(EditorContext file)
    {
        if (file == null)
            return null;

        lock (_ActiveFiles)
        {
            _ActiveFiles.Add(file);
        }

        if (file.Document.Options?.TrackUnsavedContent ?? false)
            RegisterContentProvider(file.FilePath, file);

        IDisposable tracking = Host.TrackActiveFile(file);
        return new ActionDisposable(() =>
        {
            lock (_ActiveFiles)
            {
                _ActiveFiles.Remove(file);
            }

            if (file.Document.Options?.TrackUnsavedContent ?? false)
                RegisterContentProvider(file.FilePath, file);

            tracking?.Dispose();
        });
    }

    /// <summary>
    /// Copies under the lock, so callers can iterate while editors open or close.
    /// </summary>
    public EditorContext[] ActiveFilesSnapshot
    {
        get
        {
            lock (_ActiveFiles)
            {
                return _ActiveFiles.ToArray();
            }
        }
    }

    /// <summary>
    /// Opaque slot for callers; this class never reads it.
    /// </summary>
    public object Tag
    {
        get { return _Tag; }
        set { _Tag = value; }
    }

    /// <summary>
    /// Queues preprocessing of a selection. Only the newest request runs: if three requests are
    /// queued quickly, the first two see the counter at 3 and return. Work is also skipped once
    /// disposal has started.
    /// </summary>
    public void SchedulePreprocessing(FileHandle handle, string path, SourceRange range, EditorContext context)
    {
        int requestId = Interlocked.Increment(ref _PreprocessRequestId);
        Host.Services.Dispatcher.RunInBackground(() =>
        {
            if (_PreprocessRequestId != requestId || _Disposing)
                return;
            PreprocessSelection(handle, path, context, range, null);
        }, ex => preprocessorLogger.LogException(ex, "while trying to preprocess selected text", ProbeOptions.None));
    }

    /// <summary>
    /// Preprocesses the range using the editor's current parse result, then shows the tokens in the
    /// preprocessor lens on the main thread. Display failures are logged.
    /// </summary>
    public void PreprocessSelection(FileHandle handle, string path, EditorContext context, SourceRange range, FileLocation location = null)
    {
        using (preprocessorLogger.BeginOperation("Preprocessing selection", -1, ScopeOptions.Default))
        {
            SourceText text = ReadSourceText(path);
            LexerExtensions.TokenInfo[] result;
            // The parse result handle is released before the results are shown.
            using (SharedResource.ResourceHandle resource = context.AcquireParseResult(false, false))
                result = PreprocessRange(resource.Target, path, text, range, location, false);

            Host.RunOnMainThread(() =>
            {
                try
                {
                    PreprocessorLensControl.ActivateControl?.Invoke()?.DisplayResults(result, Host.Services.GetTheme().Colors, Host);
                }
                catch (Exception ex)
                {
                    preprocessorLogger.LogException(ex, "while trying to display preprocessing result", ProbeOptions.None);
                }
            });
        }
    }

    /// <summary>
    /// Returns null once disposal has started or when the lookup fails. The active editor's handle
    /// is passed as a hint only when that editor belongs to this project.
    /// </summary>
    public EditorContext OpenSourceFile(IDocumentHandle2 document, bool isPrimary, OpenOptions options)
    {
        if (_Disposing)
            return null;

        TranslationUnitLocator locator = null;
        try
        {
            EditorContext activeFile = Host.ActiveFile;
            if (activeFile?.CodeSense != this)
                activeFile = null;

            string path = document.Path.FullPath;
            FileHandle hint = activeFile == null ? default(FileHandle) : activeFile.Handle;
            LookupRequest request = new LookupRequest(path, hint);
            request.Context = options?.Context;
            // Registers unknown files as suppressed, so the opened file counts as a project member
            // afterwards.
            locator = LookupTranslationUnit(request, true);
        }
        catch (Exception ex)
        {
            logger.LogException(ex, "while trying to lookup a TU for " + document.Path.ToString(), ProbeOptions.None);
        }

        if (locator == null)
            return null;

        return new EditorContext(this, document, locator, isPrimary);
    }

    public FileSymbolCache GetFileSymbols(string path)
    {
        return _Session.CreateCache(path);
    }

    public string GetFullPath(DocumentPath path)
    {
        return Host.ResolveFullPath(path);
    }

    public DocumentPath ToDocumentPath(string path)
    {
        return Host.MakeDocumentPath(path);
    }

    private DocumentPath GetEntryPath(KeyValuePair<string, UnsavedFileContent> entry)
    {
        return ToDocumentPath(entry.Key);
    }

    /// <summary>
    /// Exposes the remote cache to a statistics view. It raises PropertyChanged for
    /// "CachedDirectories" when the cache updates, and for "Metrics" when RecomputeMetrics is
    /// called.
    /// </summary>
    private class StatisticsObject : IRemoteFSServerStatisticsObject, INotifyPropertyChanged
    {
        private readonly ProjectCodeSense _Backend;

        public StatisticsObject(ProjectCodeSense prj)
        {
            _Backend = prj;
            // Requires _RemoteCache to be set; the constructor creates this object only right
            // after the cache.
            prj._RemoteCache.CachedDirectoriesUpdated += _FSAccessServer_CachedDirectoriesUpdated;
        }

        private void _FSAccessServer_CachedDirectoriesUpdated(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CachedDirectories"));
        }

        public void RecomputeMetrics()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Metrics"));
        }

        public CachedDirectorySnapshot[] CachedDirectories
        {
            get
            {
                // Builds a fresh snapshot on each read. File times are converted with
                // DateTime.FromFileTime, and a directory with no entries gets null Files.
                return _Backend._RemoteCache.CachedDirectories.Select(d => new CachedDirectorySnapshot
                {
                    Path = d.Contents.Label,
                    LastUpdateTime = d.LastUpdateTime,
                    Files = d.Contents.Entries?.Select(f => new CachedDirectorySnapshot.CachedFileSnapsnot
                    {
                        Name = f.Name,
                        Size = (long)f.Size,
                        IsFolder = f.IsDirectory,
                        LastUpdateTime = DateTime.FromFileTime((long)f.LastWriteTime)
                    })?.ToArray()
                }).ToArray();
            }
        }

        public RemoteFSServerStatisticalMetric[] Metrics
        {
            get
            {
                // Combines the accessor's own metrics, when it provides any, with three counters:
                // cache updates, download requests and list requests. A closed session gives zero
                // counters.
                SessionInfo info = _Backend._Session?.GetInfo() ?? default(SessionInfo);
                return ((_Backend.RemoteFileAccessor as IRemoteFSServerStatisticsProvider)?.Metrics).EnsureNotNull().Concat(new RemoteFSServerStatisticalMetric[]
                {
                    new RemoteFSServerStatisticalMetric("Total cache updates", RemoteFSServerStatisticalMetric.FormatCountAndTime(_Backend._RemoteCache.UpdateCount, _Backend._RemoteCache.TotalUpdateTime)),
                    new RemoteFSServerStatisticalMetric("Low-level download requests", string.Format("{0} ({1} msec total)", info.DownloadRequests, info.DownloadTime)),
                    new RemoteFSServerStatisticalMetric("Low-level list requests", string.Format("{0} ({1} msec total)", info.ListRequests, info.ListTime)),
                }).ToArray();
            }
        }

        public string ProjectName => Path.GetFileName(_Backend.ProjectPath);

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Immutable view of the project's files and pending editor text, taken by CreateSnapshot, so
    /// later work does not touch the live collections.
    /// </summary>
    internal record struct FileStateSnapshot(ProjectCodeSense Project, SourceFileSet Files, Dictionary<DocumentPath, string> UnsavedFileContents, Dictionary<DocumentPath, FileChangeKind> FileChanges, string[] ExtraTracepointDirectories)
    {
        /// <summary>
        /// Yields the source set's files that have no overlay mark, then the files attached at run
        /// time, then every accepted file under the extra tracepoint directories, searched
        /// recursively. A detached file is never yielded from the source set.
        /// </summary>
        internal IEnumerable<DocumentPath> EnumerateChangedFiles()
        {
            foreach (SourceFileEntry file in Files.EnumerateAllSourceFilesFromAnyThread())
            {
                if (FileChanges.GetOrDefault(file.Path) == FileChangeKind.Unchanged)
                    yield return file.Path;
            }

            foreach (var change in FileChanges)
            {
                if (change.Value == FileChangeKind.Attached)
                    yield return change.Key;
            }

            foreach (string dir in ExtraTracepointDirectories ?? new string[0])
            {
                string[] files = null;
                try
                {
                    // A missing directory, or one that cannot be listed, yields nothing and does
                    // not stop the enumeration.
                    if (Directory.Exists(dir))
                        files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                }
                catch { }

                foreach (string fn in files ?? new string[0])
                {
                    if (Project.IsCodeSenseableFile(fn))
                        yield return new DocumentPath(fn, null, null);
                }
            }
        }
    }

    private class TokenLineSource : SyntaxSessions.SourceText
    {
        private Lexer2.Token[] _Tokens;
        private string _Line;

        public TokenLineSource(string line, Lexer2.TokenType tokenType)
        {
            // Tokenizing starts from the caller's token type, so a line that begins inside a
            // comment or string is lexed correctly.
            _Tokens = new Lexer(null, false).Tokenize(line, ref tokenType, false);
            _Line = line;
        }

        public string GetText(SyntaxSessions.ScanToken token)
        {
            return token.Token.GetText(_Line);
        }

        public IEnumerable<SyntaxSessions.ScanToken> Tokens => _Tokens.Select(t => new SyntaxSessions.ScanToken { Line = 0, Token = t });
    }

    /// <summary>
    /// Reads an open editor's text for FlushUnsavedContents and CreateSnapshot, and applies
    /// captured text back to the editor.
    /// </summary>
    private class ActiveFileContentProvider : UnsavedFileContent
    {
        public readonly EditorContext Context;

        public ActiveFileContentProvider(EditorContext context)
        {
            Context = context;
        }

        public void Apply(string content)
        {
            Context.ApplyContent(content);
        }

        /// <summary>
        /// Fetches the document text synchronously through the host dispatcher; any failure returns
        /// null instead of throwing.
        /// </summary>
        public string GetContent()
        {
            try
            {
                return Context.CodeSense.Host.Services.Dispatcher.InvokeSync<string>(Context.Document.GetText);
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            return Context.ToString();
        }
    }

    /// <summary>
    /// Per-file state for ApplyIncludeRanges. It holds the file's lines, the lexer state carried
    /// between lines, and the tokens of the last line lexed.
    /// </summary>
    private class CommentScanState
    {
        public DocumentPath file;
        public string[] lines;
        public Lexer2.TokenType tokenType;
        public Lexer2.Token[] tokens;
        public int lineIndex = -1;
    }

    /// <summary>
    /// A file and line used to place macro definition lookups in PreprocessRange.
    /// </summary>
    public class FileLocation
    {
        public string file;
        public int line;
    }

    /// <summary>
    /// Provides source slices to the refactoring engine. Each file is read once through
    /// ReadSourceText and cached case-insensitively for the provider's lifetime.
    /// </summary>
    private class SourceTextProvider : SourceProvider
    {
        private ProjectCodeSense _Project;
        private Lexer _Lexer = new Lexer(null, false);
        private Dictionary<string, SourceText> _Cache = new Dictionary<string, SourceText>(StringComparer.InvariantCultureIgnoreCase);

        public SourceTextProvider(ProjectCodeSense project)
        {
            _Project = project;
        }

        public string ReadSource(string file, int start, int end)
        {
            // A null file throws before the cache is touched, and a file that loads as null throws
            // with its name.
            SourceText text = _Cache.GetOrInsert(file ?? throw new Exception("Unspecified source file"), LoadFile);
            if (text == null)
                throw new Exception("Failed to load " + file);
            return text.o(start, end, _Lexer);
        }

        private SourceText LoadFile(string file)
        {
            return _Project.ReadSourceText(file);
        }
    }

    /// <summary>
    /// Run-time change mark for a file in the _FileChanges overlay.
    /// </summary>
    internal enum FileChangeKind
    {
        /// <summary>
        /// Must stay 0, because GetOrDefault on a missing path returns this value, and the
        /// membership checks treat it as "no mark".
        /// </summary>
        Unchanged = 0,
        Attached = 1,
        Detached = 2,
    }
}
