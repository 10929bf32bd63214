using System;

/// <summary>
/// Makes code-sense sessions: each CppSession gets its own instance of the native engine, which
/// keeps its database in the session's cache directory. Mode tells whether the sessions serve
/// the IDE or a command-line run.
/// </summary>
public class EngineFactory : IDisposable
{
	public enum HostMode
	{
		IDE,
		Standalone,
	}

	public readonly HostMode Mode;

	public EngineFactory(HostMode mode)
	{
		Mode = mode;
	}

	/// <summary>
	/// A session over a new engine (see the CppSession constructor).
	/// </summary>
	public CppSession CreateSession(string mainContentsCacheDirectory, string[] sysIncludeFolders, string[] userIncludeFolders, string preamble, bool enableHelperMode)
	{
		return new CppSession(this, mainContentsCacheDirectory, sysIncludeFolders, userIncludeFolders, preamble, enableHelperMode);
	}

	/// <summary>
	/// Creates the native engine. Null arrays come with a count of 0.
	/// </summary>
	internal NativeEngine n(string mainContentsCacheDirectory, int sysIncludeFolderCount, string[] sysIncludeFolders, int userIncludeFolderCount, string[] userIncludeFolders, string preamble)
	{
		return (NativeEngine)ClangEngine.CodeSenseEngine.Create(mainContentsCacheDirectory, sysIncludeFolders ?? new string[0], userIncludeFolders ?? new string[0], preamble);
	}

	/// <summary>
	/// The factory holds nothing of its own: each session releases the engine it was given.
	/// </summary>
	public void Dispose()
	{
	}
}
