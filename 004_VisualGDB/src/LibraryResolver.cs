/*
 * Turns undefined-symbol link errors into suggested library references. AnalyzeErrors is called
 * for each failing build and records that build's library search directories, grouped into one
 * search root per remote host name. CreateAnalysisActions then lists those directories and matches
 * each undefined symbol against that host's library index file. Matches become LibraryFixAction
 * suggestions attached to the symbol records, and the method returns UI actions for symbols that
 * are still unresolved. LibrarySearchAction builds or refreshes the index by reading library
 * files, either locally with the ELF and archive readers or remotely through an uploaded objdump
 * script, and then runs the matching again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BSPEngine;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using ZalmeZa.Commands;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using VisualGDB.Backend.Subsystems;
using VisualGDBExtensibility;
using static VisualGDB.Backend.AdvancedBuildLogs.Repair.FixableBuildErrors;
using Cache = VisualGDB.Backend.AdvancedBuildLogs.Repair.AdvancedBuildRepairController.Cache;

/// <summary>
/// Call AnalyzeErrors for each error set before CreateAnalysisActions. The latter uses the
/// accumulated m_QueryItems and m_KnownTargets, and no code here ever clears them.
/// </summary>
internal class LibraryResolver
{
    /// <summary>
    /// Shared caches, keyed by host, holding toolchain library paths and recursive remote directory
    /// listings, so repeated runs skip the remote queries.
    /// </summary>
    private Cache m_Cache;
    private readonly ManualResetEvent m_ShutdownEvent;
    /// <summary>
    /// One entry per AnalyzeErrors call that found at least one search directory.
    /// </summary>
    private readonly List<SymbolSearchContext> m_QueryItems = new List<SymbolSearchContext>();
    /// <summary>
    /// Search roots keyed by host name, with an empty string when there is no host. Several builds
    /// on the same host therefore share one root and one set of LibraryFile objects.
    /// </summary>
    private Dictionary<string, LibrarySearchRoot> m_KnownTargets = new Dictionary<string, LibrarySearchRoot>();

    /// <summary>
    /// Raised by QueryEntries with an indeterminate progress value (-1) while it lists each
    /// directory.
    /// </summary>
    public event Action<StatusReport> StatusChanged;

    public LibraryResolver(Cache cache, ManualResetEvent shutdownEvent)
    {
        m_Cache = cache ?? throw new ArgumentNullException(nameof(cache));
        m_ShutdownEvent = shutdownEvent;
    }

    /// <summary>
    /// Skips the error set unless it has undefined symbols, a toolchain and an
    /// IProjectConfigurator. Otherwise it resolves every library search directory to a shared
    /// LibraryFile under the host's search root.
    /// </summary>
    public void AnalyzeErrors(FixableBuildErrors errors)
    {
        if (errors.UndefinedSymbols.IsNullOrEmpty())
            return;

        ToolchainInfo toolchain = errors.Context?.Toolchain;
        if (toolchain == null)
            return;

        var configurator = errors.Context.Configurator as IProjectConfigurator;
        if (configurator == null)
            return;

        LinkerFlagsSnapshot flags = configurator.GetLinkerFlags(errors.Project, errors.SpecificTargetName);
        // An empty label is treated like a missing one, so the sysroot fallback below still
        // applies.
        if (flags.Label == "")
            flags.Label = null;
        // Without a label, the label becomes the toolchain directory joined with the sysroot's
        // relative path. It is used both to expand "=" directories and, in NormalizeSearchPaths,
        // to write them back.
        if (flags.Label == null)
        {
            ToolchainInfo currentToolchain = errors.Context.Toolchain;
            string sysroot = currentToolchain == null ? null : currentToolchain.Sysroot.RelativePath;
            if (sysroot != null)
                flags.Label = PathUtil2.Combine(errors.Context.Toolchain?.Directory, sysroot);
        }

        RemoteHostSettings host = errors.Context.Host;
        string hostName = host?.HostName ?? "";
        // The toolchain query is cached per host and toolchain directory, so projects sharing a
        // toolchain run GCC once.
        var hostKey = new Cache.HostDirectoryKey() { Host = hostName, Location = toolchain.Directory };

        var toolchainContext = m_Cache.ToolchainCache.GetOrInsert(hostKey, key => CreateToolchainContext(host, toolchain, errors.Context.BuildEnvironment));
        var mappingContext = new SourceMappingContext();

        // The compiler's built-in library paths come first, followed by the project's own linker
        // directories, with null entries dropped.
        string[] searchDirs = toolchainContext.LibraryDirectories.EnsureNotNull().Concat(flags.LibraryDirectories.EnsureNotNull()).WhereNotNullArray();

        // Every query on the same host shares this root, whose index file sits in the host's cache
        // directory.
        var knownDir = m_KnownTargets.GetOrInsert(hostName, key => new LibrarySearchRoot(host, mappingContext.GetCacheDirectory(HostResolver.GetHostKey(host), true)));
        var q = new SymbolSearchContext(errors, knownDir, flags, searchDirs);
        foreach (var dir in searchDirs)
        {
            if (dir != null)
            {
                var ds = dir;
                // A leading "=" marks a path relative to the sysroot, as in GCC. For example,
                // "=/usr/lib" with label "/opt/sr" becomes "/opt/sr/usr/lib". Such directories are
                // dropped when no label is known.
                if (ds.StartsWith("="))
                {
                    if (string.IsNullOrEmpty(flags.Label))
                        continue;
                    ds = flags.Label + ds.Substring(1);
                }

                // Paths are reduced to one form (forward slashes, no trailing slash) because they
                // are dictionary keys. Spellings of the same directory then map to one
                // LibraryFile.
                ds = PathUtil2.NormalizePath(ds.Replace('\\', '/')).TrimEnd('/');

                // GetOrInsert reuses the LibraryFile already known for this path, so each
                // directory is listed at most once per root.
                var dirEntry = knownDir.libraries.GetOrInsert(ds, p => new LibraryFile(p));
                q.libraries.Add(dirEntry);
            }
        }

        // A query without directories has nothing to search and would only produce empty actions.
        if (q.libraries.Count > 0)
            m_QueryItems.Add(q);
    }

    /// <summary>
    /// Sorts each root's directories case-insensitively. Each unlinked directory then gets links
    /// from the entries that follow it, as long as PathUtil2.PathsEqual (called with its third
    /// argument set) reports them as matching. Linked entries store the relative path parts and are
    /// never listed on their own.
    /// </summary>
    private void ResolveDirectoryLinks()
    {
        foreach (var dir in m_KnownTargets.Values)
        {
            var sortedDirs = dir.libraries.Values.OrderBy(d => d.path.ToLower()).ToArray();

            for (int n = 0; n < sortedDirs.Length; n++)
            {
                // An entry that is already linked cannot serve as a link target. This keeps each
                // chain one level deep.
                if (sortedDirs[n].link == null)
                {
                    for (int i = n + 1; i < sortedDirs.Length; i++)
                    {
                        // Sorting places matching paths next to each other, so the scan stops at
                        // the first non-matching entry.
                        if (!PathUtil2.PathsEqual(sortedDirs[i].path, sortedDirs[n].path, true))
                            break;

                        var relative = PathUtil2.MakeRelative(sortedDirs[n].path, sortedDirs[i].path, true);

                        sortedDirs[i].link = new LibraryFile.LibraryLink(sortedDirs[n], relative.Split('/'));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Lists every unlinked directory recursively over one lightweight connection per search root,
    /// storing the result in LibraryFile.remoteContents.
    /// </summary>
    private void QueryEntries()
    {
        foreach (var target in m_KnownTargets.Values)
        {
            using (var runner = ActionRunner.Connections.Connect(target.host, ConnectionMode.Lightweight, null))
            {
                foreach (var e in target.libraries.Values)
                {
                    if (e.link != null)
                        continue;

                    try
                    {
                        StatusChanged?.Invoke(new StatusReport("Searching in " + e.path + "...", -1));
                        var remoteCache = m_Cache.RemoteDirectoryCache.GetOrInsertNew(target.host?.HostName ?? "");
                        // Listings are memoized per host and path in the shared cache, so later
                        // calls and LibrarySearchAction reuse them without asking the host again.
                        e.remoteContents = remoteCache.QueriedRemoteDirs.GetOrInsert(e.path, p => runner.ListDirectory(p, null, SyncPolicy.Recursive, null));
                    }
                    catch (Exception ex)
                    {
                        // A failed listing is logged and leaves remoteContents null, so the other
                        // directories are still listed.
                        Diagnostics2.Log.Error(ex, "failed to query the contents of " + e.path);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Derives a library name from a file path. For example, "libfoo-1.2.so.3" gives "foo-1.2", or
    /// "foo" with StripVersion. A name that does not start with "lib", or that contains neither
    /// ".so" nor ".a", gives null, unless KeepRawName is set, in which case it comes back
    /// unchanged.
    /// </summary>
    private static string GetLibraryName(string path, LibraryNameFlags flags)
    {
        string name = PathUtil2.ToFullPath(path);
        // ".so" is searched first. For "libx.so.1" this finds the shared-object suffix even when
        // an ".a" also appears later in the name.
        int extension = name.IndexOf(".so");
        if (extension == -1)
            extension = name.IndexOf(".a");

        if (!name.StartsWith("lib") || extension == -1)
        {
            if ((flags & LibraryNameFlags.KeepRawName) != 0)
                return name;
            return null;
        }

        // Takes the text between the "lib" prefix and the first extension.
        string library = name.Substring(3, extension - 3);
        // StripVersion cuts at the first '-', so "foo-1.2" and "foo-2.0" fall into the same group.
        if ((flags & LibraryNameFlags.StripVersion) != 0)
        {
            extension = library.IndexOf('-');
            if (extension != -1)
                library = library.Substring(0, extension);
        }
        return library;
    }

    /// <summary>
    /// Looks up every recorded undefined symbol in a search root's index file and replaces its
    /// AvailableFixes with one suggestion per matching library, or with null when nothing matches.
    /// With a scope, only roots on the scope's host are processed, and the scope's index file is
    /// used instead of the root's own.
    /// </summary>
    private SearchTally LinkUndefinedReferencesToFiles(RemoteSearchScope scope = null)
    {
        SearchTally result = default(SearchTally);
        foreach (var c in m_QueryItems.GroupBy(q => q.searchRoot))
        {
            var computationDir = c.Key.path;
            if (scope != null)
            {
                if (!RemoteHostSettings.AreEqual(scope.host, c.Key.host))
                    continue;
                if (scope.directory != null)
                    computationDir = scope.directory;
            }

            // A missing index file gives a null handle, and every symbol of these queries then has
            // its fixes cleared.
            using (var libraries = LibraryIndexFile.TryOpen(computationDir))
            {
                foreach (var q in c)
                {
                    foreach (var record in q.errors.UndefinedSymbols.EnsureNotNull())
                    {
                        var matches = libraries?.FindSymbol(record.Name);
                        if (matches != null)
                        {
                            // The user's semicolon-separated list of libraries to leave out of
                            // suggestions. It applies only while other candidates remain.
                            var commonLibrariesToSkip = ActionRunner.Settings.Common.Build.SkippedLibrariesForSymbolSearch?.Split(';')?.ToHashSet(null) ?? new HashSet<string>();

                            // TotalCount counts symbols matched in the index. FoundCount counts
                            // only those that had no fix before this pass, which is the number
                            // reported as newly found.
                            result.TotalCount++;
                            if (record.AvailableFixes.IsNullOrEmpty())
                                result.FoundCount++;

                            List<LibraryFixAction> fixes = new List<LibraryFixAction>();

                            // Candidates are grouped by library name without version, so several
                            // versions or copies of one library give a single suggestion.
                            IEnumerable<IGrouping<string, LibraryIndexFile.Entry>> filtered = matches.GroupBy(m => GetLibraryName(m.FilePath, LibraryNameFlags.StripVersion));
                            // If every group is on the skip list, the unfiltered groups are kept
                            // so the symbol still gets suggestions.
                            var grpbackup = filtered.Where(m => !commonLibrariesToSkip.Contains(m.Key)).ToArray();

                            if (grpbackup.Length != 0)
                                filtered = grpbackup;

                            foreach (var grp in filtered)
                            {
                                // Files whose names do not follow the lib*.so/lib*.a pattern
                                // cannot be passed as -l names, so each one becomes an explicit
                                // file reference.
                                if (grp.Key == null)
                                {
                                    foreach (var fe in grp)
                                    {
                                        fixes.Add(new LibraryFixAction(q, new LibraryReference { explicitReference = fe.FilePath }));
                                    }
                                    continue;
                                }

                                List<LibraryReference> fix = new List<LibraryReference>();

                                foreach (var entry in grp)
                                {
                                    string dir = PathUtil2.ParentDirectory(PathUtil2.NormalizePath(entry.FilePath)).Replace('\\', '/');
                                    // The name here keeps its version suffix, so it matches the
                                    // file that was actually found.
                                    LibraryReference reference = new LibraryReference { library = GetLibraryName(entry.FilePath, LibraryNameFlags.None) };

                                    // A -L directory is added only when the file's folder is not
                                    // already one of the query's search directories.
                                    if (!q.skippedNames.Contains(dir))
                                        reference.fromReference = dir;

                                    fix.Add(reference);
                                }

                                // A candidate that needs no new directory is preferred over one
                                // that does.
                                var cleanFixes = fix.Where(f => f.fromReference == null).ToList();

                                if (cleanFixes.Count > 0)
                                    fix = cleanFixes;

                                // The shortest name wins. For example, among "foo-1.2" and "foo"
                                // in group "foo", "foo" is chosen.
                                LibraryReference best = fix.OrderBy(f => PathUtil2.ToFullPath(f.library).Length).First();
                                fixes.Add(new LibraryFixAction(q, best));
                            }

                            FixAction[] fixArr = fixes.ToArray();
                            record.AvailableFixes = fixArr;
                        }
                        else
                            record.AvailableFixes = null;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Asks the toolchain's GCC for its C++ specs and keeps the raw library search paths. On any
    /// failure it logs the error and returns an empty context with no directories.
    /// </summary>
    private Cache.CachedToolchainContext CreateToolchainContext(RemoteHostSettings host, ToolchainInfo toolchain, BuildEnvironment environment)
    {
        try
        {
            using (var runner = ActionRunner.Connections.Connect(host, ConnectionMode.Lightweight, null))
            {
                var gs = new GccSpecsQuery(runner, null, environment, toolchain, new ToolFlags(), null, null, null, null, true, null);
                RawGCCSpecs result = gs.QuerySpecs("c++");
                return new Cache.CachedToolchainContext
                {
                    LibraryDirectories = result != null ? result.RawLibraryPaths?.ToArray() : null
                };
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to test toolchain");
            return new Cache.CachedToolchainContext();
        }
    }

    /// <summary>
    /// The order matters. Links are resolved first so QueryEntries lists only canonical
    /// directories. Matching then runs against whatever index earlier searches have left. Only
    /// search roots that still have unresolved symbols get search actions.
    /// </summary>
    public IAdvancedBuildErrorAnalysisAction[] CreateAnalysisActions()
    {
        ResolveDirectoryLinks();
        QueryEntries();
        LinkUndefinedReferencesToFiles();

        var actions = new List<IAdvancedBuildErrorAnalysisAction>();

        // The set holds search roots, not hosts, so each root gets one action even when many of
        // its symbols are unresolved.
        var unresolvedHosts = new HashSet<LibrarySearchRoot>();
        foreach (var record in m_QueryItems)
        {
            foreach (var symbol in record.errors.UndefinedSymbols.EnsureNotNull())
            {
                if (symbol.AvailableFixes.IsNullOrEmpty())
                    unresolvedHosts.Add(record.searchRoot);
            }
        }

        // These actions search the known directories using the root's persistent index file.
        foreach (var host in unresolvedHosts)
            actions.Add(new LibrarySearchAction(this, host.path, host.host, host.libraries.Values));

        // Folder-browsing actions and the help link are added after all common-directory searches,
        // so those are listed first.
        if (unresolvedHosts.Count > 0)
        {
            foreach (var host in unresolvedHosts)
                actions.Add(new LibrarySearchAction(this, host.host));

            actions.Add(new TroubleshootingAction());
        }
        return actions.ToArray();
    }

    /// <summary>
    /// Returns the demangled names of global symbols that an ELF file or ar archive defines. It
    /// returns null if the file is shorter than the 16-byte header, is neither format, or is an
    /// invalid ELF file.
    /// </summary>
    private static string[] ReadDefinedSymbols(string path, NameDemangler demangler)
    {
        var stream = new BufferedStream(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        List<ElfSymbol> symbols = null;
        try
        {
            byte[] header = new byte[16];
            // Sixteen bytes cover the ELF identification block and the "!<arch>\n" archive magic,
            // so the format can be detected from this one read.
            if (stream.Read(header, 0, header.Length) != header.Length)
            {
                stream.Dispose();
                return null;
            }

            if (ElfBase.IsElfFile(header))
            {
                using (var elf = new ElfBase(stream, ElfBase.LoadCallback.Default, true, null, null, false))
                {
                    if (!elf.IsValid)
                        return null;
                    symbols = elf.LoadSymbols(ResolverOptions.Default);
                }
            }
            else if (ArArchive.IsArchive(header))
            {
                // Each archive member is read as its own ELF object. Invalid members are skipped,
                // so one bad member does not hide the others.
                using (var archive = new ArArchive(stream))
                {
                    if (archive.IsValid)
                    {
                        symbols = new List<ElfSymbol>();
                        foreach (var member in archive.Members)
                        {
                            using (var elf = new ElfBase(member.OpenStream(), ElfBase.LoadCallback.Default, true, null, null, false))
                            {
                                if (!elf.IsValid)
                                    continue;
                                symbols.AddRange(elf.ReadSymbolTable(ResolverOptions.Default, false).EnsureNotNull());
                            }
                        }
                    }
                }
            }
            else
                stream.Dispose();
        }
        finally
        {
            stream.Dispose();
        }

        if (symbols == null)
            return null;

        var names = new List<string>();
        foreach (var symbol in symbols)
        {
            // Section index 0 is SHN_UNDEF in ELF, so this keeps only symbols the file defines,
            // with global binding and a name.
            if (symbol.SectionIndex != 0 && symbol.Binding == SymbolBinding.Global && !string.IsNullOrEmpty(symbol.Name))
            {
                string name = symbol.Name;
                // "_Z" starts an Itanium C++ ABI mangled name. Demangling makes these names match
                // the demangled undefined-symbol names, and the raw name is kept if demangling
                // fails.
                if (name.StartsWith("_Z"))
                    name = demangler?.Demangle(name) ?? name;
                names.Add(name);
            }
        }
        return names.ToArray();
    }

    /// <summary>
    /// One library search directory on a host, shared by every query on that host that names the
    /// same normalized path.
    /// </summary>
    private class LibraryFile
    {
        /// <summary>
        /// Set by ResolveDirectoryLinks when another entry stands for this directory. Linked
        /// entries are never listed themselves.
        /// </summary>
        public LibraryLink link;
        /// <summary>
        /// Recursive listing of the directory, or null if it was never listed or the listing
        /// failed.
        /// </summary>
        public RemoteDirectoryListing remoteContents;
        public readonly string path;

        public LibraryFile(string path)
        {
            this.path = path;
        }

        public override string ToString()
        {
            string result = path;
            if (link != null)
                result = result + " => " + link.target.path;
            if (remoteContents != null)
                result += " [queried]";
            return result;
        }

        /// <summary>
        /// Points at the canonical directory entry together with the relative path parts from it,
        /// as produced by PathUtil2.MakeRelative.
        /// </summary>
        public class LibraryLink
        {
            public LibraryFile target;
            public string[] parts;

            public LibraryLink(LibraryFile target, string[] parts)
            {
                this.target = target;
                this.parts = parts;
            }

            public override string ToString()
            {
                return string.Join("/", parts);
            }
        }
    }

    /// <summary>
    /// Everything known about one host: its directories and the path of the persistent
    /// KnownLibraries.dat index that LinkUndefinedReferencesToFiles reads by default.
    /// </summary>
    private class LibrarySearchRoot
    {
        public RemoteHostSettings host;
        public readonly string path;
        public bool HasValidHost => RemoteHostSettings.IsValid(host);
        public Dictionary<string, LibraryFile> libraries = new Dictionary<string, LibraryFile>();

        public LibrarySearchRoot(RemoteHostSettings host, string libraryDirectoriesListBasePath)
        {
            this.host = host;
            path = Path.Combine(libraryDirectoriesListBasePath, "KnownLibraries.dat");
        }
    }

    /// <summary>
    /// One error set's search request, linking its undefined-symbol records to the directories that
    /// were searched.
    /// </summary>
    private class SymbolSearchContext
    {
        public readonly FixableBuildErrors errors;
        public LibrarySearchRoot searchRoot;
        public readonly LinkerFlagsSnapshot project;
        /// <summary>
        /// The search directories as configured (before "=" expansion), normalized. A library found
        /// in one of these needs no new -L entry.
        /// </summary>
        public readonly HashSet<string> skippedNames;
        public readonly List<LibraryFile> libraries = new List<LibraryFile>();

        public SymbolSearchContext(FixableBuildErrors errors, LibrarySearchRoot searchRoot, LinkerFlagsSnapshot project, string[] directories)
        {
            this.errors = errors;
            this.searchRoot = searchRoot;
            this.project = project;
            skippedNames = directories.Select(p => PathUtil2.NormalizePath(p).Replace('\\', '/').TrimEnd('/')).ToHashSet(null);
        }

        /// <summary>
        /// Rewrites paths under the sysroot label back into "=" form so the project stays
        /// independent of the sysroot location. For example, label "/opt/sr" turns
        /// "/opt/sr/usr/lib" into "=/usr/lib".
        /// </summary>
        public void NormalizeSearchPaths(List<string> paths)
        {
            if (!string.IsNullOrEmpty(project.Label))
            {
                var toolchainRoot = PathUtil2.NormalizePath(project.Label).Replace('\\', '/') + "/";

                for (int i = 0; i < paths.Count; i++)
                    if (paths[i].StartsWith(toolchainRoot))
                        paths[i] = "=" + paths[i].Substring(project.Label.Length);
            }
        }
    }

    /// <summary>
    /// Exactly one kind of fix is meant: an explicit file, a library name plus a new directory, or
    /// a library name alone. ToString checks them in that order.
    /// </summary>
    public struct LibraryReference
    {
        public string library;
        public string fromReference;
        public string explicitReference;

        public override string ToString()
        {
            if (explicitReference != null)
                return "Add an explicit reference to '" + explicitReference + "'";

            if (fromReference != null)
                return "Add a reference to the '" + library + "' library from '" + fromReference + "'.";

            return "Add a reference to the '" + library + "' library.";
        }
    }

    /// <summary>
    /// A suggestion attached to one undefined symbol. Apply merges every selected suggestion from
    /// the same query into one flag edit.
    /// </summary>
    private class LibraryFixAction : FixAction
    {
        private readonly SymbolSearchContext m_Query;
        public readonly LibraryReference candidate;

        public LibraryFixAction(SymbolSearchContext query, LibraryReference candidate) : base(candidate)
        {
            m_Query = query;
            this.candidate = candidate;
        }

        public override string ToString()
        {
            return candidate.ToString();
        }

        public override FixDetail[] ComputeDetails()
        {
            return new FixDetail[0];
        }

        /// <summary>
        /// Collects every selected LibraryFixAction that belongs to the same query and removes them
        /// from the set, so they are applied once as a batch. It then writes -l names, -L
        /// directories and explicit libraries through the context, and finally saves the project.
        /// </summary>
        internal override void Apply(PathSegments segments, BuildTarget3 target, HashSet<FixAction> fixes)
        {
            var libraryNames = new List<string>();
            var libraryDirs = new List<string>();
            var explicitReferences = new List<string>();

            // Copying to an array allows fixes.Remove to run inside the loop.
            foreach (var fn in fixes.OfType<LibraryFixAction>().ToArray())
            {
                if (fn.m_Query == m_Query)
                {
                    fixes.Remove(fn);
                    LibraryReference reference = fn.candidate;

                    if (reference.library != null)
                        libraryNames.Add(reference.library);
                    if (reference.fromReference != null)
                        libraryDirs.Add(reference.fromReference);
                    if (reference.explicitReference != null)
                        explicitReferences.Add(reference.explicitReference);
                }
            }

            // Dropping directories that are already searched keeps the project's -L list free of
            // duplicates.
            libraryDirs = libraryDirs.Except(m_Query.skippedNames).ToList();
            // Both lists are turned back into "=" form before they are written into the project.
            m_Query.NormalizeSearchPaths(libraryDirs);
            m_Query.NormalizeSearchPaths(explicitReferences);

            BuildFlagDefinition definition = BuildFlagDefinition.ForLibraries(explicitReferences.Distinct().ToArray(), libraryDirs.Distinct().Except(m_Query.skippedNames).ToArray(), libraryNames.Distinct().ToArray());
            m_Query.errors.Context.ApplyFlags(definition, m_Query.errors.SpecificTargetName);

            // The cast requires the error context to be a ProjectContext4, otherwise it throws an
            // InvalidCastException.
            var projectContext = (ProjectContext4)m_Query.errors.Context;
            using (var configuration = new ProjectConfiguration(projectContext.ProjectSettings, m_Query.errors.Context, projectContext.IdeInfo as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.Default, null))
            {
                configuration.EditProject(target, null);
            }
        }
    }

    /// <summary>
    /// Limits a matching pass to one host and swaps in a specific index file, such as the temporary
    /// one used for a browsed folder.
    /// </summary>
    private class RemoteSearchScope
    {
        public RemoteHostSettings host;
        public string directory;
    }

    /// <summary>
    /// A UI action with two modes. With known entries it scans the common directories into the
    /// root's persistent index. Without them it asks for a folder and scans it into a temporary
    /// index. In both modes it re-runs symbol matching afterwards.
    /// </summary>
    private class LibrarySearchAction : ObservableBase, IAdvancedBuildErrorAnalysisAction, INotifyPropertyChanged
    {
        StatusReport m_Status;
        RemoteHostSettings m_Host;
        readonly LibraryResolver parent;
        readonly string m_KnownEntriesListLocation;
        readonly IEnumerable<LibraryFile> m_KnownEntries;
        readonly string m_Title;
        readonly AdvancedBuildRepairActionIcon m_Icon;
        /// <summary>
        /// Polled between files in AnalyzeLocally, while the event wakes AnalyzeRemotely's wait.
        /// Both are reset at the start of every run.
        /// </summary>
        bool m_IsCancelationRequested;
        readonly ManualResetEvent m_CancelationEvent = new ManualResetEvent(false);

        public LibrarySearchAction(LibraryResolver parent, string knownEntriesListLocation, RemoteHostSettings host, IEnumerable<LibraryFile> knownEntries)
        {
            m_Host = host; this.parent = parent;
            m_KnownEntriesListLocation = knownEntriesListLocation;
            m_KnownEntries = knownEntries;

            string hs = "";
            if (RemoteHostSettings.IsValid(host))
                hs = " on " + host.HostName;

            if (m_KnownEntries != null)
            {
                m_Title = "Search common library directories" + hs + " for definitions of missing symbols";
                m_Icon = AdvancedBuildRepairActionIcon.Find;
            }
            else
            {
                m_Title = "Search a specific directory" + hs + " for definitions of missing symbols";
                m_Icon = AdvancedBuildRepairActionIcon.BrowseFolder;
            }
        }

        public LibrarySearchAction(LibraryResolver parent, RemoteHostSettings host) : this(parent, null, host, null)
        {
        }

        public StatusReport Status
        {
            get { return m_Status; }
            private set { m_Status = value; OnPropertyChanged(nameof(Status)); }
        }

        public string Title => m_Title;

        public AdvancedBuildRepairActionIcon Icon => m_Icon;

        /// <summary>
        /// In folder mode this shows a browse dialog. Cancelling throws OperationCanceledException,
        /// and the chosen folder is returned as a one-element LibraryFile array, the shape
        /// RunSynchronously accepts in stateData.
        /// </summary>
        public object AskForDetailsIfNeeded()
        {
            Status = null;
            if (m_KnownEntries == null)
            {
                var path = AppHost.BrowseForFolder(m_Host, new FolderBrowseRequest(AppHost.WindowManager.GetTopLevelWindowForCurrentThread(), "Select a folder to search for libraries"));
                if (path == null)
                    throw new OperationCanceledException();
                return new[] { new LibraryFile(path) };
            }
            return null;
        }

        public void Cancel()
        {
            m_IsCancelationRequested = true;
            m_CancelationEvent.Set();
        }

        /// <summary>
        /// Matches "x.a", "x.so", and versioned shared objects such as "libz.so.1.2", whose name
        /// after the first dot contains ".so.".
        /// </summary>
        static bool IsLibraryFileName(string name)
        {
            if (name.EndsWith(".a") || name.EndsWith(".so"))
                return true;
            int so = name.IndexOf('.');
            if (so == -1)
                return false;
            if (name.Substring(so).Contains(".so."))
                return true;

            return false;
        }

        /// <summary>
        /// Wraps the value in single quotes and rewrites each embedded quote as '\'' for POSIX sh.
        /// For example, it's becomes 'it'\''s'.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return "'" + (value ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Lists the candidate directories and queues every library file whose size or timestamp
        /// differs from the index. It reads the defined symbols of each queued file, updates the
        /// index and re-runs matching for this host. Failures and cancellation end up in Status
        /// instead of being thrown.
        /// </summary>
        public void RunSynchronously(object stateData)
        {
            ProfilingState temporaryIndex = null;
            try
            {
                m_IsCancelationRequested = false;
                m_CancelationEvent.Reset();
                var entries = new List<PendingSymbolQuery>();
                string commonBase = null;
                // Known entries take precedence. Otherwise the folder from AskForDetailsIfNeeded
                // is used, and its path appears in the "not found" message.
                IEnumerable<LibraryFile> candidateDirs = m_KnownEntries;
                if (candidateDirs == null)
                {
                    var requestedDirs = stateData as IEnumerable<LibraryFile>;
                    if (requestedDirs != null)
                    {
                        candidateDirs = requestedDirs;
                        commonBase = requestedDirs.FirstOrDefault()?.path;
                    }
                }

                // A browsed folder is indexed into a temporary file that is deleted in the finally
                // block, so the persistent index is left untouched.
                string cachedInfoLocation = m_KnownEntriesListLocation;
                if (cachedInfoLocation == null)
                {
                    temporaryIndex = AppHost.CreateTemporaryFile();
                    cachedInfoLocation = temporaryIndex.Path;
                }

                // The map starts with the existing index entries, so unchanged files keep their
                // stored symbols and are not rescanned.
                using (var file = LibraryIndexFile.TryOpen(cachedInfoLocation))
                {
                    Dictionary<string, LibraryIndexFile.Entry> libraryMap = new Dictionary<string, LibraryIndexFile.Entry>();

                    if (file != null)
                    {
                        foreach (var e in file.Entries)
                        {
                            if (e.FullPath != null)
                                libraryMap[e.FullPath] = e;
                        }
                    }

                    Dictionary<string, List<string>> symlinks = new Dictionary<string, List<string>>();

                    foreach (var d in candidateDirs.EnsureNotNull())
                    {
                        if (d.remoteContents == null)
                        {
                            // A linked directory is covered by the directory it links to, so it is
                            // not listed again.
                            if (d.link != null)
                                continue;

                            using (var runner = ActionRunner.Connections.Connect(m_Host, ConnectionMode.Lightweight, null))
                            {
                                var hostInfo = parent.m_Cache.RemoteDirectoryCache.GetOrInsertNew(m_Host?.HostName ?? "");
                                Status = new StatusReport("Listing " + d.path + "...", -1);
                                d.remoteContents = hostInfo.QueriedRemoteDirs.GetOrInsert(d.path, s => runner.ListDirectory(s, null, SyncPolicy.Recursive, null));
                            }
                        }

                        // AllDirectories walks the recursive listing, and each file path is
                        // rebuilt from the listed directory plus the subdirectory's relative path.
                        foreach (var dir in d.remoteContents.Root.AllDirectories)
                        {
                            var aggregatedPath = PathUtil2.Combine(d.path, dir.RelativePath);
                            foreach (var remoteFile in dir.Files)
                            {
                                if (IsLibraryFileName(remoteFile.Name))
                                {
                                    var fn = PathUtil2.Combine(aggregatedPath, remoteFile.Name);
                                    // A new entry starts with default size and timestamp, so the
                                    // check below queues it for scanning.
                                    if (!libraryMap.TryGetValue(fn, out var existingEntry))
                                    {
                                        libraryMap[fn] = existingEntry = new LibraryIndexFile.Entry { FullPath = fn };
                                    }

                                    // Queued entries are the same objects stored in libraryMap.
                                    // Entry must be a class, since the PreferredLinkPath
                                    // assignment below compiles, so later writes show up in both
                                    // places.
                                    if (existingEntry.Size != remoteFile.Size || existingEntry.Timestamp != remoteFile.Timestamp)
                                    {
                                        entries.Add(new PendingSymbolQuery { entry = remoteFile, symbol = existingEntry });
                                    }
                                }
                            }

                            // Symlinks are grouped by their resolved target so each real library
                            // can be given a shorter alias.
                            foreach (var link in dir.Symlinks)
                            {
                                if (link.Target != null)
                                {
                                    var target = PathUtil2.NormalizePath(PathUtil2.Combine(aggregatedPath, link.Target));
                                    symlinks.GetOrInsertNew(target).Add(PathUtil2.Combine(aggregatedPath, link.Name));
                                }
                            }
                        }
                    }

                    // A shorter symlink path replaces the real path as the preferred one. For
                    // example, ".../libfoo.so" is chosen over ".../libfoo.so.1.2.3".
                    foreach (var e in libraryMap.Values)
                    {
                        if (symlinks.TryGetValue(e.FullPath, out var links))
                        {
                            var shortestLink = links.OrderBy(l => PathUtil2.ToFullPath(l).Length).FirstOrDefault();
                            if (shortestLink != null && PathUtil2.ToFullPath(shortestLink).Length < PathUtil2.ToFullPath(e.FullPath).Length)
                                e.PreferredLinkPath = shortestLink;
                        }
                    }
                }

                SearchTally t = default(SearchTally);

                // Matching is re-run only when something was rescanned. With nothing queued the
                // tally stays zero and a "could not find" status is shown.
                if (entries.Count > 0)
                {
                    var demangler = NameDemangler.Create();
                    using (var symbolFile = AppHost.CreateTemporaryFile())
                    {
                        using (var writer = new StreamWriter(symbolFile.Path))
                        {
                            using (var runner = ActionRunner.Connections.Connect(m_Host, ConnectionMode.Lightweight, null))
                            {
                                // The symbol file written here holds a query index line followed
                                // by tab-indented symbol names. The local and remote paths produce
                                // the same format.
                                if (runner.IsLocal)
                                    AnalyzeLocally(entries, demangler, writer);
                                else
                                    AnalyzeRemotely(runner, entries, demangler, writer);
                            }
                        }
                        // Only the rescanned entries and their symbol list are passed to the index
                        // update.
                        LibraryIndexFile.Update(cachedInfoLocation, entries.ArraySelect(e => e.symbol), symbolFile.Path);
                    }
                    // Matches against the index just written, limited to this action's host.
                    t = parent.LinkUndefinedReferencesToFiles(new RemoteSearchScope { host = m_Host, directory = cachedInfoLocation });
                }

                if (t.FoundCount > 0)
                    Status = new StatusReport(StatusReportType.Info, $"Finished scanning libraries. Found {t.FoundCount} symbols.", null);
                else if (commonBase != null)
                    Status = new StatusReport(StatusReportType.Info, "Could not find any symbols in " + commonBase + ".", null);
                else
                    Status = new StatusReport(StatusReportType.Info, "Could not find any symbols in the regular search locations.", null);
            }
            catch (Exception ex)
            {
                Status = new StatusReport(ex);
            }
            finally
            {
                temporaryIndex?.Dispose();
            }
        }

        /// <summary>
        /// Builds one shell script that prints a numbered marker before running objdump on each
        /// queued file. It runs the script with sh, sends its output through ObjdumpOutputParser,
        /// and deletes the script afterwards.
        /// </summary>
        private void AnalyzeRemotely(CommandRunner2 runner, List<PendingSymbolQuery> queries, NameDemangler demangler, StreamWriter writer)
        {
            StringBuilder script = new StringBuilder();
            for (int i = 0; i < queries.Count; i++)
            {
                // The marker plus the query index lets the parser tell which file the following
                // symbol lines belong to.
                script.Append(string.Format("echo \"{0}{1}\"\n", ObjdumpOutputParser.QueryMarker, i));
                script.Append(string.Format("objdump -t -T {0}\n", QuoteForShell(queries[i].symbol.ToString())));
            }

            // A GUID file name keeps concurrent searches from overwriting each other's scripts.
            string scriptPath = runner.UploadTextFile(Guid.NewGuid().ToString(), script.ToString(), false);
            try
            {
                using (var parser = new ObjdumpOutputParser(writer, queries, demangler, SetStatus))
                {
                    var action = new CommandLineAction();
                    action.Command = "sh";
                    action.Arguments = scriptPath;
                    using (var channel = runner.StartProcessFromAction(parser, action, CommandFlags.RedirectOutput))
                    {
                        // WaitAny returns 1 when cancellation fires first, and the process is then
                        // terminated instead of being left running.
                        if (WaitHandle.WaitAny(new WaitHandle[] { parser.sessionDone, m_CancelationEvent }) != 0)
                            channel.Terminate();
                    }
                }
            }
            finally
            {
                runner.TryRemoveFile(scriptPath);
            }
        }

        /// <summary>
        /// Reads each queued file directly with ReadDefinedSymbols, reporting progress as a
        /// fraction of the queue. For example, file 3 of 10 reports 0.3.
        /// </summary>
        private void AnalyzeLocally(List<PendingSymbolQuery> queries, NameDemangler demangler, StreamWriter writer)
        {
            for (int i = 0; i < queries.Count; i++)
            {
                var query = queries[i];
                // Size and timestamp are copied before reading, so they are stored even if reading
                // fails.
                query.symbol.Size = query.entry.Size;
                query.symbol.Timestamp = query.entry.Timestamp;
                Status = new StatusReport("Analyzing " + query.entry.Name + "...", (double)i / queries.Count);
                try
                {
                    string[] symbols = ReadDefinedSymbols(query.symbol.FullPath, demangler);
                    // Files without defined symbols write no index line at all.
                    if (!symbols.IsNullOrEmpty())
                    {
                        writer.WriteLine(string.Format("{0}", i));
                        foreach (string symbol in symbols)
                            writer.WriteLine("\t" + symbol);
                    }
                }
                catch (Exception ex)
                {
                    // A failing file is recorded on its entry and does not stop the other files
                    // from being scanned.
                    query.symbol.ErrorMessage = ex.Message;
                }

                // Cancellation is checked after each file. The exception is caught by
                // RunSynchronously and ends up as the status.
                if (m_IsCancelationRequested)
                    throw new OperationCanceledException();
            }
        }

        private void SetStatus(StatusReport status)
        {
            Status = status;
        }

        /// <summary>
        /// Turns objdump output into the symbol-file format, tracking which query the current lines
        /// belong to and signalling sessionDone when the process ends.
        /// </summary>
        private class ObjdumpOutputParser : ILineListener, IDisposable
        {
            private StreamWriter m_Writer;
            private List<PendingSymbolQuery> m_Queries;
            private NameDemangler m_Demangler;
            private Action<StatusReport> m_StatusCallback;
            /// <summary>
            /// Must match the text echoed by AnalyzeRemotely. Only the number after "#" changes.
            /// </summary>
            public const string QueryMarker = "===DravidorLibraryQuery=== #";
            /// <summary>
            /// False until a valid marker appears. Lines before it, or after a marker with a bad
            /// index, are ignored.
            /// </summary>
            private bool m_InsideQuery;
            public readonly ManualResetEvent sessionDone = new ManualResetEvent(false);

            public ObjdumpOutputParser(StreamWriter writer, List<PendingSymbolQuery> queries, NameDemangler demangler, Action<StatusReport> statusCallback)
            {
                m_Writer = writer;
                m_Queries = queries;
                m_Demangler = demangler;
                m_StatusCallback = statusCallback;
            }

            public void Dispose()
            {
                sessionDone.Close();
            }

            public void LineReceived(CommandChannel channel, SwitchState state, string line)
            {
                if (line.StartsWith(QueryMarker))
                {
                    // The index must fall inside the query list, since it selects the entry whose
                    // size and timestamp are updated.
                    if (int.TryParse(line.Substring(QueryMarker.Length), out int index) && index >= 0 && index < m_Queries.Count)
                    {
                        m_InsideQuery = true;
                        m_Writer.WriteLine(string.Format("{0}", index));
                        var query = m_Queries[index];
                        query.symbol.Size = query.entry.Size;
                        query.symbol.Timestamp = query.entry.Timestamp;
                        m_StatusCallback?.Invoke(new StatusReport("Analyzing " + query.entry.Name + "...", (double)index / m_Queries.Count));
                        return;
                    }
                    m_InsideQuery = false;
                    return;
                }

                if (m_InsideQuery)
                {
                    // A symbol line such as "0000000000001139 g     F .text  000000000000000b
                    // main" splits into its address, flags, section, size and name fields.
                    string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines whose first field is not hexadecimal, such as headers and file
                    // banners, are skipped.
                    if (parts.Length >= 4 && int.TryParse(parts[0], NumberStyles.AllowHexSpecifier, null, out int address))
                    {
                        // Symbols in the *UND* section are references, not definitions.
                        bool undefined = parts.Contains("*UND*");
                        // In objdump flags, 'g' marks global and 'w' weak. Local symbols show 'l'
                        // and are left out.
                        if (parts.Length >= 2 && (parts[1].IndexOf('g') != -1 || parts[1].IndexOf('w') != -1) && !undefined)
                        {
                            string name = parts[parts.Length - 1];
                            if (name.StartsWith("_Z"))
                                name = m_Demangler?.Demangle(name) ?? name;
                            m_Writer.WriteLine("\t" + name);
                        }
                    }
                }
            }

            /// <summary>
            /// Ending the session releases AnalyzeRemotely's wait.
            /// </summary>
            public void SessionTerminated(CommandChannel channel, int? exitCode)
            {
                sessionDone.Set();
            }
        }

        /// <summary>
        /// Pairs an index entry to be updated with the listed file whose size and timestamp it will
        /// take.
        /// </summary>
        private struct PendingSymbolQuery
        {
            public LibraryIndexFile.Entry symbol;
            public RemoteDirectoryListing.FileEntry entry;
        }
    }

    /// <summary>
    /// Opens the help topic when selected. It has no status and does nothing when run or cancelled.
    /// </summary>
    private class TroubleshootingAction : IAdvancedBuildErrorAnalysisAction, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public StatusReport Status => null;
        public string Title => "Read more about troubleshooting 'undefined reference' errors";
        public AdvancedBuildRepairActionIcon Icon => AdvancedBuildRepairActionIcon.Help;

        public object AskForDetailsIfNeeded()
        {
            HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.LinuxLibrariesDiagnosing);
            return null;
        }

        public void Cancel()
        {
        }

        public void RunSynchronously(object stateData)
        {
        }
    }

    /// <summary>
    /// TotalCount counts symbols matched in the index. FoundCount counts those among them that had
    /// no fix before the pass.
    /// </summary>
    public struct SearchTally
    {
        public int TotalCount;
        public int FoundCount;
    }

    /// <summary>
    /// Options for GetLibraryName, combinable as bit flags.
    /// </summary>
    private enum LibraryNameFlags
    {
        None = 0,
        StripVersion = 1,
        KeepRawName = 2,
    }
}
