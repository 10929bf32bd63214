/*
 * Keeps the latest CMake project model on disk and turns CMake replies into CodeModelResult
 * objects. It handles two reply shapes. For server-mode replies, the three JSON texts are saved
 * under fixed names in the cache folder. For file-API replies, only the path of the reply index is
 * kept. A small text index in the same folder records which shape was saved last, plus the
 * detected toolchain, and TryLoadCachedCodeModel reads it back. File-API replies arrive through
 * the provider returned by ClearCache, while StoreCodeModel takes server replies; both rewrite the
 * index and raise CodeModelLoaded.
 */
using Dravidor.ProjectSystems.CMake.Session;
using System;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Core.CMakeClient;
using ZalmeZa.Tools;

internal class CMakeReplyLoader : ErrorSink
{
    public event EventHandler<StatusEventArgs> ErrorRaised;
    public event EventHandler<CodeModelResult> CodeModelLoaded;

    /// <summary>
    /// Line markers of the text index: the first line is either the server marker or the file
    /// marker followed by a path, and the later lines may carry the toolchain prefix and extension.
    /// </summary>
    const string CachedFileCommentMarker = "File:";
    const string CachedServerCommentMarker = "Server";
    const string CachedDetectedPrefixMarker = "toolchain.prefix=";
    const string CachedDetectedExtensionMarker = "toolchain.extension=";

    /// <summary>
    /// Folder named CodeModelCache under the workspace; the constructor creates it so that later
    /// reads, writes and deletes can assume it exists.
    /// </summary>
    string cacheDirectory;
    const string IndexFileName = "CodeModelIndex.txt";
    CMakeRegexes regexes;
    GenerationOptions generationOptions;
    PathSegments suite;
    ILogger logger;
    public CMakeReplyLoader(string workspacePath, GenerationOptions devices, PathSegments suite, ILogger logger, CMakeRegexes cmakeRegexes)
    {
        cacheDirectory = Path.Combine(workspacePath, "CodeModelCache");
        regexes = cmakeRegexes;
        Directory.CreateDirectory(cacheDirectory);
        generationOptions = devices;
        this.suite = suite;
        this.logger = logger;
    }

    /// <summary>
    /// In-memory form of CodeModelIndex.txt. When nothing is set, usesServer is false and fileName
    /// is null, which TryLoadCachedCodeModel treats as "no cache".
    /// </summary>
    struct CacheIndex
    {
        public bool usesServer;
        public string fileName;
        public DetectedToolchainPrefix toolchain;

        /// <summary>
        /// Produces the format that Read parses, e.g.
        /// "File:reply/index.json\ntoolchain.prefix=/opt/bin/arm-none-eabi-\ntoolchain.extension=".
        /// Lines for a null prefix or extension are left out, so they read back as null.
        /// </summary>
        public string ToFileContent()
        {
            var lines = new System.Collections.Generic.List<string>();
            if (usesServer)
                lines.Add(CachedServerCommentMarker);
            else
                lines.Add(CachedFileCommentMarker + fileName);
            if (toolchain.Prefix != null)
                lines.Add(CachedDetectedPrefixMarker + toolchain.Prefix);
            if (toolchain.Extension != null)
                lines.Add(CachedDetectedExtensionMarker + toolchain.Extension);
            return string.Join("\n",lines.ToArray());
        }

