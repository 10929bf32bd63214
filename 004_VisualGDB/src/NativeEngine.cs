/// <summary>
/// One instance of the native code-sense engine (outside code: the clang-based parser and
/// indexer), made by EngineFactory for a CppSession. File ids are the engine's; 0 means none.
/// </summary>
public interface NativeEngine
{
	/// <summary>
	/// The source store that starts parses of files and of in-memory sources.
	/// </summary>
	NativeSourceStore o { get; }

	/// <summary>
	/// The event store that runs parses and reports their progress.
	/// </summary>
	ParseEventStore l1 { get; }

	/// <summary>
	/// 0 for an engine that loaded its database; anything else asks the caller to retry.
	/// </summary>
	int h1 { get; }

	/// <summary>
	/// The directory relative paths are resolved against.
	/// </summary>
	string f1 { set; }

	/// <summary>
	/// Sets the engine mode (1: the helper mode for sketches whose sources are generated).
	/// </summary>
	void n(int mode);

	void b1(ref CompilerOptions options);

	UnitHandle d_2(uint fileId, string path, string fixedCasePath);

	/// <summary>
	/// The id of a known file, and its path with its case on disk.
	/// </summary>
	uint p(string path, bool includeSources, out string fixedCase);

	void i();

	/// <summary>
	/// Registers a translation unit and returns its id.
	/// </summary>
	uint j1(string path, int defineCount, string[] defines, bool refresh, uint knownFileId, string dependencyPath);

	void i1(byte[] contents, int contentsLength, byte[] metadata, int metadataLength, byte[] symbols, int symbolsLength, out CacheStatistics statistics);

	void k(string path);

	void s(string path, byte[] contents, int length);

	void l(string path, NativeFileStorage storage);

	void c_2();

	void e_2(string fileName, int count, string displayName);

	void x(bool isMainFile, string[] paths, int count, bool aggressive);

	void t(int kind, string[] paths, int count);

	void f_2(NativeOptionList kind, string[] items, int count);

	int z();

	/// <summary>
	/// Stops the engine's threads before it is released.
	/// </summary>
	void r();

	void d1(int ignoreAtFrontCount, string[] ignoreAtFront, int ignoreAsLastCount, string[] ignoreAsLast);

	void a_2(uint fileId, string content);

	SearchUpdate u();

	void h();

	bool v(int option);

	IFileTableEntries g1(string fileName, bool absolutePath);

	void b_2(out SessionInfo info);

	void j();

	void e1(bool mainFile, int includeDirCount, string[] includeDirs, bool doInterimIndexing, bool alwaysRefresh, int behaviorCount, string[] behaviors);

	void c1(string path, bool preserveRecords);

	byte[] q(string name);

	void w();

	/// <summary>
	/// Opens the cache of parsed files in a directory.
	/// </summary>
	object k1(string filesDir);

	/// <summary>
	/// Starts the engine's search for headers that no include directory holds again.
	/// </summary>
	void RestartHeaderDiscovery();

	/// <summary>
	/// Stops the engine's header search.
	/// </summary>
	void AbortHeaderDiscovery();
}
