/*
 * Wraps a native C++ analysis engine and its source and event stores behind path-, handle- and
 * position-based calls. Most query methods share one pattern: open a unit for a FileHandle,
 * optionally open its include graph with numeric access flags, make one native call, and release
 * each native object through ReleaseGuard or NativeObjectReleaser. Translation-unit lookup tries a
 * direct engine hit, then a hint path or the session's inputFileCache (filled by CacheMapping and
 * keyed by inputFileCacheKey), and otherwise starts a TranslationUnitLocator. Parsing goes through
 * EventRelay.RunParse, which raises MessageReceived before the parse starts and returns a tracker
 * wrapped in TranslationUnitResult. Dispose releases the stores and the engine and sets engine to
 * null, and RefreshUnit is the only method that checks for that.
 */
using MeldeTia.Tools;

/// <summary>
/// Inherits DisposableBase; Dispose below releases the objects taken from the engine before the
/// engine itself.
/// </summary>
public class CppSession : DisposableBase {
	public const string Language = "cpp";
	protected NativeEngine engine;
	protected CppSession.EventRelay eventRelay;
	protected NativeSourceStore sourceManager;
	private bool verbose;
	/// <summary>
	/// The unit whose lookups currently fill inputFileCache. FindTranslationUnit reads the cache
	/// only when the request's LastActiveUnit equals this key, and CacheMapping sets key and entry
	/// together under the same lock.
	/// </summary>
	private FileHandle inputFileCacheKey;
	/// <summary>
	/// An int rather than a bool so that Shutdown can swap it atomically with Interlocked.Exchange.
	/// 0 means not yet requested and 1 means requested.
	/// </summary>
	private int shutdownRequested;
	/// <summary>
	/// Set to true by CreateCache and never cleared in this class. While it is set, OpenReader
	/// replaces its computed access flags with 257.
	/// </summary>
	private bool forceRecheck;
	/// <summary>
	/// Set by Configure and exposed as AutoUpdate. When true, FindTranslationUnit passes a
	/// confirmed cached unit through RefreshUnit before returning it.
	/// </summary>
	private bool allowRecentPreambles = true;
	/// <summary>
	/// Maps a looked-up file path to the unit found to include it. Keys compare case-insensitively
	/// with the invariant culture, so "A.h" and "a.h" share one entry. Every access locks the
	/// dictionary itself.
	/// </summary>
	private System.Collections.Generic.Dictionary<string, FileHandle> inputFileCache = new System.Collections.Generic.Dictionary<string, FileHandle>(System.StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// Any string containing "://" counts as a URL. For null, the null-conditional call and "??
	/// false" yield false instead of throwing.
	/// </summary>
	public static bool IsUrl(string path) {
		return path?.Contains("://") ?? false;
	}

	public static bool PathEquals(string path1, string path2) {
		if (path1 == null || path2 == null) {
			return path1 == path2;
		}

		bool isUrl1 = IsUrl(path1);
		bool isUrl2 = IsUrl(path2);
		if (isUrl1 != isUrl2) {
			return false;
		}

		if (isUrl1) {
			return path1 == path2;
		}

		return NativePath.IsSamePath(path1, path2);
	}

	/// <summary>
	/// Returns null instead of a guard for a null instance, so callers test the guard against null.
	/// A using block over a null guard skips Dispose.
	/// </summary>
	internal static CppSession.ReleaseGuard<_Type> Guard<_Type>(_Type instance) where _Type : class {
		if (instance == null) {
			return null;
		}

		return new CppSession.ReleaseGuard<_Type>(instance);
	}

	/// <summary>
	/// Subscriptions are stored on the relay's ProgressReported event. Handlers fire once before
	/// each parse and once with a Critical message when the session is disposed.
	/// </summary>
	public event System.Action<DiagnosticMessage> MessageReceived {
		add {
			this.eventRelay.ProgressReported += value;
		}

		remove {
			this.eventRelay.ProgressReported -= value;
		}
	}

	/// <summary>
	/// A cache directory starting with "pack:" skips all disk work. Otherwise the directory is
	/// created if it is absent.
	/// </summary>
	internal CppSession(EngineFactory factory, string mainContentsCacheDirectory, string[] sysIncludeFolders, string[] userIncludeFolders, string preamble, bool enableHelperMode) {
		if (!mainContentsCacheDirectory.StartsWith("pack:")) {
			if (!System.IO.Directory.Exists(mainContentsCacheDirectory)) {
				System.IO.Directory.CreateDirectory(mainContentsCacheDirectory);
			}

			string path = System.IO.Path.Combine(mainContentsCacheDirectory, "PreambleTimestamp.txt");
			// The marker file is written only when it is missing, so an existing one is never
			// rewritten and keeps the time of its first write.
			if (!System.IO.File.Exists(path)) {
				System.IO.File.WriteAllText(path, "This file tracks when the project was created. All source files modified within the last day AND after this file's timestamp will be considered recently changed and cached using preambles.");
			}
		}

		// Null include-folder arrays are passed with a count of 0 rather than rejected.
		this.engine = factory.n(mainContentsCacheDirectory, (sysIncludeFolders == null) ? 0 : sysIncludeFolders.Length, sysIncludeFolders, (userIncludeFolders == null) ? 0 : userIncludeFolders.Length, userIncludeFolders, preamble);
		// Helper mode is applied right after creation, before the source store and event store are
		// taken from the engine.
		if (enableHelperMode) {
			this.engine.n(1);
		}

		// sourceManager and eventRelay both hold objects obtained from the engine, which is why
		// Dispose releases them before the engine.
		this.sourceManager = this.engine.o;
		this.eventRelay = new CppSession.EventRelay(this.engine.l1);
	}

	public int Version {
		get {
			return this.engine.h1;
		}
	}

	internal bool Verbose {
		get {
			return this.verbose;
		}

		private set {
			this.verbose = value;
		}
	}

	/// <summary>
	/// allowRecentPreambles is stored before the engine call and Verbose after it. Both stay in
	/// effect for all later lookups.
	/// </summary>
	public void Configure(CompilerOptions cond, bool allowRecentPreambles = true, bool verbose = false) {
		this.allowRecentPreambles = allowRecentPreambles;
		this.engine.b1(ref cond);
		this.Verbose = verbose;
	}

	/// <summary>
	/// Passes the handle's ID, path and g value. Callers wrap the result in Guard, which treats
	/// null as "no unit" and releases a non-null one.
	/// </summary>
	protected UnitHandle OpenUnit(FileHandle info) {
		return this.engine.d_2(info.Id, info.Path, info.g);
	}

	/// <summary>
	/// URLs and rooted paths pass through unchanged, and only relative paths are resolved against
	/// the current directory. For example, "src\a.cpp" with current directory C:\p becomes
	/// C:\p\src\a.cpp. A null path throws at Contains.
	/// </summary>
	public static string NormalizePath(string path) {
		if (path.Contains("://")) {
			return path;
		}

		if (System.IO.Path.IsPathRooted(path)) {
			return path;
		}

		return System.IO.Path.GetFullPath(path);
	}

	/// <summary>
	/// Lookup order: an exact engine hit, then the caller's hint path (tu.Context), or else the
	/// per-dependency cache. A cached or hinted unit is trusted only if its include graph still
	/// contains the file. Otherwise the lookup falls through to an asynchronous full search.
	/// </summary>
	public TranslationUnitLocator FindTranslationUnit(LookupRequest tu) {
		// Stays default unless the hint or the cache supplies a unit. Its IsValid decides below
		// whether a recheck happens at all.
		FileHandle cachedFile = default(FileHandle);
		if (this.Verbose) {
			this.Log("Preparing TU lookup for " + tu.FilePath + "...");
		}

		string fixedCase;
		// A nonzero ID means the engine resolves the path itself. The file is then returned at
		// once with true as the locator's second argument, and no cache is consulted. An empty
		// corrected-case string becomes null through NullIfEmpty.
		uint fileId = this.engine.p(tu.FilePath, tu.MayBeSourceFile, out fixedCase);
		if (fileId != 0) {
			if (this.Verbose) {
				this.Log(System.String.Format("Found {0} among sources (ID={1})", tu.FilePath, fileId));
			}

			return new TranslationUnitLocator(new FileHandle(tu.FilePath, fileId, DataExtensions.NullIfEmpty(fixedCase)), true);
		}

		// The hint takes precedence: when Context is set, the cache is never read, even if the
		// engine does not know the hint path.
		if (!string.IsNullOrEmpty(tu.Context)) {
			fileId = this.engine.p(tu.Context, false, out fixedCase);
			if (fileId != 0) {
				cachedFile = new FileHandle(tu.Context, fileId, DataExtensions.NullIfEmpty(fixedCase));
			}
		}
		else if (tu.UseCache) {
			// The cache is read only when it was filled for the same active unit the caller names.
			// Otherwise cachedFile stays invalid and the full search runs.
			lock (this.inputFileCache) {
				if (this.inputFileCacheKey.Equals(tu.LastActiveUnit)) {
					this.inputFileCache.TryGetValue(tu.FilePath, out cachedFile);
				}
			}
		}

		if (cachedFile.IsValid) {
			if (this.Verbose) {
				this.Log(System.String.Format("Found {0}=>{1} mapping in cache. Rechecking...", tu.FilePath, cachedFile));
			}

			// The recheck opens the candidate unit with a null third argument, whereas OpenUnit
			// passes the handle's g value.
			using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.engine.d_2(cachedFile.Id, cachedFile.Path, null))) {
				if (unit != null) {
					// Any exception during the recheck is swallowed, so a failure here behaves
					// like a null unit or graph and falls through to the full search.
					try {
						// 1 or 4 picks the graph access mode from tu.LoadPchData; the same values are
						// used in CheckInclusion.
						using (CppSession.ReleaseGuard<IncludeGraphHandle> graph = Guard(unit.Value.r((AccessFlags2)(tu.LoadPchData ? 1 : 4), 0, null))) {
							if (graph != null) {
								// A hit confirms the mapping. It is returned with false as the
								// locator's second argument, unlike a direct engine hit.
								if (graph.Value.l(tu.FilePath)) {
									if (this.Verbose) {
										this.Log(System.String.Format("{0} includes {1}. Performing full lookup...", cachedFile, tu.FilePath));
									}

									if (this.allowRecentPreambles) {
										cachedFile = this.RefreshUnit(tu.FilePath, cachedFile, null);
									}

									return new TranslationUnitLocator(cachedFile, false);
								}

								if (this.Verbose) {
									this.Log(System.String.Format("{0} does not include {1}. Performing full lookup...", cachedFile, tu.FilePath));
								}

								// The stale mapping is removed so that the next lookup of this
								// path does not recheck the same unit.
								lock (this.inputFileCache) {
									this.inputFileCache.Remove(tu.FilePath);
								}
							}
						}
					}
					catch {
					}
				}
			}
		}