        /// <summary>
        /// A missing or empty file yields the empty index. Only the first line can select the mode;
        /// an unrecognised first line leaves both mode fields unset, yet toolchain lines after it
        /// are still read.
        /// </summary>
        public static CacheIndex Read(string path)
        {
            var result = new CacheIndex();
            if (!File.Exists(path))
                return result;
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0)
                return result;
            var line = lines[0].Trim();
            if (line == CachedServerCommentMarker)
                result.usesServer = true;
            else if (line.StartsWith(CachedFileCommentMarker))
                result.fileName = line.Substring(CachedFileCommentMarker.Length).Trim();
            for (int i = 1; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                if (trimmed.StartsWith(CachedDetectedPrefixMarker))
                    result.toolchain.Prefix = trimmed.Substring(CachedDetectedPrefixMarker.Length).Trim();
                else if (trimmed.StartsWith(CachedDetectedExtensionMarker))
                    result.toolchain.Extension = trimmed.Substring(CachedDetectedExtensionMarker.Length).Trim();
            }
            return result;
        }
    }

    /// <summary>
    /// Deletes every file in the cache folder, ignoring files that cannot be deleted, and hands
    /// back a provider through which the next file-API reply is reported.
    /// </summary>
    public IProgressReporter ClearCache()
    {
        foreach (var file in Directory.GetFiles(cacheDirectory))
        {
            try
            {
                File.Delete(file);
            }
            catch
            {
            }
        }
        return new CodeModelProvider(this);
    }

    /// <summary>
    /// Rebuilds a result from whatever the index points at. Any exception is logged and turns into
    /// null, so a broken cache behaves like an empty one.
    /// </summary>
    public CodeModelResult TryLoadCachedCodeModel(object context)
    {
        try
        {
            var indexFile = CacheIndex.Read(Path.Combine(cacheDirectory, IndexFileName));
            if (indexFile.usesServer)
            {
                // Each of the three server files is optional here; a missing file leaves its part
                // null, and CreateServerResult returns null only when CodeModel.json is absent.
                var path = cacheDirectory;
                var codeModelPath = Path.Combine(path, "CodeModel.json");
                var buildFilesPath = Path.Combine(path, "BuildFiles.json");
                var cachePath = Path.Combine(path, "Cache.json");
                CMakeServerMessage.Reply.CMakeServerCodeModel codeModel = null;
                CMakeServerMessage.Reply.BuildFiles buildFiles = null;
                CMakeServerMessage.Reply.Cache cache = null;
                if (File.Exists(codeModelPath))
                    codeModel = JsonSerialization.DeserializeValue(typeof(CMakeServerMessage.Reply.CMakeServerCodeModel), JsonReader.ParseDocument(File.ReadAllText(codeModelPath)), false) as CMakeServerMessage.Reply.CMakeServerCodeModel;
                if (File.Exists(buildFilesPath))
                    buildFiles = JsonSerialization.DeserializeValue(typeof(CMakeServerMessage.Reply.BuildFiles), JsonReader.ParseDocument(File.ReadAllText(buildFilesPath)), false) as CMakeServerMessage.Reply.BuildFiles;
                if (File.Exists(cachePath))
                    cache = JsonSerialization.DeserializeValue(typeof(CMakeServerMessage.Reply.Cache), JsonReader.ParseDocument(File.ReadAllText(cachePath)), false) as CMakeServerMessage.Reply.Cache;
                // The toolchain read from the index is passed on, so the build host is not probed
                // again for a cached model.
                return CreateServerResult(codeModel, buildFiles, cache, context, indexFile.toolchain);
            }
            else if (indexFile.fileName != null)
                return LoadFileApiModel(indexFile.fileName, null, context, indexFile.toolchain);
            else
                return null;
        }
        catch (Exception ex)
        {
            logger?.LogException(ex, "Failed to load cached code model", ProbeOptions.None);
            return null;
        }
    }

    /// <summary>
    /// Raises ErrorRaised with the given exception, message and critical flag.
    /// </summary>
    public void ReportError(Exception exception, string message, bool critical)
    {
        ErrorRaised?.Invoke(this, new StatusEventArgs(exception, message, critical));
    }

    /// <summary>
    /// Null contents mean the file is removed rather than written, so a reply part without text
    /// does not leave an older copy behind.
    /// </summary>
    private void WriteCacheFile(string fileName, string contents, bool verbose = false)
    {
        var path = Path.Combine(cacheDirectory, fileName);
        if (contents == null)
        {
            if (verbose)
                logger?.Log("Deleting " + path + "...", Constants.CMakeCategory);
            if (File.Exists(path))
                File.Delete(path);
        }
        else
        {
            if (verbose)
                logger?.Log("Saving " + path + "...", Constants.CMakeCategory);
            File.WriteAllText(path, contents);
        }
    }

    /// <summary>
    /// Converts server-mode replies into the file-API shapes used by CodeModelResult. Without a
    /// code model the whole result is null, while a missing file list or cache only leaves that
    /// part null.
    /// </summary>
    private CodeModelResult CreateServerResult(CMakeServerMessage.Reply.CMakeServerCodeModel codeModel, CMakeServerMessage.Reply.BuildFiles buildFiles, CMakeServerMessage.Reply.Cache cache, object context, DetectedToolchainPrefix? toolchain = null)
    {
        if (codeModel == null)
            return null;
        CMakeListsFile fileList = null;
        CMakeFileAPIModel.Cache cacheContents = null;
        // Flattens the build-file groups so that each source path becomes one input carrying its
        // group's isCMake and isTemporary flags.
        if (buildFiles?.buildFiles != null)
            fileList = new CMakeListsFile(buildFiles.sourceDirectory, buildFiles.buildFiles.SelectMany(g => g.sources.EnsureNotNull().Select(s => new CMakeFileAPIModel.Files.Input() { isCMake = g.isCMake, isTemporary = g.isTemporary, path = s })).ToArray());
        // Each server cache entry becomes a file-API entry with ADVANCED and HELPSTRING
        // properties, dropping those whose value is null; an entry with only ADVANCED set ends up
        // with one property.
        if (cache?.cache != null)
            cacheContents = new CMakeFileAPIModel.Cache() { entries = cache.cache.ArraySelect(s => new CMakeFileAPIModel.Cache.Entry() { name = s.key, type = s.type, value = s.value, properties = new[] { new CMakeFileAPIModel.Cache.Entry.Property() { name = "ADVANCED", value = s.properties?.ADVANCED }, new CMakeFileAPIModel.Cache.Entry.Property() { name = "HELPSTRING", value = s.properties?.HELPSTRING } }.ArrayWhere(z => z.value != null) }) };
        // A toolchain passed in wins; otherwise it is detected from the converted cache, which
        // yields the default value when the cache is null.
        return new CodeModelResult(codeModel?.ToExtendedCodeModel(this.generationOptions), fileList, cacheContents, toolchain ?? this.DetectToolchain(cacheContents), context);
    }

    /// <summary>
    /// Opens a command runner on the build host and tries each configured cache variable in order.
    /// The first one that names an existing tool and whose derived gcc path also exists wins. A
    /// failure on one variable is logged, and the loop moves on to the next.
    /// </summary>
    DetectedToolchainPrefix DetectToolchain(CMakeFileAPIModel.Cache cache)
    {
        using (var session = suite.GetCommandRunner(suite.BuildHost, true))
        {
            if (cache == null)
                return default;
            logger?.Log("Trying to detect the toolchain from CMake cache...", Constants.CMakeCategory);
            foreach (var detectionVariable in regexes.ToolchainDetectionVariables)
            {
                try
                {
                    var cacheVar = cache.entries?.FirstOrDefault(s => s.name == detectionVariable.VariableName).value;
                    logger?.Log("Trying " + detectionVariable.VariableName + " = " + cacheVar + "...", Constants.CMakeCategory);
                    if (cacheVar != null && session.FileExists(cacheVar))
                    {
                        // Only the suffix of the current detection variable is tried, so the
                        // prefix is cut relative to that tool's own name.
                        var toolchainPrefix = ParseToolchainPrefix(cacheVar, new[] { detectionVariable.ExeSuffix });
                        if (!toolchainPrefix.IsValid)
                            continue;
                        var gccPath = toolchainPrefix.FormatToolName("gcc");
                        if (session.FileExists(gccPath))
                        {
                            logger?.Log("Found GCC: " + gccPath, Constants.CMakeCategory);
                            return toolchainPrefix;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogException(ex, "failed to auto-detect toolchain prefix from " + detectionVariable.VariableName, ProbeOptions.None);
                }
            }
            return default;
        }
    }

    /// <summary>
    /// Splits a tool path into a toolchain prefix and executable extension. For example, with
    /// suffix "gcc", "/opt/bin/arm-none-eabi-gcc.exe" gives directory "/opt/bin/", name
    /// "arm-none-eabi-gcc" and extension ".exe", hence prefix "/opt/bin/arm-none-eabi-".
    /// </summary>
    private static DetectedToolchainPrefix ParseToolchainPrefix(string toolPath, string[] suffixes)
    {
        if (toolPath == null)
            return default;
        var lastSlash = toolPath.LastIndexOfAny(new[] { '\\', '/' });
        string filePath, fileName;
        if (lastSlash == -1)
        {
            filePath = "";
            fileName = toolPath;
        }
        else
        {
            filePath = toolPath.Substring(0, lastSlash + 1);
            fileName = toolPath.Substring(lastSlash + 1);
        }

        // The text after the last dot is treated as the executable extension and removed before
        // suffix matching.
        lastSlash = fileName.LastIndexOf('.');
        string exeSuffix;
        if (lastSlash == -1)
            exeSuffix = "";
        else
        {
            exeSuffix = fileName.Substring(lastSlash);
            fileName = fileName.Substring(0, lastSlash);
        }

        // A name ending in the suffix is tried first, across all suffixes, before any match inside
        // the name.
        foreach (var suffix in suffixes)
        {
            if (fileName.EndsWith(suffix))
                return new DetectedToolchainPrefix(filePath + fileName.Substring(0, fileName.Length - suffix.Length), exeSuffix);
        }

        // Fallback for names with text after the suffix: "arm-none-eabi-gcc-10" with suffix "gcc"
        // still gives prefix "arm-none-eabi-". If no suffix occurs anywhere, the default value is
        // returned.
        foreach (var suffix in suffixes)
        {
            lastSlash = fileName.LastIndexOf(suffix);
            if (lastSlash != -1)
                return new DetectedToolchainPrefix(filePath + fileName.Substring(0, lastSlash), exeSuffix);
        }

        return default;
    }

    /// <summary>
    /// Saves the three server reply texts and an index marked as server mode that holds the
    /// detected toolchain. A failure while saving is only logged, and CodeModelLoaded still fires
    /// with the result built beforehand.
    /// </summary>
    public void StoreCodeModel(CMakeServerMessage.Reply.CMakeServerCodeModel codeModel, CMakeServerMessage.Reply.BuildFiles buildFiles, CMakeServerMessage.Reply.Cache cache, object context)
    {
        var result = CreateServerResult(codeModel, buildFiles, cache, context);
        try
        {
            WriteCacheFile("CodeModel.json", codeModel.OriginalText, verbose: true);
            WriteCacheFile("BuildFiles.json", buildFiles.OriginalText);
            WriteCacheFile("Cache.json", cache.OriginalText);

            WriteCacheFile(IndexFileName, (new CacheIndex() { usesServer = true, toolchain = result?.Toolchain ?? default }).ToFileContent());
        }
        catch (Exception ex)
        {
            logger?.LogException(ex, "Failed to store CMake code model", ProbeOptions.None);
        }
        CodeModelLoaded?.Invoke(this, result);
    }

    /// <summary>
    /// The index path is resolved against the cache folder (an absolute path stays as it is), and
    /// the folder containing it is used as the reply directory for every referenced JSON file.
    /// </summary>
    private CodeModelResult LoadFileApiModel(string indexPath, int? exitCode, object context, DetectedToolchainPrefix? toolchain = null)
    {
        var path = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(cacheDirectory, indexPath)));
        var fileName = Path.GetFileName(indexPath);
        var index = (CMakeFileAPIModel.Index)null;
        CMakeFileAPIModel.CodeModel codeModel = LoadCodeModelFiles(path, fileName, out index);
        // A non-zero CMake exit code is attached to the loaded model as its load error instead of
        // discarding the model.
        if (exitCode.HasValue && exitCode.Value != 0)
            codeModel.LoadError = new Exception($"CMake exited with code {exitCode}");
        CMakeListsFile fileList = this.LoadFileList(path, index);
        var cache = this.LoadCache(path, index);
        var extendedModel = codeModel?.ToExtendedCodeModel(this.generationOptions);
        var detectedToolchain = toolchain ?? this.DetectToolchain(cache);
        return new CodeModelResult(extendedModel, fileList, cache, detectedToolchain, context);
    }

    /// <summary>
    /// Reads the reply index, then the codemodel-v2 object it names, then each target file of every
    /// configuration. A missing codemodel entry throws. A target that fails to load gets a
    /// placeholder carrying the exception, so the other targets and the array positions are kept.
    /// </summary>
    public static CMakeFileAPIModel.CodeModel LoadCodeModelFiles(string replyDirectory, string indexFileName, out CMakeFileAPIModel.Index index)
    {
        index = JsonSerialization.Deserialize<CMakeFileAPIModel.Index>(JsonReader.ParseDocument(File.ReadAllText(Path.GetFullPath(Path.Combine(replyDirectory, indexFileName)))), false);

        if (!index.reply.TryGetValue(string.Format("codemodel-v{0}", 2), out CMakeFileAPIModel.Index.CMakeReply value) || value.jsonFile == null)
            throw new Exception("Could not determine the file name for the code model object");
        CMakeFileAPIModel.CodeModel codeModel = JsonSerialization.Deserialize<CMakeFileAPIModel.CodeModel>(JsonReader.ParseDocument(File.ReadAllText(Path.Combine(replyDirectory, value.jsonFile))), false);
        if (codeModel.configurations != null)
        {
            for (int i = 0; i < codeModel.configurations.Length; i++)
            {
                if (codeModel.configurations[i].targets != null)
                {
                    codeModel.configurations[i].LoadedTargets = new CMakeFileAPIModel.Target[codeModel.configurations[i].targets.Length];
                    for (int t = 0; t < codeModel.configurations[i].targets.Length; t++)
                    {
                        try
                        {
                            codeModel.configurations[i].LoadedTargets[t] = JsonSerialization.Deserialize<CMakeFileAPIModel.Target>(JsonReader.ParseDocument(File.ReadAllText(Path.Combine(replyDirectory, codeModel.configurations[i].targets[t].jsonFile))), true);
                        }
                        catch (Exception ex)
                        {
                            codeModel.configurations[i].LoadedTargets[t] = new CMakeFileAPIModel.Target() { LoadError = ex };
                        }
                    }
                }
            }
        }
        return codeModel;
    }
    
    /// <summary>
    /// Reads the cmakeFiles-v1 object and makes each input path absolute by combining it with the
    /// source directory. It returns null when the entry is missing, there are no inputs, or reading
    /// fails, and it logs the failure.
    /// </summary>
    private CMakeListsFile LoadFileList(string replyDirectory, CMakeFileAPIModel.Index index)
    {
        try
        {
            if (!index.reply.TryGetValue(string.Format("cmakeFiles-v{0}", 1), out CMakeFileAPIModel.Index.CMakeReply value) || value.jsonFile == null)
                throw new Exception("Could not determine the file name for the code model object");
            var files = JsonSerialization.Deserialize<CMakeFileAPIModel.Files>(JsonReader.ParseDocument(File.ReadAllText(Path.Combine(replyDirectory, value.jsonFile))), false);
            if (files.inputs == null)
                return null;
            return new CMakeListsFile(files.paths.source, files.inputs.ArraySelect(input => new CMakeFileAPIModel.Files.Input(input) { path = PathUtil2.Combine(files.paths.source, input.path) }));
        }
        catch (Exception ex)
        {
            logger?.LogException(ex, "failed to load CMake file list", ProbeOptions.None);
        }

        return null;
    }

    /// <summary>
    /// Reads the cache-v2 object named by the index; a missing entry or read failure is logged and
    /// yields null, which later makes toolchain detection return the default value.
    /// </summary>
    private CMakeFileAPIModel.Cache LoadCache(string replyDirectory, CMakeFileAPIModel.Index index)
    {
        try
        {
            if (!index.reply.TryGetValue(string.Format("cache-v{0}", 2), out CMakeFileAPIModel.Index.CMakeReply value) || value.jsonFile == null)
                throw new Exception("Could not determine the file name for the code model object");
            return JsonSerialization.Deserialize<CMakeFileAPIModel.Cache>(JsonReader.ParseDocument(File.ReadAllText(Path.Combine(replyDirectory, value.jsonFile))), false);
        }
        catch (Exception ex)
        {
            logger?.LogException(ex, "failed to load CMake cache state", ProbeOptions.None);
        }

        return null;
    }

    /// <summary>
    /// Loads a file-API reply, records its index path and toolchain as the new cache index, then
    /// raises CodeModelLoaded. An exception from loading the reply reaches the caller of Report
    /// before the index is rewritten.
    /// </summary>
    private void OnReplyReceived(string indexPath, int? exitCode, object context)
    {
        var model = this.LoadFileApiModel(indexPath, exitCode, context);
        var entry = new CacheIndex() { fileName = indexPath, toolchain = model.Toolchain };
        try
        {
            this.WriteCacheFile(IndexFileName, entry.ToFileContent(), verbose: true);
        }
        catch (Exception ex)
        {
            logger?.LogException(ex, "Failed to store CMake code model", ProbeOptions.None);
        }
        this.CodeModelLoaded?.Invoke(this, model);
    }

    /// <summary>
    /// Reporter handed out by ClearCache; its title is the cache folder, and each Report call is
    /// forwarded to the owning loader's reply handling.
    /// </summary>
    class CodeModelProvider : IProgressReporter, IDisposable
    {
        private CMakeReplyLoader owner;
        public CodeModelProvider(CMakeReplyLoader loader)
        {
            owner = loader;
        }
        public string Title => owner.cacheDirectory;
        public void Report(string indexPath, int? exitCode, object context)
        {
            owner.OnReplyReceived(indexPath, exitCode, context);
        }
        public void Dispose()
        {
        }
    }
}
