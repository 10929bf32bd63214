/// <summary>
/// What CppSession.FindTranslationUnit searches for: a translation unit that includes file e.
/// </summary>
public struct LookupRequest
{
	/// <summary>
	/// Candidate units also load their precompiled-header data for the inclusion check.
	/// </summary>
	public bool a;

	/// <summary>
	/// A unit found before for e may be taken from the session's cache.
	/// </summary>
	public bool b;

	/// <summary>
	/// e may itself be a source file of the project.
	/// </summary>
	public bool d;

	/// <summary>
	/// The file a unit must include.
	/// </summary>
	public string e;

	/// <summary>
	/// The path of a unit the caller expects to include e (the file it was opened from), or null.
	/// </summary>
	public string Context;

	/// <summary>
	/// The last active unit; the cache is used only while it is the one the mapping was made under.
	/// </summary>
	public FileHandle g;

	/// <summary>
	/// When no unit includes e, a new one is made for it (with Context for the preamble check).
	/// </summary>
	public bool h;

	/// <summary>
	/// The search runs on the caller's thread instead of a worker thread.
	/// </summary>
	public bool i;

	/// <summary>
	/// A request for a unit including path; hint is the last active unit (g).
	/// </summary>
	public LookupRequest(string path, FileHandle hint) : this()
	{
		e = path;
		g = hint;
	}

	/// <summary>
	/// The file a unit must include (e).
	/// </summary>
	public string FilePath => e;

	/// <summary>
	/// Only units that exist are searched: none is made for a file that no unit includes (h).
	/// </summary>
	public bool Lightweight
	{
		get { return !h; }
		set { h = !value; }
	}
}