		if (this.Verbose) {
			this.Log("Starting full TU lookup...");
		}

		// The full search gets the session and the whole request. Start receives tu.Synchronous,
		// and the locator is returned right after Start.
		TranslationUnitLocator locator = new TranslationUnitLocator(this, tu);
		locator.Start(tu.Synchronous);
		return locator;
	}

	public event System.Action<string> LogMessage;

	/// <summary>
	/// Does nothing without subscribers. All of the class's verbose tracing goes through here.
	/// </summary>
	public void Log(string msg) {
		this.LogMessage?.Invoke(msg);
	}

	/// <summary>
	/// Each filter string becomes a FileFilter. A trailing "*" makes it a prefix match on an
	/// entry's h value, and otherwise it is an exact match. An entry's k value is collected when
	/// any filter matches, so an empty filter array yields an empty result.
	/// </summary>
	public string[] GetIncludeFiles(FileHandle fid, string path, string[] origFilters) {
		System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
		CppSession.FileFilter[] filters = DataExtensions.ArraySelect(origFilters, (string f) => new CppSession.FileFilter(f));
		foreach (Document2.EntityEntry entry in Document2.y(this.GetDependencyData(fid, path, DependencyFlags.i, true)).a.Values) {
			if (System.Linq.Enumerable.Any(filters, (CppSession.FileFilter filter) => filter.Matches(entry))) {
				list.Add(entry.k);
			}
		}

		return list.ToArray();
	}

	internal bool IsCurrent(IncludeGraphHandle consumer) {
		return consumer.g_2(this.engine);
	}

	public void Reset() {
		this.engine.i();
	}

	/// <summary>
	/// Normalizes first, so the returned handle carries an absolute path. Null defines are sent
	/// with count 0. RefreshUnit calls the same engine method with true, a known ID and a consumer
	/// path in the last three slots, where this call passes false, 0 and null.
	/// </summary>
	public FileHandle RegisterFile(string file, string[] defines = null) {
		file = NormalizePath(file);
		uint id = this.engine.j1(file, (defines == null) ? 0 : defines.Length, defines, false, 0u, null);
		return new FileHandle(file, id, null);
	}

	/// <summary>
	/// Each buffer is passed with its full Length, so all three arrays must be non-null.
	/// </summary>
	public CacheStatistics Compile(CppSession.CompilationBuffers buffers) {
		CacheStatistics result;
		this.engine.i1(buffers.Contents, buffers.Contents.Length, buffers.Metadata, buffers.Metadata.Length, buffers.Symbols, buffers.Symbols.Length, out result);
		return result;
	}

	public void RemoveFile(string filePath) {
		filePath = NormalizePath(filePath);
		this.engine.k(filePath);
	}

	public void SetContents(string path, string content) {
		path = NormalizePath(path);
		// GetBytes adds no byte order mark, and the engine gets the byte count, not the character
		// count. For example, "é" is one char but two bytes.
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
		this.engine.s(path, bytes, bytes.Length);
	}

	/// <summary>
	/// Any exception from the engine is swallowed, so the caller cannot tell whether the storage
	/// mode changed.
	/// </summary>
	public void SetFileType(string path, bool useMemory = true) {
		path = NormalizePath(path);
		try {
			this.engine.l(path, useMemory ? NativeFileStorage.Memory : NativeFileStorage.Disk);
		}
		catch {
		}
	}

	public void Clear() {
		this.engine.c_2();
	}

	public void SetMacro(string fileName, int count, string displayName) {
		this.engine.e_2(fileName, count, displayName);
	}

	public CompletionSession ResolveSymbol(FileHandle key, string file, int line, int column, int detail, string qualifiedSymbol = null) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(key))) {
			if (unit == null) {
				return null;
			}

			using (CppSession.ReleaseGuard<IPositionQueryResult> query = Guard(unit.Value.f_2(file, line + 1, column + 1, (CompletionFlags)detail, null, null, 0, qualifiedSymbol))) {
				if (query == null) {
					return null;
				}

				int count, tokenBytes, lineBytes;
				// The query first reports its item count and the byte sizes of its two buffers,
				// and the arrays are sized from those sizes before the copy.
				query.Value.g_2(out count, out tokenBytes, out lineBytes);
				byte[] tokens = new byte[tokenBytes];
				byte[] lines = new byte[lineBytes];
				// With no token bytes the copy is skipped and available is 0, which forces count
				// to 0 on the next line.
				int available = (tokenBytes == 0) ? 0 : query.Value.e_2(tokens, tokenBytes, lines, lineBytes);
				// count is clamped to what was actually copied. For example, 10 reported and 7
				// copied gives 7.
				count = System.Math.Min(count, available);
				CompletionContextInfo context = default(CompletionContextInfo);
				query.Value.c_2(out context.b, out context.d, out context.c, out context.a);
				CompletionMetadata metadata;
				query.Value.a_2(out metadata);
				return new CompletionSession(count, tokens, lines, context, metadata, key);
			}
		}
	}

	/// <summary>
	/// A null array skips the engine call altogether. SetForcedIncludes instead sends an empty list
	/// for null.
	/// </summary>
	public void SetSearchPaths(bool isMainFile, string[] paths, bool aggresive) {
		if (paths != null) {
			this.engine.x(isMainFile, paths, paths.Length, aggresive);
		}
	}

	/// <summary>
	/// Null becomes an empty array, so null sends an empty list to the engine instead of skipping
	/// the call.
	/// </summary>
	public void SetForcedIncludes(string[] paths) {
		if (paths == null) {
			paths = new string[0];
		}

		this.engine.t(0, paths, paths.Length);
	}

	/// <summary>
	/// The three lists go to option types 0, 1 and 2, in that order, through SetOptionList.
	/// </summary>
	public void SetFileOptions(string[] definesFiles, string[] inputFilesFiles, string[] subroutinesAndLabelsFiles) {
		this.SetOptionList(0, definesFiles);
		this.SetOptionList(1, inputFilesFiles);
		this.SetOptionList(2, subroutinesAndLabelsFiles);
	}

	/// <summary>
	/// Each item keeps only the text after its last ':', and items without a colon stay as they
	/// are. For example, "cfg:defs.h" becomes "defs.h" and "a:b:c" becomes "c". The caller's array
	/// is changed in place, and type is cast to NativeOptionList without a range check.
	/// </summary>
	public void SetOptionList(int type, string[] items) {
		if (items == null) {
			items = new string[0];
		}

		for (int i = 0; i < items.Length; i++) {
			int separator = items[i].LastIndexOf(':');
			if (separator != -1) {
				items[i] = items[i].Substring(separator + 1);
			}
		}

		this.engine.f_2((NativeOptionList)type, items, items.Length);
	}

	public int GetStatus() {
		return this.engine.z();
	}

	/// <summary>
	/// Uses the same one-based shift as ResolveSymbol. prefix, sourceContents and prefixBytes fill
	/// the slots that ResolveSymbol passes as null, null and 0.
	/// </summary>
	public TooltipData GetCompletions(FileHandle consumer, string file, int line, int column, int detail, string prefix, int prefixBytes, string exportSymbolName = null, string sourceContents = null) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return null;
			}

			using (CppSession.ReleaseGuard<IPositionQueryResult> query = Guard(unit.Value.f_2(file, line + 1, column + 1, (CompletionFlags)detail, prefix, sourceContents, prefixBytes, exportSymbolName))) {
				if (query == null) {
					return null;
				}

				TooltipData tooltip = new TooltipData();
				tooltip.e = query.Value.h(-1, this.engine, out tooltip.b, out tooltip.a, out tooltip.d, out tooltip.g, out tooltip.c, out tooltip.f);
				// The tooltip's text comes in the result's line buffer, as for SymbolQuery.
				int count, tokenBytes, lineBytes;
				query.Value.g_2(out count, out tokenBytes, out lineBytes);
				// Text is read only when the result has line bytes, and a copy that returns 0
				// leaves Lines unset. NUL padding at the end is trimmed and CRs are removed before
				// the split, so "a\r\nb\0" yields "a" and "b".
				if (lineBytes > 0) {
					byte[] tokens = new byte[tokenBytes], text = new byte[lineBytes];
					if (query.Value.e_2(tokens, tokenBytes, text, lineBytes) > 0)
						tooltip.Lines = System.Text.Encoding.UTF8.GetString(text).TrimEnd('\0').Replace("\r", "").Split('\n');
				}
				return tooltip;
			}
		}
	}

	/// <summary>
	/// Opens the graph with Write access and no labels. An empty result becomes null, so callers
	/// get null for a missing unit, a missing graph and no data alike.
	/// </summary>
	public byte[] GetDependencyData(FileHandle sources, string filter, DependencyFlags options, bool catchExceptions = true) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(sources))) {
			if (unit == null) {
				return null;
			}

			using (CppSession.ReleaseGuard<IncludeGraphHandle> graph = Guard(unit.Value.r(AccessFlags2.Write, 0, null))) {
				if (graph == null) {
					return null;
				}

				return DataExtensions.NullIfEmpty(graph.Value.f_2(filter, options, catchExceptions));
			}
		}
	}

	/// <summary>
	/// labels goes to the graph with its Length, so it must not be null.
	/// </summary>
	public byte[] GetPreprocessed(FileHandle consumerId, string symbol, string[] labels) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumerId))) {
			if (unit == null) {
				return null;
			}

			using (CppSession.ReleaseGuard<IncludeGraphHandle> graph = Guard(unit.Value.r(AccessFlags2.Read, labels.Length, labels))) {
				if (graph == null) {
					return null;
				}

				return DataExtensions.NullIfEmpty(graph.Value.k());
			}
		}
	}

	/// <summary>
	/// A missing unit or query yields a default range with both strings null. The SymbolRange flag
	/// is added to the caller's detail before the query.
	/// </summary>
	public CppSession.SymbolRange GetRange(FileHandle id, string fileName, int line, int column, int detail, string qualifiedSymbol, string diskPath) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(id))) {
			if (unit == null) {
				return default(CppSession.SymbolRange);
			}

			// CompletionFlags.SymbolRange is always added to the caller's detail flags for range
			// queries.
			using (CppSession.ReleaseGuard<IPositionQueryResult> query = Guard(unit.Value.f_2(fileName, line + 1, column + 1, (CompletionFlags)detail | CompletionFlags.SymbolRange, qualifiedSymbol, null, 0, diskPath))) {
				if (query == null) {
					return default(CppSession.SymbolRange);
				}

				CppSession.SymbolRange range = default(CppSession.SymbolRange);
				// The query writes End first and Begin second.
				query.Value.b_2(out range.End, out range.Begin);
				return range;
			}
		}
	}

	/// <summary>
	/// Order matters here. Listeners first get a Critical message, then an engine call is made, the
	/// source store is released, the relay releases the event store, and the engine is released
	/// last. engine and sourceManager end up null, so later calls through them throw
	/// NullReferenceException, except RefreshUnit, which checks for this.
	/// </summary>
	public override void Dispose() {
		this.eventRelay.ReportCompleted();
		this.engine.r();
		NativeObjectReleaser.Release(this.sourceManager, true);
		this.sourceManager = null;
		this.eventRelay.Dispose();
		NativeObjectReleaser.Release(this.engine, true);
		this.engine = null;
		base.Dispose();
	}

	public void SetMacros(string[] ignoreAtFront, string[] ignoreAsLast) {
		// Null arrays are sent with count 0.
		this.engine.d1((ignoreAtFront == null) ? 0 : ignoreAtFront.Length, ignoreAtFront, (ignoreAsLast == null) ? 0 : ignoreAsLast.Length, ignoreAsLast);
	}

	/// <summary>
	/// Returns false without opening a unit when the engine does not resolve the path. The unit is
	/// released in finally even if the update throws. Null lines are passed as false with count 0,
	/// and an empty array is passed as true with count 0, so the two stay distinct.
	/// </summary>
	public bool SetFileDependencies(string visibleFilePath, string[] lines) {
		string fixedCase;
		uint fileId = this.engine.p(visibleFilePath, true, out fixedCase);
		if (fileId == 0) {
			return false;
		}

		UnitHandle unit = this.engine.d_2(fileId, visibleFilePath, null);
		try {
			unit.a_2(lines != null, (lines == null) ? 0 : lines.Length, lines);
		}
		finally {
			NativeObjectReleaser.Release(unit, true);
		}

		return true;
	}

	/// <summary>
	/// Opens the unit with the same three arguments as OpenUnit. A missing unit is a silent no-op.
	/// </summary>
	public void Invalidate(FileHandle id) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.engine.d_2(id.Id, id.Path, id.g))) {
			if (unit == null) {
				return;
			}

			unit.Value.t();
		}
	}

	/// <summary>
	/// An unknown path returns a default, invalid handle. This lookup passes true as the second
	/// argument, as SetFileDependencies does, while the hint lookup in FindTranslationUnit passes
	/// false.
	/// </summary>
	public FileHandle GetFileHandle(string filePath) {
		string fixedCase;
		uint fileId = this.engine.p(filePath, true, out fixedCase);
		if (fileId == 0) {
			return default(FileHandle);
		}

		return new FileHandle(filePath, fileId, DataExtensions.NullIfEmpty(fixedCase));
	}

	/// <summary>
	/// The unit joins its entries with '|' and the result is split on that same character.
	/// independentTokenSeparator is passed through unchanged. A null string from the unit gives
	/// null.
	/// </summary>
	public string[] GetEntries(FileHandle consumerId, char independentTokenSeparator) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumerId))) {
			if (unit == null) {
				return null;
			}

			return unit.Value.o('|', independentTokenSeparator)?.Split('|');
		}
	}

	/// <summary>
	/// Setting the unit flag is best-effort. Errors while opening or flagging are swallowed, and
	/// the unit is released in finally. The engine's content update runs afterwards in every case,
	/// even when no unit exists.
	/// </summary>
	public void MarkChanged(FileHandle id, string content, bool useContentForPreambles) {
		UnitHandle unit = null;
		try {
			unit = this.OpenUnit(id);
			if (unit != null) {
				unit.h(true);
			}
		}
		catch {
		}
		finally {
			if (unit != null) {
				NativeObjectReleaser.Release(unit, true);
			}
		}

		this.engine.a_2(id.Id, content);
	}

	/// <summary>
	/// Unlike MarkChanged, a missing unit returns early without sending the content, and exceptions
	/// are not caught.
	/// </summary>
	public void ClearChanged(FileHandle id, string content) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(id))) {
			if (unit == null) {
				return;
			}

			unit.Value.h(false);
		}

		this.engine.a_2(id.Id, content);
	}

	/// <summary>
	/// Base access is 2 for the main file and 6 otherwise, and Append is added unless options
	/// contain DependencyFlags.n. For example, a non-main file without n gets 6 | Append.
	/// ForceRecheck overrides all of this with 257.
	/// </summary>
	public DependencyReader OpenReader(FileHandle consumers, bool isMainFile, DependencyFlags options) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumers))) {
			if (unit == null) {
				return null;
			}

			AccessFlags2 flags = (AccessFlags2)(isMainFile ? 2 : 6);
			if ((options & DependencyFlags.n) == 0) {
				flags |= AccessFlags2.Append;
			}

			if (this.ForceRecheck) {
				flags = (AccessFlags2)257;
			}

			// The graph is not guarded here because it goes to the returned DependencyReader. The
			// unit is still released when the using block ends.
			IncludeGraphHandle consumer = unit.Value.r(flags, 0, null);
			if (consumer == null) {
				return null;
			}

			return new DependencyReader(this, consumer, options);
		}
	}

	/// <summary>
	/// providers may be null, in which case its length is sent as 0.
	/// </summary>
	public byte[] GetRawContents(FileHandle consumerId, string filters, string[] providers) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumerId))) {
			if (unit == null) {
				return null;
			}

			return DataExtensions.NullIfEmpty(unit.Value.c_2(filters, providers, providers?.Length ?? 0));
		}
	}

	/// <summary>
	/// Flags start at CompletionFlags.b and gain l for postfix and r for pruning. The query guard
	/// releases the native query when this method returns, after SymbolQuery's constructor has run.
	/// A missing unit or query gives a default SymbolQuery.
	/// </summary>
	public SymbolQuery CreateSymbolQuery(FileHandle id, string file, int line, int column, bool isPostFix, bool prune, string qualifiedSymbol = null) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(id))) {
			if (unit == null) {
				return default(SymbolQuery);
			}

			CompletionFlags flags = CompletionFlags.b;
			if (isPostFix) {
				flags |= CompletionFlags.l;
			}

			if (prune) {
				flags |= CompletionFlags.r;
			}

			using (CppSession.ReleaseGuard<IPositionQueryResult> query = Guard(unit.Value.f_2(file, line + 1, column + 1, flags, null, null, 0, qualifiedSymbol))) {
				if (query == null) {
					return default(SymbolQuery);
				}

				return new SymbolQuery(query.Value, this.engine);
			}
		}
	}

	/// <summary>
	/// Reuses the graph held in satelliteCache.p when there is one and leaves its release to that
	/// cache. Otherwise it opens its own Write graph and releases it in finally. A negative
	/// useLineFilter, including the default -1, is replaced by line.
	/// </summary>
	public global::SymbolInfo[] FindReferences(FileHandle consumer, string file, int line, string contents, int options, DependencyReader satelliteCache = null, int useLineFilter = -1) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return null;
			}

			IncludeGraphHandle graph = satelliteCache?.p;
			bool ownsGraph = false;
			if (graph == null) {
				graph = unit.Value.r(AccessFlags2.Write, 0, null);
				ownsGraph = true;
			}

			try {
				if (graph == null) {
					return null;
				}

				if (useLineFilter < 0) {
					useLineFilter = line;
				}

				return graph.j(file, line, contents, (ReferenceFilter)options, unit.Value, useLineFilter, this.engine);
			}
			finally {
				if (ownsGraph && graph != null) {
					NativeObjectReleaser.Release(graph, true);
				}
			}
		}
	}

	/// <summary>
	/// Access is Write, or 12 when requestStructInNamespace is set. The reader built on the new
	/// graph is disposed after CollectReferences returns.
	/// </summary>
	public CppSession.DependencyData FindSymbolLocations(FileHandle consumer, string file, global::SymbolInfo cursor, bool isMainFile, int futureProofingControl, bool requestStructInNamespace = false) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return null;
			}

			AccessFlags2 flags = AccessFlags2.Write;
			if (requestStructInNamespace) {
				flags = (AccessFlags2)12;
			}

			using (DependencyReader reader = new DependencyReader(this, unit.Value.r(flags, 0, null), DependencyFlags.m)) {
				return reader.CollectReferences(cursor, file, isMainFile, futureProofingControl);
			}
		}
	}

	public SearchUpdate GetStatistics() {
		return this.engine.u();
	}

	internal void Prepare() {
		this.engine.h();
	}

	public bool HasOption(int id) {
		return this.engine.v(id);
	}

	public FileHandle[] GetFileHandles(string fileName, bool absolutePath) {
		return DataExtensions.ArraySelect(this.GetFileEntries(fileName, absolutePath), (System.Collections.Generic.KeyValuePair<FileHandle, ReadOptions2> p) => p.Key);
	}

	/// <summary>
	/// Copies each native entry into a managed handle with a null third value, then releases the
	/// native list in finally, even if GetEntry throws. A null list from the engine yields null,
	/// not an empty array.
	/// </summary>
	public System.Collections.Generic.KeyValuePair<FileHandle, ReadOptions2>[] GetFileEntries(string fileName, bool absolutePath = false) {
		IFileTableEntries entries = this.engine.g1(fileName, absolutePath);
		if (entries == null) {
			return null;
		}

		try {
			int count = entries.Count;
			System.Collections.Generic.KeyValuePair<FileHandle, ReadOptions2>[] result = new System.Collections.Generic.KeyValuePair<FileHandle, ReadOptions2>[count];
			for (int i = 0; i < count; i++) {
				string path;
				uint id;
				ReadOptions2 value;
				entries.GetEntry(i, out path, out id, out value);
				result[i] = new System.Collections.Generic.KeyValuePair<FileHandle, ReadOptions2>(new FileHandle(path, id, null), value);
			}

			return result;
		}
		finally {
			NativeObjectReleaser.Release(entries, true);
		}
	}

	public SessionInfo GetInfo() {
		SessionInfo info;
		this.engine.b_2(out info);
		return info;
	}

	/// <summary>
	/// Opens the graph with access 1 when PCH data should load and 12 otherwise. The unit is opened
	/// with a null third argument, as in FindTranslationUnit's recheck.
	/// </summary>
	internal CppEngine.InclusionCheckResult CheckInclusion(FileHandle consumerId, string filePath, bool loadPchData) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.engine.d_2(consumerId.Id, consumerId.Path, null))) {
			if (unit == null) {
				return CppEngine.InclusionCheckResult.DoesNotContainFile;
			}

			using (CppSession.ReleaseGuard<IncludeGraphHandle> graph = Guard(unit.Value.r((AccessFlags2)(loadPchData ? 1 : 12), 0, null))) {
				if (graph == null) {
					return CppEngine.InclusionCheckResult.DependencyDataUnavailable;
				}

				// Unit and graph failures map to their own results above.
				return graph.Value.l(filePath) ? CppEngine.InclusionCheckResult.ContainsFile : CppEngine.InclusionCheckResult.DoesNotContainFile;
			}
		}
	}

	/// <summary>
	/// Chooses the known ID to send to the engine. With a valid consumer whose g value resolves,
	/// the consumer is replaced by a handle whose path is that g value and whose third value is
	/// null, and that ID is used. Errors during this re-resolution are swallowed and the original
	/// consumer is kept. Without a consumer, the alternate preamble path is looked up, and
	/// otherwise 0 is sent.
	/// </summary>
	public FileHandle RefreshUnit(string filePath, FileHandle consumerId = default(FileHandle), string altFilePathForPreambleCheck = null) {
		// The one engine null check in the class, so a call after Dispose returns an invalid
		// handle instead of throwing.
		if (this.engine == null) {
			return default(FileHandle);
		}

		string fixedCase;
		uint knownFileId;
		if (consumerId.IsValid) {
			if (consumerId.g != null) {
				try {
					knownFileId = this.engine.p(consumerId.g, false, out fixedCase);
					if (knownFileId != 0) {
						consumerId = new FileHandle(consumerId.g, knownFileId, null);
					}
				}
				catch {
				}
			}

			knownFileId = consumerId.Id;
		}
		else if (!string.IsNullOrEmpty(altFilePathForPreambleCheck)) {
			knownFileId = this.engine.p(altFilePathForPreambleCheck, false, out fixedCase);
		}
		else {
			knownFileId = 0u;
		}

		uint id = this.engine.j1(filePath, 0, null, true, knownFileId, consumerId.Path);
		return new FileHandle(filePath, id, consumerId.Path);
	}

	/// <summary>
	/// Entry and key are written under one lock. The key applies to every entry in the dictionary,
	/// so after a call with a new dependencies handle, all earlier entries are read under that new
	/// key.
	/// </summary>
	internal void CacheMapping(string filePath, FileHandle fileId, FileHandle dependencies) {
		lock (this.inputFileCache) {
			this.inputFileCache[filePath] = fileId;
			this.inputFileCacheKey = dependencies;
		}
	}

	/// <summary>
	/// Interlocked.Exchange returns the previous value, so only the first call from any thread
	/// reaches the engine, and later or concurrent calls return at once.
	/// </summary>
	public void Shutdown() {
		if (System.Threading.Interlocked.Exchange(ref this.shutdownRequested, 1) != 0) {
			return;
		}

		this.engine.j();
	}

	/// <summary>
	/// mainFile is assigned before any early return, so the out parameter is always set. A null
	/// iterator or file result yields null, not an empty array. The file result is released in
	/// finally, and each kind arrives as uint and is cast through int to SymbolKind.
	/// </summary>
	internal static CppSession.SymbolInfo[] ReadSymbols(IParsedFileSet tuIterator, int index, out bool mainFile) {
		IFileParseResult fileResult = null;
		System.Collections.Generic.List<CppSession.SymbolInfo> list = new System.Collections.Generic.List<CppSession.SymbolInfo>();
		try {
			mainFile = tuIterator != null ? tuIterator.IncludesMainFile : false;
			if (tuIterator == null) {
				return null;
			}

			fileResult = tuIterator.GetFileResult(index);
			if (fileResult == null) {
				return null;
			}

			for (int i = 0, count = fileResult.b_2; i < count; i++) {
				CppSession.SymbolInfo symbol = default(CppSession.SymbolInfo);
				uint kind;
				fileResult.a_2(i, out symbol.Name, out symbol.Line, out symbol.AlternateName, out symbol.Flags, out kind);
				symbol.Kind = (SymbolKind)(int)kind;
				list.Add(symbol);
			}

			return list.ToArray();
		}
		finally {
			if (fileResult != null) {
				NativeObjectReleaser.Release(fileResult, true);
			}
		}
	}

	/// <summary>
	/// Builds one entry per binding. SelectPath picks the path and adjusts the entry's category
	/// bits through ref. A null tracker returns null. Otherwise the result gets the number of
	/// bindings, which GetIncludeIds later passes to the file set.
	/// </summary>
	public CppSession.TranslationUnitResult ParseFiles(ActivityState options, CppSession.SymbolBinding[] filesInVirtualDir, DiagnosticMessage updatedParams) {
		ParseFileEntry[] entries = new ParseFileEntry[filesInVirtualDir.Length];
		for (int i = 0; i < filesInVirtualDir.Length; i++) {
			entries[i].Kind = filesInVirtualDir[i].Flags;
			entries[i].Path = SelectPath(filesInVirtualDir[i].Source, ref entries[i].Kind);
		}

		// The file set comes from the source store and is handed to RunParse, which raises
		// MessageReceived with updatedParams before the parse starts.
		IParsedFileSet fileSet = this.sourceManager.c_2(entries, entries.Length);
		IParseTracker tracker = this.eventRelay.RunParse(options, fileSet, updatedParams);
		if (tracker == null) {
			return null;
		}

		return new CppSession.TranslationUnitResult(this, tracker, fileSet, filesInVirtualDir.Length);
	}

	/// <summary>
	/// Creates an in-memory source and returns it through unit, which stays with the caller. The
	/// parse-input view queried from it is released in finally. The Info message passed to
	/// listeners carries offlineParser in its b field.
	/// </summary>
	internal IParseTracker ParseSource(IOfflineParser offlineParser, ActivityState options, out IInMemorySource unit) {
		unit = this.sourceManager.a_2();
		IParseInput input = NativeInterfaces.Query<IParseInput>(unit);
		try {
			return this.eventRelay.RunParse(options, input, new DiagnosticMessage(Severity.Info, null) { b = offlineParser });
		}
		finally {
			NativeInterfaces.Release(input);
		}
	}

	/// <summary>
	/// Masked kinds 5 through 7 use the primary path. For such a kind with a virtual source, the a
	/// bit is set. Other cases clear it. For example, kind 6 with a non-virtual source returns path
	/// even when an alternate exists, kind 2 returns the alternate, and kind 2 with an empty
	/// alternate falls back to path.
	/// </summary>
	private static string SelectPath(CppSession.SourceDescriptor source, ref CursorCategory category) {
		bool usesPrimaryPath = false;
		int kind = (int)(category & CursorCategory.j);
		if (kind >= 5 && kind <= 7) {
			usesPrimaryPath = true;
		}

		string result;
		if (usesPrimaryPath && source.isVirtual) {
			result = source.path;
			category |= CursorCategory.a;
		}
		else {
			result = (usesPrimaryPath || string.IsNullOrEmpty(source.alternatePath)) ? source.path : source.alternatePath;
			// This clears only CursorCategory.a and leaves every other category bit as the caller
			// passed it.
			category &= ~CursorCategory.a;
		}

		return result;
	}

	/// <summary>
	/// Scope is sent as an int with bit 30 (1073741824 = 1 &lt;&lt; 30) set when the request has an
	/// alternate. For example, scope 3 becomes 1073741827. The result is always created with an
	/// input-file count of 1, whatever the number of files.
	/// </summary>
	public CppSession.TranslationUnitResult ParseWithOptions(ActivityState options, CppSession.SearchRequest[] files, DiagnosticMessage updatedParams) {
		string[] names = new string[files.Length];
		int[] scopes = new int[files.Length];
		for (int i = 0; i < files.Length; i++) {
			names[i] = files[i].Name;
			scopes[i] = (int)files[i].Scope;
			if (files[i].HasAlternate) {
				scopes[i] |= 1073741824;
			}
		}

		IParsedFileSet fileSet = this.sourceManager.b_2(files.Length, names, scopes);
		IParseTracker tracker = this.eventRelay.RunParse(options, fileSet, updatedParams);
		if (tracker == null) {
			return null;
		}

		return new CppSession.TranslationUnitResult(this, tracker, fileSet, 1);
	}

	/// <summary>
	/// Unlike PathEquals, this has no URL handling. It turns '/' into '\' and lowercases with the
	/// current culture before an exact compare, so "C:/A/b.h" matches "c:\a\B.H". Two nulls match.
	/// </summary>
	public static bool PathsMatch(string path1, string path2) {
		if (path1 == null || path2 == null) {
			return path1 == null && path2 == null;
		}

		return path1.Replace('/', '\\').ToLower() == path2.Replace('/', '\\').ToLower();
	}

	/// <summary>
	/// Access is 8 when filtering is requested and 2 otherwise. A missing unit or graph returns the
	/// default SymbolInfo.
	/// </summary>
	public global::SymbolInfo FindDefinition(FileHandle consumer, string file, uint detail, bool needFilter = false) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return default(global::SymbolInfo);
			}

			using (CppSession.ReleaseGuard<IncludeGraphHandle> graph = Guard(unit.Value.r((AccessFlags2)(needFilter ? 8 : 2), 0, null))) {
				if (graph == null) {
					return default(global::SymbolInfo);
				}

				global::SymbolInfo symbol;
				graph.Value.p(file, detail, out symbol);
				return symbol;
			}
		}
	}

	/// <summary>
	/// Like the three getters below, this opens the unit, makes one call and turns an empty byte
	/// result into null.
	/// </summary>
	public byte[] GetPreprocessedRange(FileHandle consumer, string symbol, int indexMSB, int indexLSB, int mask, int value) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return null;
			}

			return DataExtensions.NullIfEmpty(unit.Value.k(symbol, indexMSB, indexLSB, mask, value));
		}
	}

	public byte[] GetTokens(FileHandle id, string file, int line) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(id))) {
			if (unit == null) {
				return null;
			}

			return DataExtensions.NullIfEmpty(unit.Value.e_2(file, line));
		}
	}

	public byte[] GetSymbolTable(FileHandle consumer, string relPath, int detail) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return null;
			}

			return DataExtensions.NullIfEmpty(unit.Value.m(relPath, detail));
		}
	}

	public byte[] GetHoverInfo(FileHandle consumerId, string symbol, int line, int fromColumn, int toColumn, int narrowToMask, int lexFlags) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumerId))) {
			if (unit == null) {
				return null;
			}

			return DataExtensions.NullIfEmpty(unit.Value.s(symbol, line, fromColumn, toColumn, narrowToMask, lexFlags));
		}
	}

	/// <summary>
	/// A missing unit counts as not dirty.
	/// </summary>
	public bool IsDirty(FileHandle consumer) {
		using (CppSession.ReleaseGuard<UnitHandle> unit = Guard(this.OpenUnit(consumer))) {
			if (unit == null) {
				return false;
			}

			return unit.Value.p;
		}
	}

	public void SetCompileFlags(bool mainFile, string[] includeDirs, bool doInterimIndexing, bool alwaysRefresh, string[] behaviors) {
		this.engine.e1(mainFile, (includeDirs != null) ? includeDirs.Length : 0, includeDirs, doInterimIndexing, alwaysRefresh, (behaviors != null) ? behaviors.Length : 0, behaviors);
	}

	public void SetFileFlag(string path, bool preserveRecords) {
		this.engine.c1(path, preserveRecords);
	}

	/// <summary>
	/// Reads the same field that Configure sets through its allowRecentPreambles parameter.
	/// </summary>
	internal bool AutoUpdate {
		get {
			return this.allowRecentPreambles;
		}
	}

	public byte[] ReadFile(string name) {
		return DataExtensions.NullIfEmpty(this.engine.q(name));
	}

	public void Save() {
		this.engine.w();
	}

	public void SetWorkingDirectory(string value) {
		this.engine.f1 = value;
	}

	public bool ForceRecheck {
		get {
			return this.forceRecheck;
		}

		private set {
			this.forceRecheck = value;
		}
	}

	/// <summary>
	/// ForceRecheck is set before the directory call, so it stays set even if creation throws, and
	/// it changes the access flags of every later OpenReader call. CreateDirectory does nothing for
	/// an existing directory.
	/// </summary>
	public FileSymbolCache CreateCache(string filesDir) {
		this.ForceRecheck = true;
		System.IO.Directory.CreateDirectory(filesDir);
		return new FileSymbolCache(this, this.engine.k1(filesDir));
	}

	/// <summary>
	/// Holds one native object and releases it with NativeObjectReleaser on Dispose. Value is not
	/// cleared afterwards.
	/// </summary>
	internal class ReleaseGuard<_Type> : System.IDisposable where _Type : class {
		public readonly _Type Value;

		public ReleaseGuard(_Type instance) {
			this.Value = instance;
		}

		public void Dispose() {
			if (this.Value != null) {
				NativeObjectReleaser.Release(this.Value, true);
			}
		}
	}

	/// <summary>
	/// Owns the engine's event store and the event that MessageReceived forwards to. RunParse
	/// raises that event with the caller's message on the calling thread before asking the store to
	/// start the parse.
	/// </summary>
	protected class EventRelay : System.IDisposable {
		private ParseEventStore store;

		public EventRelay(ParseEventStore store) {
			this.store = store;
		}

		public void Dispose() {
			NativeObjectReleaser.Release(this.store, true);
		}

		public IParseTracker RunParse(ActivityState options, IParseInput input, DiagnosticMessage updatedParams) {
			this.ProgressReported?.Invoke(updatedParams);
			return this.store.a_2(options, input);
		}

		public event System.Action<DiagnosticMessage> ProgressReported;

		/// <summary>
		/// Sends a Critical message with a null second argument. The session's Dispose calls this
		/// first.
		/// </summary>
		public void ReportCompleted() {
			this.ProgressReported?.Invoke(new DiagnosticMessage(Severity.Critical, null));
		}
	}

	/// <summary>
	/// A trailing '*' marks a prefix filter. TrimEnd strips every trailing '*', so "abc**" becomes
	/// prefix "abc". StartsWith(string) compares with the current culture, while exact matches use
	/// ordinal ==.
	/// </summary>
	private class FileFilter {
		private string fileNameOrPath;

		private bool isWildCardSuffixed;

		public FileFilter(string qualifier) {
			this.fileNameOrPath = qualifier.TrimEnd('*');
			if (qualifier.EndsWith("*")) {
				this.isWildCardSuffixed = true;
			}
		}

		public bool Matches(Document2.EntityEntry item) {
			if (this.isWildCardSuffixed) {
				return item.h.StartsWith(this.fileNameOrPath);
			}

			return item.h == this.fileNameOrPath;
		}
	}

	[System.Serializable]
	public struct SourceLocation {
		public string File;

		public int Line;

		public override string ToString() {
			return System.String.Format("{0}: +{1}", System.IO.Path.GetFileName(this.File), this.Line);
		}
	}

	[System.Serializable]
	public struct IncludeEntry {
		public string File;
		public int Line;
		public AccessFlagSet Flags;

		public bool IsResolved {
			get {
				return !SymbolKindExtensions.IsReference(this.Flags) && SymbolKindExtensions.GetReferenceFlags(this.Flags) == AssignmentKind.i;
			}
		}

		public bool IsMarked {
			get {
				return SymbolKindExtensions.HasFlag(this.Flags, AccessFlagSet.b);
			}
		}

		public override string ToString() {
			return System.String.Format("{0}: +{1}", System.IO.Path.GetFileName(this.File), this.Line);
		}

		public static CppSession.SourceLocation ToSourceLocation(CppSession.IncludeEntry entry) {
			return new CppSession.SourceLocation { File = entry.File, Line = entry.Line };
		}
	}

	/// <summary>
	/// Wraps a byte buffer and a separate valid length, and parsing is bounded by count, not by
	/// bytes.Length.
	/// </summary>
	[System.Serializable]
	public class DependencyData {
		private readonly byte[] bytes;
		private readonly int count;

		/// <summary>
		/// Reads the first four bytes in the machine's byte order. A null buffer or one shorter
		/// than four bytes gives uint.MaxValue.
		/// </summary>
		public uint Version {
			get {
				if (this.bytes != null && this.bytes.Length >= 4) {
					return System.BitConverter.ToUInt32(this.bytes, 0);
				}

				return uint.MaxValue;
			}
		}

		public DependencyData(byte[] content, int length) {
			this.bytes = content;
			this.count = length;
		}

		/// <summary>
		/// After the 4-byte version, records repeat: a 4-byte name length, the UTF-8 name, a 4-byte
		/// entry count, and that many 5-byte entries made of a 4-byte line and one flag byte. For
		/// example, name "a.h" with 2 entries takes 4+3+4+10 = 21 bytes. Parsing stops without
		/// error at the first record that would pass count, and it keeps the entries read so far.
		/// </summary>
		public CppSession.IncludeEntry[] ParseIncludes() {
			System.Collections.Generic.List<CppSession.IncludeEntry> output = new System.Collections.Generic.List<CppSession.IncludeEntry>();
			int startPos = 4;
			while (true) {
				if (startPos + 4 > this.count) {
					break;
				}

				int nameLength = System.BitConverter.ToInt32(this.bytes, startPos);
				startPos += 4;
				if (startPos + nameLength > this.count) {
					break;
				}

				string file = System.Text.Encoding.UTF8.GetString(this.bytes, startPos, nameLength);
				startPos += nameLength;
				if (startPos + 4 > this.count) {
					break;
				}

				int entryCount = System.BitConverter.ToInt32(this.bytes, startPos);
				startPos += 4;
				if (startPos + entryCount * 5 > this.count) {
					break;
				}

				for (int i = 0; i < entryCount; i++, startPos += 5) {
					CppSession.IncludeEntry item = default(CppSession.IncludeEntry);
					item.File = file;
					item.Line = System.BitConverter.ToInt32(this.bytes, startPos);
					item.Flags = (AccessFlagSet)this.bytes[startPos + 4];
					output.Add(item);
				}
			}

			return output.ToArray();
		}
	}

	/// <summary>
	/// Holds the tracker and file set of one parse. The owning session is used only for engine-wide
	/// statistics in GetProgress.
	/// </summary>
	public class TranslationUnitResult : DisposableBase {
		private CppSession owner;
		private IParsedFileSet iterator;
		private IParseTracker tracker;
		private readonly int inputFilesInDir;

		public TranslationUnitResult(CppSession owner, IParseTracker outputTracker, IParsedFileSet tuIterator, int inputFilesInDir) {
			this.owner = owner;
			this.iterator = tuIterator;
			this.tracker = outputTracker;
			this.inputFilesInDir = inputFilesInDir;
		}

		public bool Contains2(int timeoutMs = -1) {
			return this.tracker.c_2(timeoutMs);
		}

		/// <summary>
		/// When the engine's statistics have their g flag set, their numbers are returned with
		/// phase sspUpdatingGFT and no message. Otherwise the tracker fills all five fields.
		/// </summary>
		public CppSession.TranslationUnitResult.ProgressInfo GetProgress() {
			SearchUpdate resultFromEngine = this.owner.GetStatistics();
			if (resultFromEngine.g) {
				return new CppSession.TranslationUnitResult.ProgressInfo {
					Done = resultFromEngine.d, Total = resultFromEngine.c, File = resultFromEngine.b, Phase = CppEngine.SymbolSearchPhase.sspUpdatingGFT };
			}

			CppSession.TranslationUnitResult.ProgressInfo result = default(CppSession.TranslationUnitResult.ProgressInfo);
			this.tracker.d_2(out result.Phase, out result.File, out result.Message, out result.Done, out result.Total);
			return result;
		}

		/// <summary>
		/// Both the iterator and tracker fields are cleared, so a later GetData or GetSymbols sees
		/// no iterator.
		/// </summary>
		public override void Dispose() {
			NativeObjectReleaser.Release(this.tracker, true);
			NativeObjectReleaser.Release(this.iterator, true);
			this.tracker = null;
			this.iterator = null;
		}

		public ParseMetadata GetMetadata() {
			ParseMetadata search;
			this.tracker.b_2(out search);
			return search;
		}

		/// <summary>
		/// After Dispose the iterator is null, so this returns null with mainFile false.
		/// </summary>
		public int[] GetIncludeIds(out bool mainFile) {
			int[] reasons = null;
			mainFile = false;
			this.iterator?.GetIncludeIds(this.inputFilesInDir, out reasons, out mainFile);
			return reasons;
		}

		public CppSession.SymbolInfo[] GetSymbols(int index, out bool mainFile) {
			return CppSession.ReadSymbols(this.iterator, index, out mainFile);
		}

		/// <summary>
		/// Sizes the buffer from the result and shrinks it if fewer bytes were copied. For example,
		/// 100 reported and 80 copied returns 80 bytes. A size of 0 returns null rather than an
		/// empty array, and the file result is released in finally.
		/// </summary>
		public byte[] GetData(int index) {
			IFileParseResult fileResult = null;
			try {
				IParsedFileSet fileSet = this.iterator;
				if (fileSet == null) {
					return null;
				}

				fileResult = fileSet.GetFileResult(index);

				if (fileResult == null) {
					return null;
				}

				int size = fileResult.c_2;
				if (size == 0) {
					return null;
				}

				byte[] data = new byte[size];
				int copied = fileResult.e_2(data, size);
				if (copied != size) {
					System.Array.Resize(ref data, copied);
				}

				return data;
			}
			finally {
				if (fileResult != null) {
					NativeObjectReleaser.Release(fileResult, true);
				}
			}
		}

		/// <summary>
		/// Linear search with ordinal ==. It sets index to the first match, and to -1 when there is
		/// no match or an argument is null.
		/// </summary>
		public static bool TryFindFile(CppSession.IncludeReference[] references, string name, out int index) {
			index = -1;
			if (references == null || name == null) {
				return false;
			}

			for (int i = 0; i < references.Length; i++) {
				if (references[i].Name == name) {
					index = i;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Unlike Dispose, this makes one tracker call and leaves both fields set.
		/// </summary>
		public void Release() {
			this.tracker.a_2();
		}

		[System.Serializable]
		public struct ProgressInfo {
			public CppEngine.SymbolSearchPhase Phase;

			public string File;

			public string Message;

			public int Done;

			public int Total;

			/// <summary>
			/// The percentage uses floating division, so 3 of 8 prints "[38%]" and a Total of 0
			/// prints NaN or infinity instead of throwing.
			/// </summary>
			public override string ToString() {
				return System.String.Format("[{0:f0}%] {1}", (this.Done * 100.0) / this.Total, this.Phase);
			}
		}
	}

	[System.Serializable]
	public struct IncludeReference {
		public CppSession.IncludeEntry Include;

		public string Name;

		public override string ToString() {
			return System.String.Format("{0}: {1}:+{2}", this.Name, this.Include.File, this.Include.Line);
		}
	}

	[System.Serializable]
	public struct SymbolInfo {
		public string Name;

		public int Line;

		public string AlternateName;

		public AccessFlagSet Flags;

		public SymbolKind Kind;

		public bool IsReference {
			get {
				return SymbolKindExtensions.HasFlag(this.Flags, AccessFlagSet.d);
			}
		}

		public bool IsDefinition {
			get {
				if (SymbolKindExtensions.IsReference(this.Flags)) {
					return SymbolKindExtensions.GetSemanticFlags(this.Flags) == AccessMode.a;
				}

				return SymbolKindExtensions.GetReferenceFlags(this.Flags) == AssignmentKind.h;
			}
		}

		public override string ToString() {
			return this.Name;
		}

		/// <summary>
		/// A Line of -2 gives isVirtual false, and every other line gives true.
		/// </summary>
		public CppSession.SourceDescriptor ToSourceDescriptor() {
			return new CppSession.SourceDescriptor(this.Name, this.Line != -2, this.AlternateName);
		}

		public CppSession.IncludeEntry ToIncludeEntry() {
			return new CppSession.IncludeEntry { File = this.Name, Line = this.Line, Flags = this.Flags };
		}

		/// <summary>
		/// HasAlternate checks only for non-null, so an empty AlternateName still counts as an
		/// alternate.
		/// </summary>
		public CppSession.SearchRequest ToSearchRequest(DisplayFormat outputFormat = DisplayFormat.c) {
			return new CppSession.SearchRequest {
				Name = this.Name, HasAlternate = this.AlternateName != null, Scope = outputFormat };
		}
	}

	[System.Serializable]
	public struct SourceDescriptor {
		public readonly string path;

		public readonly string alternatePath;

		public readonly bool isVirtual;

		public SourceDescriptor(string path, bool isVirtual, string alternatePath) {
			this.path = path;
			this.isVirtual = isVirtual;
			this.alternatePath = alternatePath;
		}

		public SourceDescriptor(string path) : this(path, false, null) {
		}

		public string NormalizedPath {
			get {
				return Localizer.i(this.path, MemberFlags.f);
			}
		}

		/// <summary>
		/// Prefers the alternate unless it is null or empty. SelectPath makes the same choice for
		/// kinds outside 5 through 7.
		/// </summary>
		public string EffectivePath {
			get {
				if (!string.IsNullOrEmpty(this.alternatePath)) {
					return this.alternatePath;
				}

				return this.path;
			}
		}

		public override string ToString() {
			return this.path;
		}
	}

	[System.Serializable]
	public struct SymbolRange {
		public string Begin;

		public string End;
	}

	[System.Serializable]
	public struct SearchRequest {
		public string Name;

		public bool HasAlternate;

		public DisplayFormat Scope;
	}

	[System.Serializable]
	public struct SymbolBinding {
		public CppSession.SourceDescriptor Source;

		public CursorCategory Flags;
	}

	/// <summary>
	/// Compile reads Length on all three arrays, so none of them may be null.
	/// </summary>
	[System.Serializable]
	public struct CompilationBuffers {
		public byte[] Contents;

		public byte[] Symbols;

		public byte[] Metadata;
	}
}
