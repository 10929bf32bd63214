/*
 * Binds one project to a Clang-based code engine and answers the editor's code-sense requests for
 * it. The constructor records flags, settings and loggers, then opens an EngineConnection whose
 * factory, CreateBackend, builds the engine instance and reports to it the project's files,
 * per-file flags, indexing settings and header-discovery settings. Most later requests go through
 * backend.Invoke, and byte results are deserialized here. Unsaved editor text is copied into
 * bufferContents by RefreshOpenBuffers, so LoadSourceText and the engine read the same text. For
 * Arduino projects the prototype injection point is recomputed and re-sent after such updates. An
 * optional background thread scans files for task comments and stops once Dispose sets disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using GalleRio.CppEngine;
using Microsoft.VisualStudio.TextManager.Interop;
using System.IO;
using ZalmeZa;
using System.Windows.Forms;
using MeldeTia.Tools;
using IRemoteFSServerStatisticsObject = CppProjectEngine.Interfaces.IRemoteFSServerStatisticsObject;
using IRemoteFSServerStatisticsProvider = CppProjectEngine.Interfaces.IRemoteFSServerStatisticsProvider;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using HeaderDiscoveryMode = CppProjectEngine.Interfaces.HeaderDiscoveryMode;
using CppCodeFormattingEngine = CppProjectEngine.Settings.CppCodeFormattingEngine;
using ZalmeZa.Editor.Coordinates;

partial class CodeSenseBackend : ICodeSenseSession, IDisposable, IViewOptions
{
	/// <summary>
	/// Folder for this project's cache files: KnownDeclarationCache.dat and CommentTasks.dat are
	/// created here, and the path is also passed to the engine when CreateBackend builds it.
	/// </summary>
	private readonly string cacheDirectory;
	/// <summary>
	/// Default C and C++ flag chunks. They are set in the constructor and by ReplaceFlagChunk. An
	/// "args=" line in an external source list sets both to the same chunk. Defines exposes the C++
	/// chunk's flags.
	/// </summary>
	CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense cFlags, cxxFlags;
	/// <summary>
	/// Per-file flag overrides, keyed case-insensitively by normalized local path or by the
	/// unchanged remote path. BuildPerFileFlags fills it and SetProjectFlags updates it;
	/// CreateBackend reads it when it reports files.
	/// </summary>
	Dictionary<string, CppProjectEngine.Interfaces.CompilerFlagsForCodeSense> perFileFlags;
	readonly ClangIntelliSenseService service;
	readonly string[] downloadablePackageRoots;

	public ClangIntelliSenseService Plugin
	{
		get
		{
			return service;
		}
	}
	/// <summary>
	/// Connection to the engine instance. Dispose closes it and sets it to null, which is why some
	/// callers use backend?. or check for null first.
	/// </summary>
	EngineConnection<SourceFileUtils> backend;
	/// <summary>
	/// sourceFiles maps each project path to an enabled flag, and CreateBackend skips entries whose
	/// flag is false. externalSourceFiles stays null until LoadExternalSources reads at least one
	/// list file.
	/// </summary>
	private GalleRio.CppEngine.SourceFileCollection sourceFiles, externalSourceFiles;
	private readonly string projectFile;
	private readonly bool suppressClangMacros;

	public readonly ContextLogger.ILogContext ProjectLogger;
	public readonly ContextLogger.ILogContext HeaderDiscoveryLogger;
	public readonly ContextLogger.ILogContext CodeGenerationLogger;
	public readonly ContextLogger.ILogContext PreprocessorLogger;
	/// <summary>
	/// Built once from four code-completion limits in the host settings; GetCommandToolTip passes
	/// every parsed result through it.
	/// </summary>
	private readonly n71 toolTipBuilder;
	private readonly List<string> externalSourceSetFiles;
	private readonly CodeSenseProfile.CodeSenseDataBlock rawDataBlock;
	public HeaderDiscoveryMode DiscoveryMode;
	public readonly IRemoteFSServerStatisticsObject Statistics;
	private ov1 flagsFilter;
	public readonly DomainSpecificLanguageExtension LanguageExtension;
	public readonly IClangCodeSenseCompatibleProject Project;
	public readonly GalleRio.ISymbolCacheFile SymbolCache;
	/// <summary>
	/// Set only when the constructor starts the task-comment scan.
	/// </summary>
	private Thread taskScanThread;
	/// <summary>
	/// Set by Dispose. The scan thread and queued preprocess jobs read it to stop work for a closed
	/// project.
	/// </summary>
	private bool disposed;
	/// <summary>
	/// Files that belong to this session but are not in sourceFiles, such as files opened through
	/// GetTranslationUnit or passed to AddFiles. BelongsToProject checks it, and GetIncludePaths
	/// returns its keys.
	/// </summary>
	private Dictionary<string, bool> extraFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Editor buffers waiting to be pushed to the engine. Every access takes a lock on this
	/// dictionary, because RegisterOpenBuffer and RefreshOpenBuffers can run on different threads.
	/// </summary>
	private Dictionary<string, OpenTextBuffer> openBuffers = new Dictionary<string, OpenTextBuffer>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Last unsaved text per path. LoadSourceText prefers it over the disk copy. Every access takes
	/// a lock on this dictionary.
	/// </summary>
	private Dictionary<string, string> bufferContents = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Arduino prototype location in the main sketch; null when none was found.
	/// ApplyArduinoPrototypes sends it to the engine, or clears it there when it is null.
	/// </summary>
	private PrototypeInjectionLocator.InjectionPoint prototypeInjectionPoint;
	/// <summary>
	/// Incremented for each selection-preprocess request, so only the most recent queued request
	/// does any work.
	/// </summary>
	private int preprocessRequestCounter;
	private PerProjectCodeSenseSettings settings;
	/// <summary>
	/// Prefixes from the profile, each ending in a separator. Without that separator, a prefix such
	/// as C:\inc would also match C:\include2\a.h in IsSystemHeaderPath.
	/// </summary>
	private string[] systemDirectoryPrefixes;
	private readonly bool isVcppBased;
	private wa2 remoteFileServer;

	/// <summary>
	/// Remote paths (any path containing "://") are returned unchanged. Local paths are made
	/// absolute by Path.GetFullPath. If that call throws, for example on illegal characters, the
	/// input is returned as is.
	/// </summary>
	public static string NormalizePath(string path)
	{
		try
		{
			if (!IsRemotePath(path))
				return Path.GetFullPath(path);
		}
		catch
		{
		}
		return path;
	}

	/// <summary>
	/// Turns the profile's per-file overrides into a dictionary. Local relative paths are joined to
	/// projectDir and normalized; for example, C:\p with src\a.c gives C:\p\src\a.c. A later entry
	/// for the same file replaces an earlier one, and entries that throw are skipped.
	/// </summary>
	private static Dictionary<string, CppProjectEngine.Interfaces.CompilerFlagsForCodeSense> BuildPerFileFlags(string projectDir, GalleRio.CppEngine.CodeSenseProfile profile)
	{
		var r = new Dictionary<string, CppProjectEngine.Interfaces.CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);

		if (profile != null && profile.PerFileConfigurations != null)
			foreach (var cfg in profile.PerFileConfigurations)
				try
				{
					var file = cfg.FilePathRelativeToProject;
					if (!IsRemotePath(file))
						file = NormalizePath(Path.Combine(projectDir, cfg.FilePathRelativeToProject));
					r[file] = cfg.CompilerArgumentsOverride;
				}
				catch
				{
				}

		return r;
	}

	/// <summary>
	/// The order of steps matters. The flags, per-file flags, external list and sourceFiles must
	/// all be set before the EngineConnection is created, because its factory (CreateBackend) reads
	/// them. The remote file server must exist before StatisticsObject, which subscribes to it.
	/// </summary>
	public CodeSenseBackend(ClangIntelliSenseService hostService, string projectFilePath, string cacheDir, GalleRio.CppEngine.SourceFileCollection files, GalleRio.CppEngine.CodeSenseProfile profile, ICompilerSettings remoteSettings, GalleRio.CppEngine.IClangCodeSenseCompatibleProject project)
	{
		LanguageExtension = project?.LanguageExtension;
		Project = project;
		flagsFilter = new ov1(hostService);
		toolTipBuilder = new n71(hostService.Settings.CodeCompletion.MaxHintLineLength, hostService.Settings.CodeCompletion.MaxPrecedingCommentLines, hostService.Settings.CodeCompletion.MaxFollowingCommentLines, hostService.Settings.CodeCompletion.MaxDeclarationLines);
		// Each prefix goes through EnsureTrailingSeparator. With no profile, or no prefixes, the
		// field stays null and IsSystemHeaderPath returns false.
		this.systemDirectoryPrefixes = profile?.SystemTUDirectoryPrefixes?.Select(EnsureTrailingSeparator)?.ToArray();
		this.isVcppBased = profile?.IsVCPPBased ?? false;
		ProjectLogger = hostService.Logger.CreateContext(ContextLogger.Component.ProjectBackend, null, false);
		HeaderDiscoveryLogger = hostService.Logger.CreateContext(ContextLogger.Component.HeaderDiscovery, null, false);
		CodeGenerationLogger = hostService.Logger.CreateContext(ContextLogger.Component.CodeGeneration, null, false);
		PreprocessorLogger = hostService.Logger.CreateContext(ContextLogger.Component.Preprocessor, null, false);
		service = hostService;
		// Without a profile the settings struct keeps its default values, so later reads of its
		// members still work.
		this.settings = profile == null ? default(PerProjectCodeSenseSettings) : profile.Settings;
		this.suppressClangMacros = profile?.SuppressClangMacros ?? false;

		cacheDirectory = cacheDir;
		// Loaded here because CreateBackend calls LoadExternalSources, which reads this list.
		externalSourceSetFiles = LoadExternalFileList(projectFilePath, profile?.ExternalSourceSetFiles);

		SymbolCache = hostService.Host.CreateSymbolCacheFile(Path.Combine(cacheDir, "KnownDeclarationCache.dat"));
		this.rawDataBlock = profile?.RawDataBlock;

		// The second argument is true for the C chunk and false for the C++ chunk;
		// ReplaceFlagChunk uses the same pattern.
		this.cFlags = flagsFilter.g(profile?.DefaultCFLAGS, true, null);
		this.cxxFlags = flagsFilter.g(profile?.DefaultCXXFLAGS, false, null);
		this.perFileFlags = BuildPerFileFlags(Path.GetDirectoryName(projectFilePath), profile);
		this.sourceFiles = files;
		this.projectFile = projectFilePath;

		// Only projects with remote compiler settings get a file server and a Statistics object;
		// otherwise both stay null.
		if (remoteSettings != null)
		{
			remoteFileServer = new wa2(remoteSettings, service.Settings.Other.RemoteDirectoryRefreshPeriod);
			// OnRemoteDirectoriesRefreshed is handed to the file server here.
			remoteFileServer.r(OnRemoteDirectoriesRefreshed);
			Statistics = new StatisticsObject(this);
		}
		this.downloadablePackageRoots = profile?.DownloadablePackageRoots;
		DiscoveryMode = settings.DiscoverySettings?.Mode ?? default(HeaderDiscoveryMode);

		// The factory reads the remoteFileServer field when it runs, not when the lambda is
		// created, so it sees the server assigned above.
		backend = new EngineConnection<SourceFileUtils>(hostService.EngineHost.Transport, () => hostService.EngineHost.Invoke<SourceFileUtils>(host => CreateBackend(host, remoteFileServer), ToggleState.Off), true);

		if (service.Settings.Comments.ScanEntireProjectForComments && !(profile?.SuppressTaskScanning ?? false))
		{
			// The lambda receives a separate array copy of the entries, not sourceFiles itself.
			var scannedFiles = sourceFiles.ToArray();
			taskScanThread = new Thread(() => ScanForTaskComments(scannedFiles));
			taskScanThread.Start();
		}

		// For Arduino projects, the main sketch is read and the prototype position found now, then
		// pushed to the engine. Any failure is logged and construction continues without
		// prototypes.
		if (LanguageExtension is DomainSpecificLanguageExtension.Arduino arduino)
		{
			try
			{
				var mainSketch = LoadSourceText(arduino.MainSketchPath);
				prototypeInjectionPoint = PrototypeInjectionLocator.FindInjectionPoint(arduino.MainSketchPath, mainSketch, arduino.PrototypeMacroName, ProjectLogger);
				backend.Invoke(ApplyArduinoPrototypes, ToggleState.Off);
			}
			catch (Exception ex)
			{
				ProjectLogger.ReportException(ex, "while trying to insert Arduino function prototypes");
			}
		}
	}

	public SymbolEntry[] FindSymbolEntries(ProjectContext context, string path, string[] names)
	{
		// The engine returns a serialized byte array, which w41.d turns into SymbolEntry records.
		return w41.d<SymbolEntry[]>(backend.Invoke<byte[]>(x => x.w1(context, path, names), ToggleState.Off), 0, default(sg2.c));
	}

	/// <summary>
	/// Project settings win over global ones when they are non-null. The search order is: the
	/// nearest .clang-format file above the source (local paths only); then the project's explicit
	/// file; then the host's synchronized settings file. Null is returned when no .clang-format
	/// file is found and the chosen engine is not ClangFormat, before the explicit project file is
	/// even checked.
	/// </summary>
	internal ClangFormatSession GetClangFormatSession(string path)
	{
		using (ProjectLogger.TimeOperation("Determining code formatting settings for " + path))
		{
			var check = settings.CheckForClangFormatFiles ?? service.Settings.FormattingEngine.CheckForClangFormatFiles;
			var engine = settings.FormattingEngine ?? service.Settings.FormattingEngine.DefaultFormattingEngine;
			string configFile = null;
			if (check && !IsRemotePath(path))
			{
				try
				{
					var dir = Path.GetDirectoryName(path);
					// For C:\a\b\x.cpp, this checks C:\a\b\.clang-format, then C:\a\.clang-format,
					// then C:\.clang-format.
					while (true)
					{
						var df = Path.Combine(dir, ".clang-format");
						if (File.Exists(df))
						{
							configFile = df;
							break;
						}
						var parentDir = Path.GetDirectoryName(dir);
						if (string.IsNullOrEmpty(parentDir))
							break;
						// At a root, GetDirectoryName returns null or a path no shorter than its
						// input. Either case ends the upward walk, so the loop cannot run forever.
						if (parentDir.Length >= dir.Length)
							break;
						dir = parentDir;
					}
				}
				catch (Exception ex)
				{
					ProjectLogger.ReportException(ex, "while trying to locate .clang-format file for " + path);
				}
			}

			if (configFile == null && engine != CppCodeFormattingEngine.ClangFormat)
				return null;

			// The explicit file is relative to the project folder. If it is missing, the exception
			// is logged and configFile stays null, so the host's file is used instead.
			if (configFile == null && !string.IsNullOrEmpty(settings.ExplicitClangFormatFile))
			{
				try
				{
					var fp = Path.Combine(Path.GetDirectoryName(projectFile), settings.ExplicitClangFormatFile);
					if (!File.Exists(fp))
						throw new Exception("Missing " + fp);
					configFile = fp;
				}
				catch (Exception ex)
				{
					ProjectLogger.ReportException(ex, "while trying to check the explicit .clang-format file for " + path);
				}
			}

			if (configFile == null)
				configFile = service.Host.ClangFormatSettingsSynchronizer.d;

			// The factory runs each time the connection needs a formatter. It makes a fresh text
			// buffer and loads the config text, with ignored statements filtered out. If the load
			// fails, the error is logged and an empty formatter is returned.
			return new ClangFormatSession(service, backend.Transport, configFile, () =>
			{
				var formatter = service.EngineHost.Invoke<RemoteTextBuffer>(host => host.CreateTextBuffer(), ToggleState.Off);
				try
				{
					if (configFile != null && File.Exists(configFile))
					{
						string text = LoadSourceText(configFile).Text;
						formatter.SetText(service.FilterIgnoredStatements(text));
					}
				}
				catch (Exception ex)
				{
					ProjectLogger.ReportException(ex, "while trying load " + configFile);
				}
				return formatter;
			});
		}
	}

	/// <summary>
	/// Remote paths end in '/' and local ones in '\'. Repeated trailing separators collapse to one,
	/// for example "C:\inc\\" becomes "C:\inc\".
	/// </summary>
	string EnsureTrailingSeparator(string dir)
	{
		if (IsRemotePath(dir))
			return dir.TrimEnd('/') + "/";
		return dir.TrimEnd('\\') + "\\";
	}

	/// <summary>
	/// Returns a non-null list, empty when files is null. Empty entries are skipped. Remote and
	/// rooted paths are kept as given; other paths are joined to the project file's folder.
	/// </summary>
	private static List<string> LoadExternalFileList(string projectFilePath, string[] files)
	{
		List<string> r = new List<string>();
		if (files != null)
		{
			foreach (var file in files)
				if (!string.IsNullOrEmpty(file))
				{
					string fn;
					if (IsRemotePath(file) || Path.IsPathRooted(file))
						fn = file;
					else
						fn = Path.Combine(Path.GetDirectoryName(projectFilePath), file);
					(r ?? (r = new List<string>())).Add(fn);
				}
		}
		return r;
	}

	/// <summary>
	/// Runs on taskScanThread. It loads the cached results from the previous scan and re-reads only
	/// files whose last-write time changed. It drops cache entries for files that were not in the
	/// list this time, saves the cache, and hands the collections to IdeServices.o. If the cache
	/// cannot be written, the next scan rescans everything.
	/// </summary>
	void ScanForTaskComments(IEnumerable<KeyValuePair<string, bool>> files)
	{
		try
		{
			var tf = new CharClassifier(null, false);
			// TaskKeywords is a ';'-separated list compared case-insensitively. A null setting
			// gives a set holding only the empty string, which no extracted keyword can equal,
			// because a keyword is at least one character long.
			var keywords = (service.Settings.Comments.TaskKeywords ?? "").Split(';').ToHashSet(StringComparer.InvariantCultureIgnoreCase);

			string commentTaskPath = Path.Combine(cacheDirectory, "CommentTasks.dat");
			Dictionary<string, Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection> commentsPerFile = new Dictionary<string, Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection>();
			try
			{
				if (File.Exists(commentTaskPath))
				{
					var serializer = new XmlSerializer(typeof(Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection[]));
					using (var fs = File.OpenRead(commentTaskPath))
					using (var reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
					{
						foreach (var tc in (Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection[])serializer.Deserialize(reader))
						{
							// Every cached entry starts unmatched. Only entries seen again in this
							// scan are marked true, so the cleanup after the loop removes files
							// that are gone from the list.
							tc.Matched = false;
							commentsPerFile[tc.FilePath] = tc;
						}
					}
				}
			}
			catch
			{
			}

			service.LogMessage("Scanning source/header files for tasks...");

			int totalTasks = 0;
			// Count walks the sequence once, only to show progress as done/total.
			int totalFiles = files.Count();
			{
				int doneFiles = 0;
				var lastDispatch = DateTime.Now;
				foreach (var el in files)
				{
					try
					{
						doneFiles++;
						// Checked before each file so Dispose stops the scan soon after it runs.
						if (disposed)
							return;
						// Progress is logged at most about once per second.
						if ((DateTime.Now - lastDispatch).TotalMilliseconds > 1000)
						{
							lastDispatch = DateTime.Now;
							service.LogMessage($"Scanning {el.Key} ({doneFiles}/{totalFiles}) for task comments...");
						}

						DateTime lastWriteTime;

						// URL-style paths take their timestamp from the remote file server, and
						// all other paths from the local file system.
						if (remoteFileServer != null && el.Key.Contains("://"))
							lastWriteTime = remoteFileServer.b1(el.Key);
						else
							lastWriteTime = File.GetLastWriteTime(el.Key);

						Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection tasks;
						if (commentsPerFile.TryGetValue(el.Key, out tasks))
						{
							// An exact timestamp match reuses the cached tasks and counts them
							// without reading the file.
							if (tasks.Timestamp == lastWriteTime)
							{
								tasks.Matched = true;
								totalTasks += tasks.Tasks.Count;
								continue;
							}
						}
						// Passed by ref to every line's call, so the value carried from one line
						// reaches the next line of the same file; it is reset for each file.
						CharClassifier.KeywordKind commentStartMask = CharClassifier.KeywordKind.ts_CppSingleLineComment;

						tasks = new Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection() { FilePath = el.Key, Matched = true, Timestamp = lastWriteTime };
						foreach (var l in LoadSourceText(el.Key).GetLines())
						{
							var ranges = tf.d(l.Text, ref commentStartMask, true);
							if (ranges != null)
							{
								if (disposed)
									return;
								// Only ranges classified as ts_CppComment are searched for
								// keywords.
								foreach (var range in ranges.Where(p => p.b == CharClassifier.KeywordKind.ts_CppComment))
								{
									string s = l.Text.Substring(range.e, range.d());
									// The keyword candidate is the first run of consecutive
									// characters for which TaskCommentHelper.n holds. If that run
									// reaches the end of the comment, lastChar stays at s.Length.
									int firstChar = -1, lastChar = s.Length;
									for (int i = 0; i < s.Length; i++)
									{
										if (firstChar == -1 && TaskCommentHelper.n(s[i]))
											firstChar = i;
										if (firstChar != -1 && !TaskCommentHelper.n(s[i]))
										{
											lastChar = i;
											break;
										}
									}

									if (firstChar >= 0)
									{
										string keyword = s.Substring(firstChar, lastChar - firstChar);
										if (keywords.Contains(keyword))
										{
											// Character is made relative to the whole line by
											// adding the comment range's start. The stored text
											// has spaces, tabs, asterisks and slashes trimmed from
											// both ends.
											tasks.Tasks.Add(new Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection.Task
											{
												Line = l.Line,
												Character = firstChar + range.e,
												Text = s.Trim(' ', '\t', '*', '/')
											});
											totalTasks++;
										}
									}
								}
							}
						}
						commentsPerFile[tasks.FilePath] = tasks;
					}
					catch
					{
					}
				}

				//Remove any nonexistent files
				foreach (var k in commentsPerFile.Where(p => !p.Value.Matched).ToArray())
					commentsPerFile.Remove(k.Key);

				// Only the entries that survived the cleanup are written back, so the next scan
				// starts from the current file set.
				try
				{
					var serializer = new XmlSerializer(typeof(Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection[]));
					using (var fs = File.Create(commentTaskPath))
						serializer.Serialize(fs, commentsPerFile.Values.ToArray());
				}
				catch
				{
				}

				service.LogMessage(string.Format("Found {0} tasks after scanning {1} files.", totalTasks, totalFiles));

				// Errors raised by IdeServices.o are swallowed, so a failed hand-off does not end
				// up in the scan's exception log.
				BackgroundTaskQueue.t(() =>
				{
					try
					{
						service.IdeServices.o(ProjectFile, commentsPerFile.Values.ToArray());
					}
					catch
					{
					}
				}, false);
			}
		}
		catch (Exception ex)
		{
			service.LogException(ex, "while trying to scan project for comments");
		}
	}

	/// <summary>
	/// Registered with the file server in the constructor. Its errors are swallowed, because this
	/// runs from the server's refresh path rather than from a request.
	/// </summary>
	private void OnRemoteDirectoriesRefreshed()
	{
		try
		{
			backend.Invoke(x => x.m3(), ToggleState.Off);
		}
		catch
		{
		}
	}

	public bool IsFileOpen(ProjectContext context)
	{
		return backend.Invoke<bool>(x => x.b1(context), ToggleState.Off);
	}

	bool IsSupportedFile(string path)
	{
		return service.IsCompileExtension(Path.GetExtension(path));
	}

	/// <summary>
	/// Factory for the engine instance. It creates the engine, retrying as noted below, then
	/// reports sources in one of two ways: from the profile's pre-built data block when all three
	/// tables are present, or else file by file with flags. Then it applies indexing and
	/// header-discovery settings.
	/// </summary>
	private SourceFileUtils CreateBackend(CppEngineProxy host, wa2 fileServer)
	{
		// Read first because it also fills externalSourceFiles, which the per-file loop below uses
		// to skip project files that an external list already supplies.
		var externalSources = LoadExternalSources();
		SourceFileUtils c = null;
		// Engine creation is retried up to five times, 100 ms apart, while its status is non-zero.
		// After the fifth failure the last instance is kept and used.
		for (int attempt = 0; attempt < 5; attempt++)
		{
			c = host.x(cacheDirectory, cFlags?.Flags, cxxFlags?.Flags, fileServer?.b(), Path.GetFileNameWithoutExtension(projectFile), service.StartWorkerThread, LanguageExtension is DomainSpecificLanguageExtension.Arduino);
			var status = c.p3();
			if (status == 0 || attempt == 4)
				break;
			c.Dispose();
			Thread.Sleep(100);
		}

		if (rawDataBlock?.ArgumentTable != null && rawDataBlock?.Data != null && rawDataBlock?.StringTable != null)
		{
			using (ProjectLogger.TimeOperation("Reporting pre-built source configuration block to Clang engine..."))
			{
				c.e3(new SourceFileUtils.s3
				{
					b = rawDataBlock.ArgumentTable,
					c = rawDataBlock.StringTable,
					a = rawDataBlock.Data
				});
			}
		}
		else
		{
			using (ProjectLogger.TimeOperation($"Reporting {(sourceFiles as Dictionary<string, bool>)?.Count ?? 0} + {externalSources?.Count ?? 0} extra sources to Clang engine..."))
			{
				var cf = flagsFilter.o();
				var sa = new s71.a();
				if (sourceFiles != null)
					foreach (var pair in sourceFiles as Dictionary<string, bool>)
					{
						// Entries whose enabled flag is false are not reported.
						if (!pair.Value)
							continue;
						// When an external list also names this file, the project entry is
						// skipped; the external entry, with its own flags, is added after this
						// loop.
						if (externalSources != null)
							if (externalSourceFiles != null)
								if (externalSourceFiles.ContainsKey(pair.Key))
									continue;
						CompilerFlagsForCodeSense fl = null;
						perFileFlags?.TryGetValue(pair.Key, out fl);
						// A file ending in .c (in any case) is treated as C when flags are chosen.
						// Files with no override enter with null, and the result of flagsFilter.e
						// is what gets reported.
						fl = flagsFilter.e(fl, pair.Key.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase), cf);
						// Only files whose extension the service counts as a compile extension are
						// reported.
						if (IsSupportedFile(pair.Key))
							sa.g(pair.Key, fl);
					}

				if (externalSources != null)
				{
					ProjectLogger.InfoFormat("Adding {0} external source files from {1} external files", externalSources.Count, externalSourceSetFiles == null ? 0 : externalSourceSetFiles.Count);
					foreach (var pair in externalSources)
						sa.g(pair.Key, pair.Value);
				}

				var codeModel = c.e3(sa.d());
				ProjectLogger.Info2("Code model submitted to Clang engine: " + codeModel.ToString());
			}
		}
		flagsFilter.c();
		ApplyIndexingSettings(c);

		{
			var hr = settings.DiscoverySettings ?? new HeaderDiscoverySettings();
			// Discovery is configured only when this project's mode is not NoHeaderDiscovery and
			// the global EnableHeaderDiscovery setting is on.
			if (this.DiscoveryMode != CppProjectEngine.Interfaces.HeaderDiscoveryMode.NoHeaderDiscovery && service.Settings.Other.EnableHeaderDiscovery)
			{
				var sv = new List<string>();
				// The project folder comes first when SearchInProjectDir is set, followed by any
				// extra directories in their listed order.
				if (hr.SearchInProjectDir)
					sv.Add(Path.GetDirectoryName(ProjectFile));
				if (hr.ExtraSearchDirs != null)
					sv.AddRange(hr.ExtraSearchDirs);

				c.x2(true, sv.ToArray(), hr.SearchInSourceDirs, hr.SearchInIncludeSubdirs, downloadablePackageRoots);
				c.n(true, hr.IgnoredHeaders, false);
				c.n(false, hr.IgnoredDirs, false);
			}

			// With a remote file server, c.t is handed to fileServer.y1 instead of being called
			// here.
			if (fileServer == null)
				c.t();
			else fileServer.y1(c.t);

			// Extra keywords are ';'-separated with empty pieces removed, so "a;;b;" gives a and
			// b.
			c.p((service.Settings.CodeCompletion.ExtraSuggestedCPPKeywords ?? "").Split(';').ArrayWhere(s => !string.IsNullOrEmpty(s)));
			return c;
		}
	}

	/// <summary>
	/// Remote bases are joined by IncludePathHelper.l and local ones by Path.Combine.
	/// </summary>
	private static string CombinePath(string baseDir, string relativePath, bool remote)
	{
		if (remote)
			return IncludePathHelper.l(baseDir, relativePath);
		return Path.Combine(baseDir, relativePath);
	}

	/// <summary>
	/// Each list file is line-based. "basedir=X" changes the base for the following lines and marks
	/// them remote when X contains "://". "args=..." replaces both default chunks. "path" adds a
	/// file with no flags, "path|flags" adds a file with its own flags, and "path|+flags" adds
	/// flags on top of the default chunk for its language. $(ProjectDir) in flags becomes the
	/// current base. Returns null only when there are no list files.
	/// </summary>
	List<KeyValuePair<string, CompilerFlagsForCodeSense>> LoadExternalSources()
	{
		List<KeyValuePair<string, CompilerFlagsForCodeSense>> r = null;
		foreach (var listFile in externalSourceSetFiles.EnsureNotNull())
		{
			try
			{
				if (r == null)
					r = new List<KeyValuePair<string, CompilerFlagsForCodeSense>>();
				if (externalSourceFiles == null)
					externalSourceFiles = new SourceFileCollection();
				var basedir = Path.GetDirectoryName(listFile);
				bool fromWeb = false;
				foreach (var el in File.ReadAllLines(listFile))
				{
					if (el.StartsWith("basedir="))
					{
						// 8 is the length of "basedir=", just as 5 below is the length of "args=".
						basedir = el.Substring(8);
						fromWeb = IsRemotePath(basedir);
					}
					else if (el.StartsWith("args="))
						cFlags = cxxFlags = new CompilerFlagChunkForCodeSense(el.Substring(5).Replace("$(ProjectDir)", basedir).Split(' '));
					else
					{
						var separator = el.IndexOf('|');
						KeyValuePair<string, CompilerFlagsForCodeSense> tp;
						if (separator == -1)
							tp = new KeyValuePair<string, CompilerFlagsForCodeSense>(CombinePath(basedir, el, fromWeb), null);
						else if (el.Length > separator + 1 && el[separator + 1] == '+')
						{
							var path = CombinePath(basedir, el.Substring(0, separator), fromWeb);
							var fb = path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase) ? cFlags : cxxFlags;
							// For "src/a.c|+-DX" the path is base/src/a.c, and the flags chunk
							// "-DX" is built on cFlags because the path ends in .c. Flags are
							// split on single spaces.
							tp = new KeyValuePair<string, CompilerFlagsForCodeSense>(path, new CompilerFlagChunkForCodeSense(el.Substring(separator + 2).Replace("$(ProjectDir)", basedir).Split(' '), fb).ToFlagCollection());
						}
						else
							tp = new KeyValuePair<string, CompilerFlagsForCodeSense>(CombinePath(basedir, el.Substring(0, separator), fromWeb), new CompilerFlagChunkForCodeSense(el.Substring(separator + 1).Replace("$(ProjectDir)", basedir).Split(' ')).ToFlagCollection());
						r.Add(tp);
						// Marks the path as external, so CreateBackend's project loop and
						// BelongsToProject both see it.
						externalSourceFiles[tp.Key] = true;
					}
				}
			}
			catch (Exception ex)
			{
				ProjectLogger.ReportException(ex, "while trying to load source file list from " + listFile);
			}
		}
		return r;
	}

	public void RetryHeaderDiscovery()
	{
		try
		{
			// Goes to the engine host rather than this project's connection.
			service.EngineHost.Invoke(host => host.RetryHeaderDiscovery(), ToggleState.Off);
		}
		catch (Exception ex)
		{
			HeaderDiscoveryLogger.ReportException(ex, "while trying to retry header discovery");
		}
	}

	/// <summary>
	/// When resetDirectories is true, the engine's discovery configuration is also turned off, with
	/// no directories.
	/// </summary>
	public void CancelHeaderSearch(bool resetDirectories)
	{
		try
		{
			service.EngineHost.Invoke(host => host.CancelHeaderSearch(), ToggleState.Off);
			if (resetDirectories)
				backend.Invoke(x => x.x2(false, null, false, false, null), ToggleState.Off);
		}
		catch (Exception ex)
		{
			HeaderDiscoveryLogger.ReportException(ex, "while trying to cancel header search");
		}
	}

	public void UpdateIgnoredHeaders(bool headers, string[] entries, bool replace)
	{
		try
		{
			// The int result only exists to satisfy Invoke<int>. Errors are logged and not
			// rethrown, as in the other wrappers that follow.
			backend.Invoke<int>(x =>
			{
				x.n(headers, entries, replace);
				return 0;
			}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			HeaderDiscoveryLogger.ReportException(ex, "while trying to update ignored header list");
		}
	}

	public void AddHeaderDiscoveryDirectory(string directory, bool recursive)
	{
		try
		{
			backend.Invoke<int>(delegate(SourceFileUtils x)
			{
				x.f(directory, recursive);
				return 0;
			}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			HeaderDiscoveryLogger.ReportException(ex, "while trying to add a new header discovery directory");
		}
	}

	public void ReportTuChange(ProjectContext docID, string tu_to_remove_from_context)
	{
		try
		{
			backend.Invoke<int>(delegate(SourceFileUtils x)
			{
				x.y3(docID, tu_to_remove_from_context, true);
				return 0;
			}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to report TU change");
		}
	}

	/// <summary>
	/// Copies the global indexing options into the settings object from j02.f, then sends them to
	/// the engine instance. For each Index* switch the matching SymbolRecordKind bit in .a is set
	/// or cleared. For example, with definitions on and references off, the Definitions bit is set
	/// and the References bit is cleared, whatever they were before. The flag-bit block keeps that
	/// pattern for every switch.
	/// </summary>
	private void ApplyIndexingSettings(SourceFileUtils tu)
	{
		var indexingSettings = j02.f;
		indexingSettings.e.e = service.Settings.Indexing.PrecompiledHeaders.MaxPrecompiledHeadersPerFile;
		indexingSettings.e.a = service.Settings.Indexing.PrecompiledHeaders.PrecompiledHeaderRefThreshold;
		indexingSettings.e.c = service.Settings.Indexing.PrecompiledHeaders.PreambleThresholdInSeconds;
		indexingSettings.e.d = ca2.Automatic;

		indexingSettings.i.d = service.Settings.Indexing.GlobalCache.EnableMultithreadedParsing;
		indexingSettings.i.a = service.Settings.Indexing.GlobalCache.MinValidFileFractionPerChunk;
		indexingSettings.i.g = service.Settings.Indexing.GlobalCache.MinCoverageForFirstChunk;
		indexingSettings.i.j = service.Settings.Indexing.GlobalCache.MinFilesInLinkedChunk;
		indexingSettings.i.f = service.Settings.Indexing.GlobalCache.DefinitionLinkerMemorySoftLimitMB;
		indexingSettings.i.e = service.Settings.Indexing.GlobalCache.MaxParseThreads;
		indexingSettings.i.i = service.Settings.Indexing.GlobalCache.MultiThreadParserMemoryLimit;

		if (service.Settings.Indexing.GlobalCache.IndexSymbolDefinitions)
			indexingSettings.a |= SymbolRecordKind.Definitions;
		else
			indexingSettings.a &= ~SymbolRecordKind.Definitions;

		if (service.Settings.Indexing.GlobalCache.IndexSymbolReferences)
			indexingSettings.a |= SymbolRecordKind.References;
		else
			indexingSettings.a &= ~SymbolRecordKind.References;

		if (service.Settings.Indexing.GlobalCache.IndexMacroReferences)
			indexingSettings.a |= SymbolRecordKind.MacroReferences;
		else
			indexingSettings.a &= ~SymbolRecordKind.MacroReferences;

		if (service.Settings.Indexing.GlobalCache.IndexInheritanceTree)
			indexingSettings.a |= SymbolRecordKind.InheritanceTree;
		else
			indexingSettings.a &= ~SymbolRecordKind.InheritanceTree;

		if (service.Settings.Indexing.GlobalCache.IndexOverrideTree)
			indexingSettings.a |= SymbolRecordKind.OverrideTree;
		else
			indexingSettings.a &= ~SymbolRecordKind.OverrideTree;

		if (service.Settings.Indexing.GlobalCache.IndexDataUses)
			indexingSettings.a |= SymbolRecordKind.DataUses;
		else
			indexingSettings.a &= ~SymbolRecordKind.DataUses;

		if (service.Settings.Indexing.GlobalCache.IndexCallTree)
			indexingSettings.a |= SymbolRecordKind.CallTree;
		else
			indexingSettings.a &= ~SymbolRecordKind.CallTree;

		if (service.Settings.Indexing.GlobalCache.IndexFunctionPointerAssignments)
			indexingSettings.a |= SymbolRecordKind.FunctionPointerAssignments;
		else
			indexingSettings.a &= ~SymbolRecordKind.FunctionPointerAssignments;

		indexingSettings.b = service.Settings.Indexing.GlobalCache.RecordUnverifiedCalls;
		indexingSettings.h = settings.HideErrorsInSystemHeaders;
		indexingSettings.g = settings.ShowVariableSizes;
		indexingSettings.d = suppressClangMacros;

		tu.u1(indexingSettings, service.Settings.Indexing.Other.EnableHeaderFileOptimization, service.Settings.Other.DiagnoseTULookup);

		// A missing IntelliSense-only PCH is logged as an error and s1 is not called; the settings
		// sent above stay in effect.
		if (!settings.IntelliSenseOnlyPCH.IsNullOrEmpty())
		{
			string path = Path.Combine(Path.GetDirectoryName(projectFile), settings.IntelliSenseOnlyPCH);
			if (!File.Exists(path))
			{
				service.LogEngineMessage("IntelliSense-only PCH file (" + path + ") does not exist", ContextLogger.EntryType.Error);
				return;
			}
			tu.s1(path);
		}
	}

	/// <summary>
	/// The fields are updated and the engine is told inside one Invoke callback. Refresh then asks
	/// the engine to reload and the IDE to reparse project files.
	/// </summary>
	public void ReplaceFlagChunk(CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense newCFlags, CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense newCxxFlags)
	{
		backend?.Invoke<int>(delegate(SourceFileUtils x)
		{
			newCFlags = flagsFilter.g(newCFlags, true, null);
			newCxxFlags = flagsFilter.g(newCxxFlags, false, null);
			this.cFlags = newCFlags;
			cxxFlags = newCxxFlags;
			x.d2(newCFlags?.Flags, newCxxFlags?.Flags);
			return 0;
		}, ToggleState.Off);
		Refresh();
	}

	public void Refresh()
	{
		// After r3, reparsing is posted to the UI thread.
		backend?.Invoke(x => x.r3(), ToggleState.Off);
		service.PostToUiThread(ReparseProjectFiles);
	}

	void ReparseProjectFiles()
	{
		try
		{
			// The predicate limits reparsing to files for which BelongsToProject returns true.
			service.IdeServices.t1(BelongsToProject, LogFlagsReparse);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to handle project flag changes for " + projectFile);
		}
	}

	public string[] GetEnabledFiles() => ArrayExtensions.t<string>(ArrayExtensions.h<KeyValuePair<string, bool>, string>(sourceFiles, p => p.Key, p => p.Value));

	/// <summary>
	/// A null list does nothing. Each path is normalized and its flags pass through flagsFilter.e,
	/// where a .c ending selects C, before being stored. The store happens even when the engine
	/// rejects the file, which is logged as a warning. One bad entry does not stop the others. Only
	/// files from this list are reparsed afterwards.
	/// </summary>
	public void SetProjectFlags(List<KeyValuePair<string, CompilerFlagsForCodeSense>> flags)
	{
		if (flags == null)
			return;
		try
		{
			var changedFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			backend.Invoke(x =>
			{
				foreach (var pair in flags)
					try
					{
						var file = NormalizePath(pair.Key);
						var fileFlags = pair.Value;
						changedFiles.Add(file);
						bool isC = file.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
						fileFlags = flagsFilter.e(fileFlags, isC, null);
						perFileFlags[file] = fileFlags;
						if (!x.x3(file, fileFlags?.AllFlags))
							ProjectLogger.Warn("Cannot update arguments for {0}: file not in project", file);
					}
					catch (Exception ex)
					{
						ProjectLogger.ReportException(ex, null);
					}
			}, ToggleState.Off);
			this.service.IdeServices.t1(changedFiles.Contains, LogFlagsReparse);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, null);
		}
	}

	public void SetIncludeFlag(string path, bool add)
	{
		try
		{
			// Only adding is handled here, and only for supported extensions; add == false does
			// nothing.
			if (add && IsSupportedFile(path))
				backend.Invoke<int>(x =>
				{
					x.q2(path, null);
					return 0;
				}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to attach a new file to a project");
		}
	}

	public void RemoveFile(string path)
	{
		try
		{
			backend.Invoke<int>(x =>
			{
				x.m2(path);
				return 0;
			}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to remove a file from a project");
		}
	}

	/// <summary>
	/// Recorded paths make BelongsToProject true for them before the language-service swap is
	/// requested for matching open files.
	/// </summary>
	public void AddFiles(List<string> files)
	{
		try
		{
			if (files != null)
				foreach (var s in files)
					extraFiles[s] = true;
			service.IdeServices.p(ClangIntelliSenseService.ExpansionEventsInterfaceId, typeof(ClangIntelliSenseService).GUID, BelongsToProject, LogLanguageServiceReplaced);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to hook previously open files belonging to " + projectFile);
		}
	}

	private bool BelongsToProject(string path)
	{
		// A path belongs to this project when it is in sourceFiles, in an external list or in
		// extraFiles; all three lookups ignore case.
		return sourceFiles.ContainsKey(path) || (externalSourceFiles != null && externalSourceFiles.ContainsKey(path)) || extraFiles.ContainsKey(path);
	}

	/// <summary>
	/// First the open files are unhooked: VC++-based projects get their original language service
	/// back through the same IdeServices.p call with the two ids swapped, and other projects go
	/// through IdeServices.x. Then disposed is set, the file server and engine connection are
	/// released, and the published task list is cleared with null.
	/// </summary>
	public void Dispose()
	{
		try
		{
			if (isVcppBased)
				service.IdeServices.p(typeof(ClangIntelliSenseService).GUID, ClangIntelliSenseService.ExpansionEventsInterfaceId, BelongsToProject, LogLanguageServiceRestored);
			else
				service.IdeServices.x(this);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to unhook open files belonging to " + projectFile);
		}
		disposed = true;
		remoteFileServer?.Dispose();
		remoteFileServer = null;
		backend?.b();
		backend = null;
		service.IdeServices.o(ProjectFile, null);
	}

	public void SetDefineFlag(string path, bool add)
	{
		if (add)
			backend.Invoke<int>(delegate(SourceFileUtils x)
			{
				if (add && IsSupportedFile(path))
					x.q2(path, null);
				else
					x.m2(path);
				return 0;
			}, ToggleState.Off);
	}

	public PendingMasterUnit RequestTranslationUnit(string path, bool firstFlag, ProjectContext important_file, bool secondFlag = true, bool local_files_only = true)
	{
		// The third engine argument is the inverse of firstFlag.
		return backend.Invoke<PendingMasterUnit>(x => x.v2(path, true, !firstFlag, false, important_file, secondFlag, local_files_only), ToggleState.Off);
	}

	/// <summary>
	/// The active editor's master unit is passed as context when the active session is a
	/// CppFileSession. A file outside sourceFiles is recorded in extraFiles even when the lookup
	/// fails, and in that case null is returned.
	/// </summary>
	public IEditSession GetTranslationUnit(string path, bool firstFlag)
	{
		PendingMasterUnit unit = null;
		try
		{
			var activeSession = this.Plugin.IdeServices.x2() as CppFileSession;
			unit = RequestTranslationUnit(path, firstFlag, activeSession?.MasterUnit ?? default(ProjectContext), true, true);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to lookup a TU for " + path);
		}
		if (!sourceFiles.ContainsKey(path))
			extraFiles[path] = true;
		if (unit == null)
			return null;
		return new CppFileSession(service, projectFile, this, path, unit);
	}

	/// <summary>
	/// The first wait of 100 happens inside the engine call. If r.c() is still false and unit.z()
	/// is true, a progress form is shown and the wait is repeated outside it.
	/// </summary>
	public ProjectContext FindSymbolDefinition(string path, bool firstFlag, ProjectContext context, out bool flag)
	{
		ProjectContext r = default(ProjectContext);
		bool resultFlag = false;
		var unit = backend.Invoke<PendingMasterUnit>(x =>
		{
			var pending = x.v2(path, true, !firstFlag, false, context, true, true);
			pending.t(100, ref r, ref resultFlag);
			return pending;
		}, ToggleState.Off);
		if (!r.c() && unit.z())
		{
			HeaderLookupProgressForm.Show(path, unit);
			unit.t(100, ref r, ref resultFlag);
		}
		flag = resultFlag;
		return r;
	}

	public ProjectContext LookupFileId(string path)
	{
		return backend.Invoke<ProjectContext>(x => x.a(path), ToggleState.Off);
	}

	internal op2 RequestCompletions(ProjectContext document, string document_path, int line_0, int char_pos, bool firstOption, bool secondOption, bool thirdOption, ImmediateCompletionRequest toggle, string overlay = null)
	{
		// Each option ORs in one bit on top of a base of 7; firstOption plus thirdOption gives 7 |
		// 64 | 512 = 583.
		int flags = 7;
		if (firstOption)
			flags |= 64;
		if (secondOption)
			flags |= 256;
		if (thirdOption)
			flags |= 512;

		StaticHelpers.DoNothing();
		string fake_overlay = null;
		int line_pos = 0, adj_col = 0;
		// With an immediate request, the document text is replaced by an overlay and the line and
		// column are moved into it. A caller-supplied overlay is used only when no request is
		// given.
		if (toggle != null)
			fake_overlay = BuildImmediateOverlay(document_path, ref line_0, ref char_pos, toggle, out line_pos, out adj_col);
		else if (overlay != null)
			fake_overlay = overlay;
		var ss = backend.Invoke<k22>(x => x.f4(document, document_path, line_0, char_pos, flags, fake_overlay), ToggleState.Off);

		if (ss == null)
			return null;

		// Overlay coordinates are kept only when an immediate request was used; otherwise -1, -1
		// is passed.
		if (toggle == null || fake_overlay == null)
			return new op2(ss, null, -1, -1);

		return new op2(ss, fake_overlay, line_0, char_pos);
	}

	private string BuildImmediateOverlay(string path, ref int line, ref int column, ImmediateCompletionRequest request, out int trueLine, out int trueColumn)
	{
		var iv = LoadSourceText(path);
		int num = column;
		if (request.Coordinates.Valid)
		{
			trueLine = request.Coordinates.Line;
			trueColumn = request.Coordinates.CharOffset;
		}
		else
		{
			trueLine = request.Line;
			trueColumn = 0;
		}

		int num2 = iv.GetLineStart(trueLine) + trueColumn;
		if (num2 > iv.Text.Length)
			throw new Exception("Invalid immediate completion location");
		string text = iv.Text.Substring(0, num2) + request.Text + "\r\n\r\n\r\n";
		line = trueLine;
		column = trueColumn + Math.Min(num, request.Text.Length);
		return text;
	}

	public hf1 GetArgumentHints(ProjectContext document, string document_path, int line, int column, ImmediateCompletionRequest toggle)
	{
		int adj_line = line, adj_col = column;
		string fake_overlay = null;
		int true_line = 0, true_col = 0;
		if (toggle != null)
			fake_overlay = BuildImmediateOverlay(document_path, ref adj_line, ref adj_col, toggle, out true_line, out true_col);

		bool flag = service.Settings.ArgumentHints.ResolveTemplateTypes;
		bool unqualify = service.Settings.ArgumentHints.QualifyTypedefs;

		var result = backend.Invoke<hf1>(x => x.z3(document, document_path, adj_line, adj_col, flag, unqualify, fake_overlay), ToggleState.Off);
		// Positions returned for overlay text are shifted back by true_line. Each column is
		// shifted by true_col only when its line works out to 1 after that shift.
		if (fake_overlay != null)
		{
			if (result.c != 0)
			{
				result.c -= true_line;
				if (result.c == 1)
					result.g -= true_col;
			}
			if (result.j != 0)
			{
				result.j -= true_line;
				if (result.j == 1)
					result.d -= true_col;
			}
		}
		return result;
	}

	/// <summary>
	/// The name is sent only for ts_CppUserLiteralOperator, which also adds y41.j to the options,
	/// and for ts_CppCharConstant; for other kinds it is null. The column argument is a byte
	/// offset, and falls back to the line value when the text cannot be loaded. Returns null when
	/// the engine finds nothing; otherwise each match carries its references.
	/// </summary>
	public SymbolMatch[] ResolveSymbolCandidates(ProjectContext document, string docPath, SearchSession session, ZalmeZa.SourceCoordinates coords, CharClassifier.KeywordKind kind, string filePath, bool noContents, y41 searchOptions, SearchFlags flags)
	{
		var symbolName = filePath;
		var options = searchOptions;
		if (kind == CharClassifier.KeywordKind.ts_CppUserLiteralOperator)
			options |= y41.j;
		else if (kind != CharClassifier.KeywordKind.ts_CppCharConstant)
			symbolName = null;
		StaticHelpers.DoNothing();
		return backend.Invoke<SymbolMatch[]>(x =>
		{
			int line = session.Context.GetOffset(coords, default(LocationMapper.MappingMode));
			int column = LoadSourceText(docPath)?.GetByteOffset(coords) ?? line;
			SearchTargetKind[] ss = x.b(document, docPath, line, symbolName, (int)options, session.GetHandle(), column);
			if (ss == null || ss.Length < 1)
				return null;
			var arr = new SymbolMatch[ss.Length];
			for (int i = 0; i < ss.Length; i++)
			{
				var found = session.GetHandle().m(ss[i], docPath, noContents, (int)flags);
				arr[i] = new SymbolMatch { Symbol = ss[i], References = found?.d() };
			}
			return arr;
		}, ToggleState.Off);
	}

	public SymbolMatch GetSymbolAt(ProjectContext context, SearchTargetKind symbol, SearchFlags flags)
	{
		return backend.Invoke<SymbolMatch>(x =>
		{
			// Returns null when the reference lookup yields nothing.
			var t = x.i1(context, null, symbol, false, (int)flags)?.d();
			if (t == null || t.Length < 1)
				return null;
			return new SymbolMatch { Symbol = symbol, References = t };
		}, ToggleState.Off);
	}

	/// <summary>
	/// In every macro tip mode except DisplayIntermediateCompilerOutput, a definition whose l
	/// equals filePath and whose file (g) is known selects a macro tip. Otherwise, or when a mode
	/// yields nothing, tooltips are built from the completion list and filtered to the resolved
	/// symbols; the matching tooltips are merged.
	/// </summary>
	public n71.b GetCompletionTooltip(ProjectContext document, string document_path, SearchSession session, ZalmeZa.SourceCoordinates coords, CharClassifier.KeywordKind kind, string filePath, CppFileSession fileSession, ITextBuffer buffer, out SymbolMatch[] infos)
	{
		infos = ResolveSymbolCandidates(document, document_path, session, coords, kind, filePath, true, default(y41), default(SearchFlags));

		StaticHelpers.DoNothing();
		var tipMode = service.Settings.CodeCompletion.PreprocessorMacroTipMode;
		if (tipMode != CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.DisplayIntermediateCompilerOutput && !String.IsNullOrEmpty(filePath))
		{
			var el = infos?.FirstOrDefault(info => info.IsDefinition && info.Symbol.l == filePath);
			if (el != null && el.Symbol.g != null)
			{
				var sourceText = LoadSourceText(document_path);
				switch (tipMode)
				{
					case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.DisplayExpandedMacro:
						{
							// An empty range on the current line, which PreprocessRange widens to
							// that whole line.
							var uj = new SourceRange(new SourceCoordinates(coords.Line, 0), new SourceCoordinates(coords.Line, 0));
							var lx = PreprocessRange(session, document_path, sourceText, uj, null, false);
							if (lx != null && lx.Length != 0)
								return n71.b.b(on2.b(lx, false));
							break;
						}
					case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.DisplayCompleteMacroWithDependencies:
						{
							// Text of the whole invocation, including its argument list, is
							// extracted on BackgroundTaskQueue.c2 and then preprocessed by the
							// service.
							var dk = BackgroundTaskQueue.c2<string>(() => ExtractMacroInvocation(sourceText, filePath, coords, fileSession, buffer), false);
							if (dk != null)
								return n71.b.b(service.PreprocessExpressionCore(dk, document_path, coords.Line, fileSession, false));
							break;
						}
					case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.DisplayPreprocessedExpression:
						{
							var iv = LoadSourceText(el.Symbol.g);
							int position = iv.ToCharOffset(el.Symbol.f);
							var dj = new StringBuilder();
							bool fa = false;
							// Copies the definition's line and any following lines while each one
							// ends in a backslash continuation.
							foreach (var lk in iv.GetLines())
							{
								if (!fa)
									if (position >= lk.Offset && position < lk.Offset + lk.Text.Length)
										fa = true;

								if (fa)
								{
									dj.AppendLine(lk.Text.TrimEnd());
									if (!lk.Text.TrimEnd().EndsWith("\\"))
										break;
								}
							}
							return n71.b.b(dj.ToString().TrimEnd('\r', '\n'));
						}
				}
			}
		}

		{
			var command_group = RequestCompletions(document, document_path, coords.Line, coords.CharOffset, false, false, true, null, null);

			if (command_group == null || command_group.i() == 0)
				return null;

			// Maps each symbol's bare name to its index in infos. A trailing balanced (...) and
			// then a trailing balanced <...> are cut off, and then any qualifier before the last
			// "::". For example, "ns::A<int>::f(int)" becomes "ns::A<int>::f" and then "f", and
			// "std::vector<pair<a,b>>" becomes "std::vector" and then "vector".
			var library = new Dictionary<string, int>();
			if (infos != null)
				for (int i = 0; i < infos.Length; i++)
				{
					var insertion = infos[i].DisplayName;
					if (!string.IsNullOrEmpty(insertion))
					{
						string key = null;
						if (insertion.EndsWith(")"))
						{
							// n counts the closing brackets still open. It starts at 1 for the
							// final ')' and the cut happens at the '(' that brings it to zero.
							for (int j = insertion.Length - 2, n = 1; j >= 0; j--)
								if (insertion[j] == ')')
									n++;
								else if (insertion[j] == '(')
								{
									if (--n <= 0)
									{
										insertion = insertion.Substring(0, j);
										break;
									}
								}
						}

						if (insertion.EndsWith(">"))
						{
							for (int j = insertion.Length - 2, n = 1; j >= 0; j--)
								if (insertion[j] == '>')
									n++;
								else if (insertion[j] == '<')
								{
									if (--n <= 0)
									{
										insertion = insertion.Substring(0, j);
										break;
									}
								}
						}

						int dc;
						dc = insertion.LastIndexOf("::");
						if (dc == -1)
							key = insertion;
						else key = insertion.Substring(dc + 2);

						// On duplicate keys the later symbol's index wins.
						library[key] = i;
					}
				}

			n71.b result = null;
			for (int i = command_group.i(), j = 0; j < i; j++)
			{
				string overrideInsertion = null;
				// Without resolved symbols, a completion entry must equal filePath exactly; the
				// length check comes first as a cheap filter.
				if (infos == null || infos.Length == 0)
				{
					if (command_group.m[j].a != filePath.Length)
						continue;
					if (command_group.c(j) != filePath)
						continue;
				}
				else
				{
					if (!library.TryGetValue(command_group.c(j), out var idx))
						continue;
					// With resolved symbols, the matched symbol's own l replaces the completion
					// entry's name in the tooltip request.
					overrideInsertion = infos[idx].Symbol.l;
				}

				a63 parseResult;
				var info = GetCommandToolTip(document_path, coords.Line, coords.CharOffset, false, command_group, j, false, out parseResult, overrideInsertion, false);

				if (info != null)
					if (result == null)
						result = info;
					else result.a(info);
			}

			return result;
		}
	}

	/// <summary>
	/// Scans tokens after the macro name while tracking parenthesis depth, and stops at the first
	/// token outside any parentheses that is not '('. A name without '(' ends at the next token.
	/// For MAX(a,(b)) x, the two ')' return depth to 0, and x becomes the end token. If no such
	/// token appears, the end stays at the name's length.
	/// </summary>
	private string ExtractMacroInvocation(SourceText sourceText, string symbolName, SourceCoordinates start, CppFileSession fileSession, ITextBuffer buffer)
	{
		SourceCoordinates end = start.AddChars(symbolName.Length);
		using (var lines = new SourceRangeHelper.TokenizedLines(fileSession, sourceText.Text.Split('\n'), start.Line, start.CharOffset, buffer))
		{
			int depth = 0;
			foreach (var token in lines.EnumerateTokens(true, start.CharOffset, -1, false).Skip(1))
			{
				string text = lines.GetTokenText(token);
				if (text == "(")
					depth++;
				else if (text == ")")
				{
					// A ')' with depth still above zero only closes an inner pair; when depth is
					// already 0, that ')' ends the scan.
					if (depth-- > 0)
						continue;
					end = new SourceCoordinates(token.Line, token.Token.e);
					break;
				}
				else if (depth <= 0)
				{
					end = new SourceCoordinates(token.Line, token.Token.e);
					break;
				}
			}
		}

		var range = new SourceRange(start, end);
		int startOffset = sourceText.GetLineStart(range.i.Line) + range.i.CharOffset;
		int endOffset = sourceText.GetLineStart(range.c.Line) + range.c.CharOffset;
		return sourceText.Text.Substring(startOffset, endOffset - startOffset);
	}

	/// <summary>
	/// Drops the buffer overlay, so later reads come from disk. For the Arduino main sketch it
	/// finds the prototype point again and clears it on failure. It checks line endings, then tells
	/// the engine the file is released and re-sends the prototypes.
	/// </summary>
	internal void ReleaseSourceFile(CppFileSession session)
	{
		string path = session.FilePath;
		lock (openBuffers)
			openBuffers.Remove(path);
		lock (bufferContents)
			bufferContents.Remove(path);

		if (LanguageExtension is DomainSpecificLanguageExtension.Arduino arduino && StringComparer.InvariantCultureIgnoreCase.Compare(NormalizePath(path), arduino.MainSketchPath) == 0)
		{
			try
			{
				var text = LoadSourceText(path);
				prototypeInjectionPoint = PrototypeInjectionLocator.FindInjectionPoint(path, text, arduino.PrototypeMacroName, ProjectLogger);
			}
			catch
			{
				prototypeInjectionPoint = null;
			}
		}

		try
		{
			session.UpdateEncodingState(null);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to check " + session?.FilePath + " for inconsistent line endings");
		}

		backend?.Invoke<int>(x =>
		{
			x.a4(path);
			ApplyArduinoPrototypes(x);
			return 0;
		}, ToggleState.Off);
	}

	private void ApplyArduinoPrototypes(SourceFileUtils instance)
	{
		if (LanguageExtension is DomainSpecificLanguageExtension.Arduino)
		{
			// The field is read once into a local, so the null check and the h1 call use the same
			// value.
			var point = prototypeInjectionPoint;
			if (point != null)
			{
				instance.h1(point.FileName, point.ByteOffset, point.Content);
				return;
			}
			// With no injection point, the engine's prototype insertion is cleared.
			instance.h1(null, -1, null);
		}
	}

	internal void RegisterOpenBuffer(string path, IVsTextLines lines, CppFileSession session)
	{
		lock (openBuffers)
			openBuffers[path] = new OpenTextBuffer { Session = session, Lines = lines };
	}

	/// <summary>
	/// The pending buffers are taken and the dictionary emptied under one lock, so each registered
	/// buffer is read once until it is registered again. Non-empty text goes into bufferContents
	/// before the engine receives it, so LoadSourceText and the engine agree.
	/// </summary>
	internal void RefreshOpenBuffers()
	{
		List<KeyValuePair<string, OpenTextBuffer>> buffers;
		lock (openBuffers)
		{
			buffers = new List<KeyValuePair<string, OpenTextBuffer>>(openBuffers);
			openBuffers.Clear();
		}

		var updatedContents = new List<KeyValuePair<string, string>>();
		foreach (var buffer in buffers)
		{
			string text = null;
			IVsTextLines lines = buffer.Value.Lines;
			int lineCount, lastLineLength;
			if (Microsoft.VisualStudio.ErrorHandler.Succeeded(lines.GetLineCount(out lineCount)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(lines.GetLengthOfLine(lineCount - 1, out lastLineLength)) && !Microsoft.VisualStudio.ErrorHandler.Succeeded(lines.GetLineText(0, 0, lineCount - 1, lastLineLength, out text)))
				text = null;

			// Called even when text is null.
			buffer.Value.Session.UpdateEncodingState(text);
			if (text != null && LanguageExtension is DomainSpecificLanguageExtension.Arduino arduino && StringComparer.InvariantCultureIgnoreCase.Compare(NormalizePath(buffer.Key), arduino.MainSketchPath) == 0)
				prototypeInjectionPoint = PrototypeInjectionLocator.FindInjectionPoint(buffer.Key, new SourceText(text), arduino.PrototypeMacroName, ProjectLogger);

			if (!string.IsNullOrEmpty(text))
				updatedContents.Add(new KeyValuePair<string, string>(buffer.Key, text));
		}

		if (updatedContents.Count != 0)
		{
			lock (bufferContents)
				foreach (var pair in updatedContents)
					bufferContents[pair.Key] = pair.Value;

			backend.Invoke<int>(x =>
			{
				foreach (var pair in updatedContents)
					x.k1(pair.Key, pair.Value);
				ApplyArduinoPrototypes(x);
				return 0;
			}, ToggleState.Off);
		}
	}

	internal n71.b GetCommandToolTip(string path, int line, int column, bool extendedFlag, op2 command_group, int index, bool formatOption, out a63 parseResult, string overrideName = null, bool precomputedAsIs = false)
	{
		// The base of 2055 gets 64 added when extendedFlag is set.
		int flags = 2055;
		if (extendedFlag)
			flags |= 64;
		string name = command_group.c(index);
		var kind = command_group.m[index].e;
		int offset = command_group.m[index].f;
		// When the completion group was built on an overlay, its stored line and column replace
		// the caller's.
		if (command_group.h != null)
		{
			line = command_group.k;
			column = command_group.f;
		}
		// An override name sets the offset passed to the tooltip builder to 0.
		if (overrideName != null)
			offset = 0;

		parseResult = backend.Invoke<a63>(x => x.f1(command_group.d, path, line, column, flags, name, (int)kind, command_group.h, overrideName), ToggleState.Off);
		return toolTipBuilder.f(parseResult, offset, formatOption, service.Settings.CodeCompletion.ParseStructuredCommentsInTooltips, service.Settings.CodeCompletion.ShowFunctionDeclarationInTooltips);
	}

	public SourceFileUtils.g GetSymbolTokenInfo(ProjectContext context, string path, int line, int column, string first, string second)
	{
		// 39 is passed unchanged as the engine's option value.
		return backend.Invoke<SourceFileUtils.g>(x => x.z1(context, path, line, column, 39, first, second), ToggleState.Off);
	}

	internal string[] GetIncludedFiles(ProjectContext context) => backend.Invoke<string[]>(x => x.q3(context), ToggleState.Off);

	public ProjectContext GetFileHandle(string path)
	{
		return backend.Invoke<ProjectContext>(x =>
		{
			return x.o1(path, default(ProjectContext));
		}, ToggleState.Off);
	}

	/// <summary>
	/// Removes the file from the pending buffers and from extraFiles, then runs ReleaseSourceFile.
	/// Finally it reports the change with false, where ReportTuChange passes true.
	/// </summary>
	internal void HandleSourceFileClosed(ProjectContext context, CppFileSession session)
	{
		try
		{
			string path = session.FilePath;
			ProjectLogger.Info2("Closed source file: " + path);
			lock (openBuffers)
				openBuffers.Remove(path);
			this.extraFiles.Remove(path);
			ReleaseSourceFile(session);
			backend.Invoke<int>(x =>
			{
				x.y3(context, path, false);
				return 0;
			}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to handle source file close event");
		}
	}

	public void NotifyFileChanged(ProjectContext context, string path)
	{
		// Does nothing once Dispose has cleared the connection.
		if (backend == null)
			return;
		backend.Invoke<int>(x =>
		{
			x.c2(context, path);
			return 0;
		}, ToggleState.Off);
	}

	internal void HandleActiveDocumentChanged(string path, ProjectContext context)
	{
		try
		{
			ProjectLogger.Info2("Active document changed to " + path);
			// Pending edits are pushed before the engine is told which document is active.
			this.RefreshOpenBuffers();
			backend.Invoke<int>(x =>
			{
				x.h2(context);
				return 0;
			}, ToggleState.Off);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to handle source file activation event");
		}
	}

	/// <summary>
	/// The parser result belongs to this method until a SearchSession takes it. Setting parseResult
	/// to null after the handoff keeps the finally block from disposing a parser that the session
	/// now uses. Errors are logged and return null.
	/// </summary>
	internal SearchSession ParseSourceFile(ProjectContext document, string path, hx1 options, SourceText text)
	{
		bool outline_groups = service.Settings.BracketHighlight.OutlineCurlyBrackets;
		if (backend == null)
			return null;
		StaticHelpers.DoNothing();
		RdbParser parseResult = null;
		try
		{
			parseResult = backend.Invoke<RdbParser>(x => x.r(document, path, true, options), ToggleState.Off);
			if (parseResult == null)
				return null;
			RdbParser.RdbSource source;
			using (ProjectLogger.TimeOperation("Exporting parse results"))
				source = backend.Invoke<RdbParser.RdbSource>(x => parseResult.r(), ToggleState.Off);
			// A source with no error array counts as 0 error records.
			ProjectLogger.InfoFormat("Checked {0}: {1} error records", path, source.e == null ? 0 : source.e.Length);

			var analyzer = new ClangSourceAnalyzer(this, path, text, source, outline_groups, document, ProjectLogger);
			var session = new SearchSession(this, analyzer, parseResult);
			parseResult = null;
			return session;
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to parse " + path);
			return null;
		}
		finally
		{
			try
			{
				if (parseResult != null)
					parseResult.Dispose();
			}
			catch
			{
			}
		}
	}

	public void RequestStateReset()
	{
		backend?.Invoke(x => x.n1(), ToggleState.Off);
	}

	public static bool IsRemotePath(string path)
	{
		// A path is treated as remote when it contains "://"; null is not remote.
		return path?.Contains("://") == true;
	}

	public ICompilerSettings RemoteFileSystemContext
	{
		get
		{
			return remoteFileServer?.v1;
		}
	}

	public string FindFileInDirectories(string[] directories, string relativePath)
	{
		if (remoteFileServer != null)
		{
			var fileUrls = directories.Where(IsRemotePath).ToArray();
			directories = directories.Except(fileUrls).ToArray();

			var path = relativePath;
			int idx = path.LastIndexOf('/');
			string leaf = path;
			if (idx != -1)
			{
				leaf = path.Substring(idx + 1);
				fileUrls = fileUrls.Select(f => f + "/" + path.Substring(0, idx)).ToArray();
			}

			foreach (var root in remoteFileServer.v1.h1(fileUrls))
				if (root.a?.FirstOrDefault(f => f.f == leaf) != null)
					return root.b + "/" + leaf;
		}

		foreach (var el in directories)
			try
			{
				var c = Path.Combine(el, relativePath);
				if (File.Exists(c))
					return c;
			}
			catch
			{
			}
		return null;
	}

	/// <summary>
	/// The path is normalized so it matches the keys in bufferContents. Unsaved buffer text comes
	/// first, then remote files through the engine, then the file on disk.
	/// </summary>
	public SourceText LoadSourceText(string path)
	{
		path = NormalizePath(path);
		lock (bufferContents)
			if (bufferContents.TryGetValue(path, out var c))
				return new SourceText(c);
		if (remoteFileServer != null && path.Contains("://"))
			return new SourceText(backend.Invoke<byte[]>(x => x.o2(path), ToggleState.Off));
		return new SourceText(File.ReadAllBytes(path));
	}

	/// <summary>
	/// A length past the end of the array is clamped; for example, the two bytes of "é" count as 1
	/// character.
	/// </summary>
	public static int CountUtf8Characters(byte[] data, int length)
	{
		if (length > data.Length)
			length = data.Length;
		return Encoding.UTF8.GetCharCount(data, 0, length);
	}

	public TextRange GetSourceLocation(string path, int offset)
	{
		if (string.IsNullOrEmpty(path))
			return null;

		SourceText l = LoadSourceText(path);

		int line = 0;
		offset = l.ToCharOffset(offset);
		int lineStart = 0;
		while (lineStart < l.Text.Length)
		{
			int next_line_char = l.Text.IndexOf('\n', lineStart);
			if (next_line_char == -1)
				next_line_char = l.Text.Length;
			else next_line_char++;
			if (offset < next_line_char)
				return new TextRange
				{
					startLine = line,
					endLine = line,
					startColumn = offset - lineStart,
					endColumn = offset - lineStart
				};
			lineStart = next_line_char;
			line++;
		}

		return null;
	}

	public struct TextSlice
	{
		public int Line, Column, Length;
		public string LineText;

		public string Text
		{
			get
			{
				// Returns null when the slice does not fit inside LineText, rather than throwing.
				if (LineText == null || Column < 0 || Column >= LineText.Length || Column + Length > LineText.Length || Length < 0)
					return null;
				return LineText.Substring(Column, Length);
			}
		}
	}

	/// <summary>
	/// The loop only moves forward, so offsets must be in ascending order. They are cloned first,
	/// because the character conversion rewrites them in place. Each slice's length is 1 plus the
	/// count of following characters that pass TaskCommentHelper.n. Offsets past the text leave
	/// default slices.
	/// </summary>
	public TextSlice[] GetLineRanges(string path, int[] offsets)
	{
		if (string.IsNullOrEmpty(path) || offsets == null)
			return null;
		StaticHelpers.DoNothing();
		TextSlice[] result = new TextSlice[offsets.Length];
		SourceText str = LoadSourceText(path);

		int line = 0;
		int index = 0;
		offsets = (int[])offsets.Clone();
		if (str.HasMultibyteChars)
			LineOffsetUtilities.ConvertToCharOffsets(str.Bytes, offsets);
		int char_out = 0;
		while (char_out < str.Text.Length)
		{
			int start_of_next_line = str.Text.IndexOf('\n', char_out);
			if (start_of_next_line == -1)
				start_of_next_line = str.Text.Length;
			else
				start_of_next_line++;

			while (offsets[index] < start_of_next_line)
			{
				result[index].Line = line;
				result[index].Column = offsets[index] - char_out;
				result[index].LineText = str.Text.Substring(char_out, start_of_next_line - char_out).TrimEnd();

				int j = 1;
				int len = str.Text.Length;
				int num3 = offsets[index];
				while (num3 + j < len)
				{
					if (!TaskCommentHelper.n(str.Text[num3 + j]))
						break;
					j++;
				}

				result[index].Length = j;

				if (++index >= offsets.Length)
					return result;
			}

			char_out = start_of_next_line;
			line++;
		}
		return result;
	}

	public bool IsDocumentOpened(IntPtr handle)
	{
		return service.IdeServices.u1(handle);
	}

	public CodeCompletionVisualSettings GetCompletionVisuals()
	{
		return service.FontsAndColors.GetCompletionVisualSettings();
	}

	public IVsTextView OpenTextView(string path, TextRange range)
	{
		if (path == null)
		{
			// A null path only re-activates the current document.
			service.Dte.ActiveDocument?.Activate();
			return null;
		}

		return service.IdeServices.i2(path, range, true);
	}

	public ImageList ImageList
	{
		get
		{
			return service.IdeServices.GetImageList();
		}
	}

	public _Interface GetService<_Service, _Interface>()
	{
		return service.GetIdeService<_Service, _Interface>();
	}

	public void PreprocessSelection(ProjectContext document, string clean_doc_path, CppFileSession session, SourceRange selection, FileLocation location = null)
	{
		using (PreprocessorLogger.TimeOperation("Preprocessing selection"))
		{
			var linesArray = LoadSourceText(clean_doc_path);
			Tokenizer.g[] result;
			// The parsed session is released by the using block once preprocessing is done; the
			// result is then shown on the UI thread.
			using (var reference = session.GetOrParse(CppFileSession.ParseMode.Default, false))
				result = PreprocessRange(reference.Session, clean_doc_path, linesArray, selection, location, false);

			StaticHelpers.DoNothing();
			service.PostToUiThread(() => DisplayPreprocessingResult(result));
		}
	}

	/// <summary>
	/// Nothing is shown when the factory or the display it returns is null; errors are logged.
	/// </summary>
	private void DisplayPreprocessingResult(Tokenizer.g[] result)
	{
		try
		{
			var factory = yq2.k;
			if (factory != null)
			{
				var display = factory();
				if (display != null)
					display.b(result, GetCodeVisualSettings(), service);
			}
		}
		catch (Exception ex)
		{
			PreprocessorLogger.ReportException(ex, "while trying to display preprocessing result");
		}
	}

	/// <summary>
	/// A non-empty range is widened to whole lines, from the start of its first line to the start
	/// of the line after its last; otherwise the whole file is used. The callback resolves each
	/// macro name to its definition through the engine, then parses that text. Definition files are
	/// loaded once per call and kept in file_dic.
	/// </summary>
	public Tokenizer.g[] PreprocessRange(SearchSession session, string path, SourceText text, SourceRange range, FileLocation location, bool expandAll = false)
	{
		on2.h d2 = new on2.h(path, text.Text);
		var m1 = new on2();

		StaticHelpers.DoNothing();
		int start, end;

		if (range.d())
		{
			start = text.GetLineStart(range.i.Line);
			end = text.GetLineStart(range.c.Line + 1);
		}
		else
		{
			start = 0;
			end = text.Text.Length;
		}

		var sections = m1.c(d2, start, end, expandAll, true);

		Dictionary<string, KeyValuePair<SourceText, on2.h>> file_dic = new Dictionary<string, KeyValuePair<SourceText, on2.h>>();

		return m1.k(sections.ToArray(), (name, token) =>
		{
			FileLocation resolved = location;
			// A caller-supplied location replaces the path used for all later tokens in this call.
			if (resolved?.File != null)
				path = resolved.File;
			else if (token is Tokenizer.h)
				resolved = new FileLocation
				{
					File = path,
					Line = token.a
				};
			else resolved = new FileLocation();

			int offset;
			// Offsets in the session's own file come from its location mapping; other files use
			// this text's byte offset for column 0 of that line.
			if (SourceFileUtils.k2(resolved.File, session.Context.SourceFile))
				offset = session.Context.GetOffset(new ZalmeZa.SourceCoordinates(resolved.Line, 0), default(LocationMapper.MappingMode));
			else if (text != null && resolved.File != null)
				offset = text.GetByteOffset(new ZalmeZa.SourceCoordinates(resolved.Line, 0));
			else offset = 0;

			var definition = backend.Invoke<SourceFileUtils.FileLocation>(x => session.GetHandle().o(resolved.File, offset, name), ToggleState.Off);
			if (definition.a == null)
				return null;

			try
			{
				KeyValuePair<SourceText, on2.h> entry;
				if (!file_dic.TryGetValue(definition.a, out entry))
				{
					var definitionText = LoadSourceText(definition.a);
					entry = new KeyValuePair<SourceText, on2.h>(definitionText, new on2.h(definition.a, definitionText.Text));
					file_dic[definition.a] = entry;
				}
				// The definition's offset is converted against that file's text before it is made
				// a character offset.
				session.Context.TryConvertOffset(definition.a, ref definition.b, entry.Key);
				return m1.m(entry.Value, entry.Key.ToCharOffset(definition.b), name);
			}
			catch (Exception ex)
			{
				PreprocessorLogger.ReportException(ex, "while trying to parse the definition of " + name);
				return null;
			}
		});
	}

	GalleRio.CppEngine.CodeVisualSettings GetCodeVisualSettings()
	{
		try
		{
			return service.IdeServices.b.GetCodeVisualSettings();
		}
		catch (Exception ex)
		{
			// A failure gives default visual settings, so a preprocessing display can still be
			// shown.
			ProjectLogger.ReportException(ex, "while trying to query code colors");
			return default(GalleRio.CppEngine.CodeVisualSettings);
		}
	}

	internal void ScheduleSelectionPreprocess(ProjectContext document, string path, SourceRange selection, CppFileSession session)
	{
		// Only the newest request runs. If requests 5 and 6 are queued close together, request 5
		// finds the counter at 6 and does nothing.
		int requestId = Interlocked.Increment(ref preprocessRequestCounter);
		BackgroundTaskQueue.y(delegate
		{
			if (preprocessRequestCounter == requestId && !disposed)
				PreprocessSelection(document, path, session, selection, null);
		}, delegate(Exception ex)
		{
			PreprocessorLogger.ReportException(ex, "while trying to preprocess selected text");
		}, default(n6));
	}

	internal SourceFileUtils.SymbolSearchOperation SearchSymbols(MultiFileSearchOptions options, IEnumerable<GlobalSymbolSearch.SearchSpec> specs)
	{
		// Pending file changes are applied before the closed-backend check.
		service.ApplyFileChange(this, options);

		if (backend == null)
			throw new OperationCanceledException("Code database for this project has been closed");
		var searchRelation = specs.FirstOrDefault(s => s.IsSymbolKind) != null;
		var searchRegular = specs.FirstOrDefault(s => !s.IsSymbolKind) != null;

		// Specs must all be symbol-relation searches or all regular searches. An empty list takes
		// the regular branch with no targets.
		if (searchRelation && searchRegular)
			throw new InvalidOperationException("Cannot combine relation search and regular search into the same search operation");

		if (searchRelation)
			return backend.Invoke<SourceFileUtils.SymbolSearchOperation>(x => x.v3(options, specs.SelectMany(s => s.Target.d.EnsureNotNull()).ToArray()), ToggleState.Off);
		else
			return backend.Invoke<SourceFileUtils.SymbolSearchOperation>(x => x.i2(options, specs.Select(s => new SourceFileUtils.d4 { a = s.Target.c, b = s.Target.a }).ToArray()), ToggleState.Off);
	}

	internal string[] GetDependencyFiles()
	{
		return Plugin.GetReferencedProjectPaths(projectFile);
	}

	internal RdbInfoBlock GetAdvancedRdbData(ProjectContext context, string path, hx1 options, bool extended)
	{
		try
		{
			var bytes = backend.Invoke<byte[]>(x => x.j1(context, path, options, extended), ToggleState.Off);
			if (bytes == null)
				throw new Exception("Cannot fetch extended RDB data block - no further information available");

			var result = RdbInfoBlock.g(bytes);

			// When the file has multibyte characters, the function records' two offsets are
			// converted to character offsets. The dictionary is rebuilt from the converted copies,
			// keyed by f, because the conversion works on an array copy rather than on the
			// dictionary itself.
			if (result?.m != null)
			{
				var source = LoadSourceText(path);
				if (source != null && source.HasMultibyteChars)
				{
					var pending = result.m.a.Values.ToArray();
					LineOffsetUtilities.ConvertRecordsToCharOffsets<RdbInfoBlock.RdbFunctions.RdbFunctionEntry>(source.Bytes, pending, new ChunkPairAccessor());
					result.m.a.Clear();
					foreach (var val in pending)
						result.m.a[val.f] = val;
				}
			}

			return result;
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to get advanced RDB data block");
			// The error is logged and then rethrown to the caller.
			throw;
		}
	}

	public SearchTargetKind GetSymbolInfo(ProjectContext context, string path, uint id)
	{
		return backend.Invoke<SearchTargetKind>(x => x.y2(context, path, id), ToggleState.Off);
	}

	public TemplateCatalog BuildFunctionStub(ProjectContext context, string path, int first, int second, int third, int fourth)
	{
		// Pending edits are pushed first, so the stub is built from the text in the editor. A null
		// reply throws. The two stub builders below follow the same pattern.
		RefreshOpenBuffers();
		var bytes = backend.Invoke<byte[]>(x => x.d3(context, path, first, second, third, fourth), ToggleState.Off);
		if (bytes == null)
			throw new Exception("Failed to collect information required to build a function/method stub");
		return w41.d<TemplateCatalog>(bytes, 0, default(sg2.c));
	}

	public InitializerSpec BuildMethodStub(ProjectContext context, string path, int offset)
	{
		RefreshOpenBuffers();
		var bytes = backend.Invoke<byte[]>(x => x.e4(context, path, offset), ToggleState.Off);
		if (bytes == null)
			throw new Exception("Failed to collect information required to build a function/method stub");
		return w41.d<InitializerSpec>(bytes, 0, default(sg2.c));
	}

	internal mu1 BuildStubSignature(ProjectContext context, string path, int first, int second, int third, int fourth, int fifth)
	{
		RefreshOpenBuffers();
		var bytes = backend.Invoke<byte[]>(x => x.p2(context, path, first, second, third, fourth, fifth), ToggleState.Off);
		if (bytes == null)
			throw new Exception("Failed to collect information required to build a function/method stub");
		return w41.d<mu1>(bytes, 0, default(sg2.c));
	}

	public string ProjectFile
	{
		get
		{
			return projectFile;
		}
	}

	public bool IsValid
	{
		get
		{
			return isVcppBased;
		}
	}

	public EngineMessage.StatusSummary RdbSummary
	{
		get
		{
			// Unlike the other engine calls, this one passes ToggleState.On.
			return backend?.Invoke<EngineMessage.StatusSummary>(x => x.g2(), ToggleState.On);
		}
	}

	public bool IsExcludedProject
	{
		get
		{
			return service.ProjectManager.g1(projectFile);
		}
	}

	public string[] Defines
	{
		get
		{
			return this.cxxFlags?.Flags;
		}
	}

	public bool SupportsLightweightReferences
	{
		get
		{
			return settings.SupportLightweightReferenceAnalysis;
		}
	}

	public void SetFileProperty(string oldPath, string newPath)
	{
		try
		{
			if (!service.IdeServices.e1(oldPath, newPath))
				ProjectLogger.Warn("Cannot replace backend for renamed {0}. Please reopen the file.", oldPath);
		}
		catch (Exception ex)
		{
			ProjectLogger.ReportException(ex, "while trying to reinitialize the backend for a renamed file");
		}
	}

	public List<string> GetIncludePaths()
	{
		return new List<string>(extraFiles.Keys);
	}

	public bool ApplySettings(GalleRio.CppEngine.PerProjectCodeSenseSettings newSettings)
	{
		// Settings equal to the current ones return false without touching the engine; otherwise
		// indexing settings are sent again.
		if (settings.Equals(newSettings))
			return false;
		settings = newSettings;
		backend.Invoke<int>(ReapplyIndexingSettings, ToggleState.Off);
		return true;
	}

	/// <summary>
	/// Case-insensitive prefix test. With prefix "C:\inc\", "c:\INC\a.h" matches and
	/// "C:\include\a.h" does not.
	/// </summary>
	public bool IsSystemHeaderPath(string path)
	{
		if (systemDirectoryPrefixes == null || path == null)
			return false;

		foreach (var el in systemDirectoryPrefixes)
			if (path.StartsWith(el, StringComparison.InvariantCultureIgnoreCase))
				return true;
		return false;
	}

	public bool HasCompleteParse(RdbParser parser)
	{
		try
		{
			// Any failure, including a closed connection, reports the parse as incomplete.
			return backend.Invoke<bool>(x => parser.v(), ToggleState.Off);
		}
		catch
		{
			return false;
		}
	}

	public sz2 GetSymbolDetails(ProjectContext context, string path, int offset)
	{
		var bytes = backend.Invoke<byte[]>(x => x.c4(context, path, offset), ToggleState.Off);
		return w41.d<sz2>(bytes, 0, default(sg2.c));
	}

	public void RunOnBackend(re3 job)
	{
		backend.Invoke(x =>
		{
			job.e(x, MultiFileSearchOptions.Background);
		}, ToggleState.Off);
	}

	private void LogFlagsReparse(string path)
	{
		ProjectLogger.InfoFormat("Reparsing {0} due to updated flags", path);
	}

	private void LogLanguageServiceReplaced(string path)
	{
		ProjectLogger.InfoFormat("Replacing VC++ language service for {0}", path);
	}

	private void LogLanguageServiceRestored(string path)
	{
		ProjectLogger.InfoFormat("Restoring VC++ language service for {0}", path);
	}

	private int ReapplyIndexingSettings(SourceFileUtils instance)
	{
		ApplyIndexingSettings(instance);
		return 0;
	}

	/// <summary>
	/// A formatting session tied to one config file. Before each format it reloads the config text
	/// when that file's last-write time has changed.
	/// </summary>
	public class ClangFormatSession : IDisposable
	{
		public readonly string FilePath;
		private ClangIntelliSenseService service;
		private EngineConnection<RemoteTextBuffer> engine;
		private DateTime lastWriteTime;

		public byte[] FormatWithCache(string fileName, byte[] data, int offset, int length, ref int cursor, out byte[] replacements, int flags = 0)
		{
			// Lambdas cannot capture ref or out parameters, so the values pass through locals and
			// are written back in finally, which runs even when formatting throws.
			int cursorPosition = cursor;
			byte[] replacementData = null;
			try
			{
				return engine.Invoke<byte[]>(formatter =>
				{
					// A formatter that is not ready throws g92 instead of formatting.
					if (!formatter.IsReady())
						throw new g92();
					if (FilePath != null)
					{
						try
						{
							var time = File.GetLastWriteTime(FilePath);
							if (time != lastWriteTime)
							{
								lastWriteTime = time;
								formatter.SetText(service.FilterIgnoredStatements(File.ReadAllText(FilePath)));
							}
						}
						catch
						{
						}
					}
					return formatter.Format(fileName, data, offset, length, ref cursorPosition, ref replacementData, flags);
				}, ToggleState.Off);
			}
			finally
			{
				replacements = replacementData;
				cursor = cursorPosition;
			}
		}

		public void Dispose()
		{
			engine.Close();
		}

		/// <summary>
		/// The initial timestamp is recorded so that the first format does not reload the text the
		/// factory has just loaded.
		/// </summary>
		public ClangFormatSession(ClangIntelliSenseService service, EngineTransport host, string filePath, EngineTransport.ObjectFactory<RemoteTextBuffer> factory)
		{
			this.service = service;
			engine = new EngineConnection<RemoteTextBuffer>(host, factory, true);
			FilePath = filePath;
			try
			{
				if (FilePath != null)
					lastWriteTime = File.GetLastWriteTime(FilePath);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Coordinates is used when Valid; otherwise Line is used with column 0.
	/// </summary>
	public class ImmediateCompletionRequest
	{
		public string Text;
		public int Line;
		public ZalmeZa.SourceCoordinates Coordinates;
	}

	public class SymbolMatch
	{
		public SearchTargetKind Symbol;
		public SourceFileUtils.ReferenceLocation[] References;

		public string DisplayName
		{
			get
			{
				string name;
				// Falls back to Symbol.l when Symbol.e is null or empty.
				if (!string.IsNullOrEmpty(Symbol.e))
					name = Symbol.e;
				else
					name = Symbol.l;
				return RdbInfoBlock.RdbTypeInfo.g(name, null);
			}
		}

		public bool IsDefinition
		{
			get
			{
				// Only the low four bits of Symbol.c are tested; for example, 0x25 gives 5, which
				// counts as a definition.
				return ((int)Symbol.c & 15) == 5;
			}
		}
	}

	private struct OpenTextBuffer
	{
		public IVsTextLines Lines;
		public CppFileSession Session;

		public override string ToString()
		{
			return Session.ToString();
		}
	}

	/// <summary>
	/// Keeps the decoded text and the raw UTF-8 bytes together, so offsets can be converted in both
	/// directions. HasMultibyteChars compares byte and character counts: "aé" has 3 bytes and 2
	/// characters. A file with a BOM also counts, because its three extra bytes make the counts
	/// differ even for ASCII text.
	/// </summary>
	public class SourceText
	{
		public readonly string Text;
		public readonly byte[] Bytes;
		public readonly bool HasMultibyteChars;

		/// <summary>
		/// Each line's Text includes its '\n' (and any '\r'); Offset is the character index where
		/// the line starts.
		/// </summary>
		public IEnumerable<SourceLine> GetLines()
		{
			int line = 0;
			int start = 0;
			while (start < Text.Length)
			{
				int end = Text.IndexOf('\n', start);
				if (end == -1)
					end = Text.Length;
				else
					end++;
				yield return new SourceLine { Text = Text.Substring(start, end - start), Line = line, Offset = start };
				start = end;
				line++;
			}
		}

		public SourceText(string text)
		{
			Text = text;
			Bytes = Encoding.UTF8.GetBytes(text);
			HasMultibyteChars = Bytes.Length != Text.Length;
		}

		public SourceText(byte[] data)
		{
			Bytes = data;
			// The three-byte UTF-8 byte order mark is skipped when decoding but kept in Bytes.
			if (HasBom)
				Text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
			else
				Text = Encoding.UTF8.GetString(data);
			HasMultibyteChars = Bytes.Length != Text.Length;
		}

		public int ToCharOffset(int byteOffset)
		{
			// Without multibyte characters, byte and character offsets are the same.
			if (!HasMultibyteChars)
				return byteOffset;
			int[] offsets = new int[] { byteOffset };
			LineOffsetUtilities.ConvertToCharOffsets(Bytes, offsets);
			return offsets[0];
		}

		public string GetBytesAsString(int offset, int count)
		{
			// Returns null for any range outside Bytes.
			if (offset < 0 || offset >= Bytes.Length || count < 0 || offset + count > Bytes.Length)
				return null;
			return Encoding.UTF8.GetString(Bytes, offset, count);
		}

		public bool HasBom
		{
			get
			{
				return Bytes.Length >= 3 && Bytes[0] == 239 && Bytes[1] == 187 && Bytes[2] == 191;
			}
		}

		/// <summary>
		/// Counts the UTF-8 bytes before the character and adds 3 when a BOM is present. For "éx"
		/// with a BOM, character 1 gives 2 + 3 = 5. Offsets past the text are returned unchanged.
		/// </summary>
		public int ToByteOffset(int charOffset)
		{
			if (!HasMultibyteChars)
				return charOffset;
			if (charOffset <= Text.Length)
			{
				charOffset = Encoding.UTF8.GetByteCount(Text.Substring(0, charOffset));
				if (HasBom)
					charOffset += 3;
			}
			return charOffset;
		}

		public int GetLineStart(int line)
		{
			int current = 0;
			int start = 0;
			while (start < Text.Length)
			{
				int next = Text.IndexOf('\n', start);
				if (next == -1)
					next = Text.Length;
				else
					next++;
				if (line == current)
					return start;
				start = next;
				current++;
			}
			return Text.Length;
		}

		public int GetByteOffset(ZalmeZa.SourceCoordinates coords)
		{
			int offset = GetLineStart(coords.Line) + coords.CharOffset;
			return ToByteOffset(offset);
		}

		public struct SourceLine
		{
			public string Text;
			public int Line;
			public int Offset;
		}
	}

	public class FileLocation
	{
		public string File;
		public int Line;
	}

	/// <summary>
	/// Exposes the two offset fields a and c of a function record for the character-offset
	/// conversion.
	/// </summary>
	private class ChunkPairAccessor : LineOffsetUtilities.IOffsetAccessor<RdbInfoBlock.RdbFunctions.RdbFunctionEntry>
	{
		public int FieldCount
		{
			get
			{
				return 2;
			}
		}

		public int GetOffset(ref RdbInfoBlock.RdbFunctions.RdbFunctionEntry entry, int index)
		{
			if (index == 0)
				return entry.a;
			return entry.c;
		}

		public void SetOffset(ref RdbInfoBlock.RdbFunctions.RdbFunctionEntry entry, int index, int value)
		{
			if (index == 0)
			{
				entry.a = value;
				return;
			}
			entry.c = value;
		}
	}

	/// <summary>
	/// Statistics view for a remote-file-server project; it is created only when the file server
	/// exists. PropertyChanged for CachedDirectories is raised when the server reports updated
	/// directories, and for Metrics when RecomputeMetrics is called.
	/// </summary>
	private class StatisticsObject : IRemoteFSServerStatisticsObject, System.ComponentModel.INotifyPropertyChanged
	{
		private readonly CodeSenseBackend _Backend;

		public StatisticsObject(CodeSenseBackend mgr)
		{
			_Backend = mgr;
			mgr.remoteFileServer.t(_FSAccessServer_CachedDirectoriesUpdated);
		}

		private void _FSAccessServer_CachedDirectoriesUpdated(object sender, EventArgs e)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("CachedDirectories"));
		}

		public void RecomputeMetrics()
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Metrics"));
		}

		public CachedDirectorySnapshot[] CachedDirectories
		{
			get
			{
				return _Backend.remoteFileServer.o().Select(d => new CachedDirectorySnapshot
				{
					Path = d.d.b,
					LastUpdateTime = d.g,
					Files = d.d.a?.Select(f => new CachedDirectorySnapshot.CachedFileSnapsnot
					{
						Name = f.f,
						Size = (long)f.a,
						IsFolder = f.e(),
						LastUpdateTime = DateTime.FromFileTime((long)f.b)
					})?.ToArray()
				}).ToArray();
			}
		}

		public RemoteFSServerStatisticalMetric[] Metrics
		{
			get
			{
				a1 stats = _Backend.backend.Invoke<a1>(x => x.z2(), ToggleState.Off);
				// The provider's own metrics come first, followed by three counters. The engine's
				// time totals are divided by 10000 to give the msec figures in the labels.
				return (_Backend.RemoteFileSystemContext as IRemoteFSServerStatisticsProvider)?.Metrics.EnsureNotNull().Concat(new RemoteFSServerStatisticalMetric[]
				{
					new RemoteFSServerStatisticalMetric("Total cache updates", RemoteFSServerStatisticalMetric.FormatCountAndTime(_Backend.remoteFileServer.v(), _Backend.remoteFileServer.f())),
					new RemoteFSServerStatisticalMetric("Low-level download requests", string.Format("{0} ({1} msec total)", stats.b, stats.a / 10000ul)),
					new RemoteFSServerStatisticalMetric("Low-level list requests", string.Format("{0} ({1} msec total)", stats.d, stats.c / 10000ul)),
				}).ToArray();
			}
		}

		public string ProjectName
		{
			get
			{
				return Path.GetFileName(_Backend.projectFile);
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
	}
}
