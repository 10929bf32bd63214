/*
 * Prepares a project's code model for CodeSense by attaching implicit compiler flags and rewriting
 * include paths. AdjustCodeModel first collects each distinct compiler-argument key across the
 * files. It fills each key's specs from an XML cache in the cache directory or from the
 * ICompilerSpecsSource, then gives each file the matching implicit include directories and macros.
 * It then resolves include paths through the provider and builds per-file arguments that carry a
 * shared clang target flag. FileFlagCollector turns the most common C and C++ argument sets into
 * profile defaults and records the rest as per-file overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.Interfaces;
using System.IO;
using Dravidor.ProjectSystems.BaseTypes;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using CppProjectEngine.Reconstructed;

public class CodeModelAdjuster
{
    /// <summary>
    /// Base directory passed to ClangTargetFlags, which loads the target tuning info from it.
    /// </summary>
    private readonly string _Directory;
    /// <summary>
    /// When not null, this is inserted as a command-line item into the first include directory of
    /// each file that has no command-line entry yet.
    /// </summary>
    private string _GCCArgumentsOverride;
    private readonly ILogger _Logger;

    public CodeModelAdjuster(string directory, string gccArgumentsOverride, ILogger logger)
    {
        _Directory = directory;
        _GCCArgumentsOverride = gccArgumentsOverride;
        _Logger = logger;
    }

    const string ImplicitCompilerFlagsXml = "ImplicitCompilerFlags.xml";

    /// <summary>
    /// Supplies what the adjuster cannot compute itself: the implicit specs for an argument key,
    /// the resolution of a path, and the registration of paths that did not resolve. ResolvePath
    /// gets absolutePathOnly true for the existence check and false for the rewrite.
    /// </summary>
    public interface ICompilerSpecsSource
    {
        RawGCCSpecs GetSpecs(ImplicitFlagCache.GCCArgumentsKey key, Toolchain2 tools, int attempts);
        string ResolvePath(string file, bool absolutePathOnly);
        void RegisterFiles(IEnumerable<string> files, GalleRio.CppEngine.IntelliSenseSetupProgressObject progress);
    }

    public struct AdjustmentRequest
    {
        public readonly ICompilerSpecsSource Provider;
        public readonly ProfileRelatedPaths Paths;
        public readonly bool SaveCache;
        public readonly GalleRio.CppEngine.IntelliSenseSetupProgressObject Progress;
        public readonly ProjectModel Project;
        public readonly CodeSenseProfile Profile;
        public readonly Func<string, bool> FileFilter;

        public AdjustmentRequest(ICompilerSpecsSource provider, ProfileRelatedPaths paths, ProjectModel project, CodeSenseProfile profile, bool saveCache, Func<string, bool> fileFilter, GalleRio.CppEngine.IntelliSenseSetupProgressObject progress = null)
        {
            Provider = provider;
            Paths = paths;
            SaveCache = saveCache;
            Project = project;
            Profile = profile;
            FileFilter = fileFilter;
            Progress = progress;
        }
    }

    public struct AdjustmentResult
    {
        public ProjectFlags Flags;
        public string[] Files;
    }

    /// <summary>
    /// Changes the project's files and the profile in place. The returned Flags is the project's
    /// own Flags object, and Files lists every absolute, non-command-line include path that was
    /// checked. Throws when the request has no profile.
    /// </summary>
    public AdjustmentResult AdjustCodeModel(AdjustmentRequest helperStruct)
    {
        var code = helperStruct.Project;
        helperStruct.Progress?.UpdateProgress("Adjusting code model...", -1);

        var rv = new AdjustmentResult { Flags = code.Flags };

        var profile = helperStruct.Profile ?? throw new NullReferenceException("Missing CodeSense profile");
        // A null value marks a key whose specs have not been obtained yet.
        var implicitFlagCacheMap = new Dictionary<ImplicitFlagCache.GCCArgumentsKey, CachedSpecs>();

        var toolchainHints = new Dictionary<string, Toolchain2>();
        foreach (var file in code.Files)
        {
            // Every distinct argument key in the project gets one slot; duplicate keys collapse
            // into it.
            implicitFlagCacheMap[file.CompilerArgs] = null;
            // Hints are keyed by local path so that a key's ToolchainOverride can pick its
            // toolchain later.
            var localHint = file.ToolchainHint?.LocalPath;
            if (localHint != null)
                toolchainHints[localHint] = file.ToolchainHint;
        }

        var existingFilesToIgnore = new Dictionary<string, bool>();

        var relatedPaths = helperStruct.Paths;
        string cacheFile = Path.Combine(relatedPaths.CacheDirectory, ImplicitCompilerFlagsXml);
        if (File.Exists(cacheFile))
        {
            // A failure while loading leaves the map as it was, so the affected keys are extracted
            // below.
            try
            {
                var loadedCache = BSPEngine.XmlTools.LoadObject<ImplicitFlagCache>(cacheFile, new Type[0]);
                // The cache is only used when it was built for the same GCC, G++ and toolchain
                // hint. Its entries can also add keys that no current file uses, and those are
                // saved back with the rest.
                if (loadedCache.GCC == relatedPaths.GCC && loadedCache.GXX == relatedPaths.GXX && loadedCache.ToolchainHint == relatedPaths.ToolchainHint && loadedCache.CachedFlags != null)
                {
                    foreach (var entry in loadedCache.CachedFlags)
                        implicitFlagCacheMap[entry.Key] = new CachedSpecs(entry.Specs);
                }
            }
            catch
            {
            }
        }

        var keysToExtract = implicitFlagCacheMap.Where(kv => kv.Value == null).Select(kv => kv.Key).ToArray();
        // Specs are only extracted when SaveCache is set. Otherwise, unfilled keys stay null and
        // files using them fall back to another key's specs below.
        if (keysToExtract.Length > 0 && helperStruct.SaveCache)
        {
            int ctr = 0;
            foreach (var key in keysToExtract)
            {
                helperStruct.Progress?.UpdateProgress($"Checking gcc {key.Arguments}...", 1.0 * ctr / keysToExtract.Length);
                // A key without a ToolchainOverride looks up the empty string, and a key with no
                // matching hint gets the default. The provider is given 3 attempts.
                var specs = helperStruct.Provider.GetSpecs(key, toolchainHints.GetOrDefault(key.ToolchainOverride ?? ""), 3);
                // A failed extraction is stored as empty specs, so the key is no longer null and
                // is written to the cache like the others.
                implicitFlagCacheMap[key] = new CachedSpecs(specs ?? new RawGCCSpecs());
                ctr++;
            }
            try
            {
                Directory.CreateDirectory(relatedPaths.CacheDirectory);
                // The whole map is written, including entries that came from the old cache.
                BSPEngine.XmlTools.SaveObject(new ImplicitFlagCache { GCC = relatedPaths.GCC, GXX = relatedPaths.GXX, CachedFlags = implicitFlagCacheMap.Select(kv => new ImplicitFlagCache.Entry { Key = kv.Key, Specs = kv.Value.Specs }).ToArray(), ToolchainHint = relatedPaths.ToolchainHint }, cacheFile, new Type[0]);
            }
            catch (Exception ex)
            {
                _Logger?.LogException(ex, "Failed to save the extracted implicit compiler flags", ProbeOptions.None);
            }
        }

        // The sample used for target detection prefers the C++ specs for empty arguments, then the
        // C ones, then any entry. Its macros decide the --target flag that every file's arguments
        // receive.
        var implicitFlagSample = implicitFlagCacheMap.GetOrDefault(new ImplicitFlagCache.GCCArgumentsKey { IsCXX = true, Arguments = "" });
        if (implicitFlagSample == null)
            implicitFlagSample = implicitFlagCacheMap.GetOrDefault(new ImplicitFlagCache.GCCArgumentsKey { IsCXX = false, Arguments = "" }) ?? implicitFlagCacheMap.Values.FirstOrDefault();

        CompilerFlagChunkForCodeSense globalFlags = new CompilerFlagChunkForCodeSense(ClangTargetFlags.BuildTargetFlags(_Directory, implicitFlagSample?.Specs?.PreprocessorMacros));
        foreach (var file in code.Files)
        {
            // Each file falls back the same way, but its default key follows the file's own
            // language. A file gets no implicit flags when the value it falls back to is null.
            var perFile = implicitFlagCacheMap.GetOrDefault(file.CompilerArgs);
            if (perFile == null)
                perFile = implicitFlagCacheMap.GetOrDefault(new ImplicitFlagCache.GCCArgumentsKey { IsCXX = file.IsCXX, Arguments = "" }) ?? implicitFlagCacheMap.Values.FirstOrDefault();

            // The marker macro is added to every file, whether or not specs were found.
            file.GetConfiguration().PreprocessorMacros.Add(new CodeModelEntry.PreprocessorMacro { Key = "__DRAVIDOR_CODESENSE__" });
            if (perFile != null)
                file.SetImplicitFlags(perFile.BuildChunk());
        }
        // Handles each distinct include directory entry once across all files; every absolute path
        // is normalized and its existence is checked once.
        foreach (var inc in code.Files.SelectMany(f => f.IncludeDirectories).Distinct())
        {
            for (int i = 0; i < inc.Paths.Count; i++)
            {
                var path = inc.Paths[i];
                if (path.PathType == CodeModelEntry.FlagKind.CommandLine)
                    continue;
                if (path.RelativePath)
                    continue;
                // Only paths containing .. are rewritten, and backslashes become forward slashes
                // before normalizing.
                if (path.Path.Contains(".."))
                {
                    path.Path = PathUtil2.NormalizePath(path.Path.Replace('\\', '/'));
                }
                // Writes the possibly changed item back into the list.
                inc.Paths[i] = path;

                bool exists;
                if (!existingFilesToIgnore.TryGetValue(path.Path, out exists))
                    existingFilesToIgnore[path.Path] = exists = (helperStruct.Provider.ResolvePath(path.Path, true) != null);
            }
        }

        // Every checked path is returned, whether or not it resolved.
        rv.Files = existingFilesToIgnore.Keys.ToArray();

        if (helperStruct.SaveCache)
            helperStruct.Provider.RegisterFiles(existingFilesToIgnore.Where(p => !p.Value).Select(p => p.Key), helperStruct.Progress);

        // Both maps cache results per path: the resolved local path (null when resolution fails)
        // and the filter result for that resolved path.
        Dictionary<string, string> toolLocalPaths = new Dictionary<string, string>();
        var knownConfigurationFlagSets = new Dictionary<string, bool>();
        using (var remap = new CodeModelEntry.FlagSession())
        {
            foreach (var file in code.Files)
            {
                var hasIncludes = false;

                foreach (var dir in file.IncludeDirectories)
                {
                    // A directory with the command-line flag means the file already has a
                    // command-line entry, so the override below is skipped for that file.
                    if ((dir.Flags & CodeModelEntry.FlagOptions.CommandLine) != 0)
                        hasIncludes = true;

                    if (remap.IsKnown(dir))
                        continue;

                    if (dir.Paths.Count == 0)
                        continue;

                    // The list is copied, cleared and then refilled with translated paths; any
                    // path that resolves to null is dropped from the directory.
                    var paths = dir.Paths.ToArray();
                    dir.Paths.Clear();
                    foreach (var path in paths)
                    {
                        string rp;
                        // Relative paths are kept as they are, without asking the provider.
                        if (path.RelativePath)
                            rp = path.Path;
                        else if (!toolLocalPaths.TryGetValue(path.Path, out rp))
                            toolLocalPaths[path.Path] = rp = helperStruct.Provider.ResolvePath(path.Path, false);

                        if (rp != null)
                            dir.Paths.Add(path.Translate(rp, knownConfigurationFlagSets.GetOrInsert(rp, helperStruct.FileFilter)));
                    }
                }

                // The file needs at least one include directory to hold the inserted item. The
                // item goes first in that directory, and the directory is marked as command-line.
                if (!hasIncludes && file.IncludeDirectories.Count > 0 && _GCCArgumentsOverride != null)
                {
                    file.IncludeDirectories[0].Paths.Insert(0, new CodeModelEntry.FlagItem
                    {
                        Path = _GCCArgumentsOverride,
                        PathType = CodeModelEntry.FlagKind.CommandLine
                    });
                    file.IncludeDirectories[0].Flags |= CodeModelEntry.FlagOptions.CommandLine;
                }
            }

            // Runs after all include paths have been rewritten, so the arguments built here use
            // the resolved paths plus the global target flags.
            using (var pipeline = new CodeModelEntry.FlagPipeline(code.GetTargetSettings(ProjectTarget.Default)))
            {
                foreach (var file in code.Files)
                    file.Arguments = file.BuildArguments(pipeline, globalFlags);
            }

            var cFiles = new FileFlagCollector();
            var cxxFiles = new FileFlagCollector();
            // Excluded files play no part in choosing defaults. Files ending in .c, in any letter
            // case, go to the C collector, and all others, headers included, go to the C++ one.
            foreach (var kv in code.FilesByPath)
            {
                if (kv.Value.IsExcluded)
                    continue;

                if (kv.Key.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase))
                    cFiles.AddFile(kv.Key, kv.Value.Arguments);
                else
                    cxxFiles.AddFile(kv.Key, kv.Value.Arguments);
            }

            var perFileConfigurations = new List<CodeSenseProfile.PerFileConfiguration>();
            // Both collectors append to the same per-file list.
            cFiles.Resolve(out profile.DefaultCFLAGS, perFileConfigurations);
            cxxFiles.Resolve(out profile.DefaultCXXFLAGS, perFileConfigurations);
            profile.PerFileConfigurations = perFileConfigurations.ToArray();
            // A language with no default flags (no files, or an empty set) takes the other's. For
            // example, a project with only .cpp files gets DefaultCFLAGS equal to DefaultCXXFLAGS.
            if (profile.DefaultCFLAGS?.IsEmpty ?? true)
                profile.DefaultCFLAGS = profile.DefaultCXXFLAGS;
            else if (profile.DefaultCXXFLAGS?.IsEmpty ?? true)
                profile.DefaultCXXFLAGS = profile.DefaultCFLAGS;
        }

        return rv;
    }

    /// <summary>
    /// Holds the specs for one argument key and turns them into a file configuration the first time
    /// one is needed.
    /// </summary>
    public class CachedSpecs
    {
        public readonly RawGCCSpecs Specs;

        public CachedSpecs(RawGCCSpecs specs)
        {
            Specs = specs;
        }

        public CodeModelEntry.FileConfiguration Chunk { get; private set; }

        /// <summary>
        /// Built on the first call and returned on later calls, so any change to the returned
        /// object is seen by every file that uses it.
        /// </summary>
        public CodeModelEntry.FileConfiguration BuildChunk()
        {
            if (Chunk == null)
            {
                Chunk = new CodeModelEntry.FileConfiguration();
                if (Specs.RawIncludeDirs != null)
                    Chunk.Paths.AddRange(Specs.RawIncludeDirs.Select(dir => new CodeModelEntry.FlagItem { Path = dir, PathType = CodeModelEntry.FlagKind.IncludeDirectory }));
                if (Specs.PreprocessorMacros != null)
                    Chunk.PreprocessorMacros.AddRange(Specs.PreprocessorMacros.Select(m => new CodeModelEntry.PreprocessorMacro { Key = m.Key, Value = m.Value }));
            }
            return Chunk;
        }
    }

    /// <summary>
    /// Counts how often each argument set occurs so that the most common one can become the
    /// default. Equality of the argument sets decides which count as the same.
    /// </summary>
    public class FileFlagCollector
    {
        private Dictionary<CompilerFlagsForCodeSense, int> _UseCounts = new Dictionary<CompilerFlagsForCodeSense, int>();
        private Dictionary<string, CompilerFlagsForCodeSense> _ArgumentsByFile = new Dictionary<string, CompilerFlagsForCodeSense>();

        public void AddFile(string file, CompilerFlagsForCodeSense arguments)
        {
            int count;
            _UseCounts.TryGetValue(arguments, out count);
            _UseCounts[arguments] = count + 1;
            // Adding the same file twice replaces its arguments, but both additions still count
            // toward the use totals.
            _ArgumentsByFile[file] = arguments;
        }

        /// <summary>
        /// Picks the set with the highest count; on a tie, whichever set comes first in dictionary
        /// enumeration wins. Every file whose set differs becomes a per-file override. For example,
        /// files using A, A and B give default A and one override for the B file. With no files,
        /// the default is null and nothing is added.
        /// </summary>
        public void Resolve(out CompilerFlagChunkForCodeSense defaultFlags, List<CodeSenseProfile.PerFileConfiguration> perFileConfigurations)
        {
            var mostUsed = default(KeyValuePair<CompilerFlagsForCodeSense, int>);
            foreach (var kv in _UseCounts)
            {
                if (kv.Value > mostUsed.Value)
                    mostUsed = kv;
            }

            defaultFlags = mostUsed.Key?.ToChunk();
            foreach (var kv in _ArgumentsByFile)
            {
                if (!Equals(kv.Value, mostUsed.Key))
                    perFileConfigurations.Add(new CodeSenseProfile.PerFileConfiguration { FilePathRelativeToProject = kv.Key, CompilerArgumentsOverride = kv.Value });
            }
        }
    }

    /// <summary>
    /// Compared against the values stored in the cache file to decide whether the cache still
    /// applies.
    /// </summary>
    public record struct ProfileRelatedPaths(string GCC, string GXX, string CacheDirectory, string ToolchainHint);
}
