/// <summary>
/// What CppSession.FindTranslationUnit searches for: a translation unit that includes FilePath.
/// </summary>
public struct LookupRequest
{
	/// <summary>
	/// Candidate units also load their precompiled-header data for the inclusion check.
	/// </summary>
	public bool LoadPchData;

	/// <summary>
	/// A unit found before for FilePath may be taken from the session's cache.
	/// </summary>
	public bool UseCache;

	/// <summary>
	/// FilePath may itself be a source file of the project.
	/// </summary>
	public bool MayBeSourceFile;

	/// <summary>
	/// The file a unit must include.
	/// </summary>
	public string FilePath;

	/// <summary>
	/// The path of a unit the caller expects to include FilePath (the file it was opened from), or
	/// null.
	/// </summary>
	public string Context;

	/// <summary>
	/// The last active unit; the cache is used only while it is the one the mapping was made under.
	/// </summary>
	public FileHandle LastActiveUnit;

	/// <summary>
	/// When no unit includes FilePath, a new one is made for it (with Context for the preamble
	/// check).
	/// </summary>
	public bool CreateIfNotFound;

	/// <summary>
	/// The search runs on the caller's thread instead of a worker thread.
	/// </summary>
	public bool Synchronous;

	/// <summary>
	/// A request for a unit including path; hint is the last active unit.
	/// </summary>
	public LookupRequest(string path, FileHandle hint) : this()
	{
		FilePath = path;
		LastActiveUnit = hint;
	}

	/// <summary>
	/// Only units that exist are searched: none is made for a file that no unit includes
	/// (CreateIfNotFound).
	/// </summary>
	public bool Lightweight
	{
		get { return !CreateIfNotFound; }
		set { CreateIfNotFound = !value; }
	}
}
