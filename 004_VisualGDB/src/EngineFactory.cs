using System;
using System.Collections.Generic;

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

	readonly List<WeakReference<NativeEngine>> _Engines = new List<WeakReference<NativeEngine>>();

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
		var engine = (NativeEngine)ClangEngine.CodeSenseEngine.Create(mainContentsCacheDirectory, sysIncludeFolders ?? new string[0], userIncludeFolders ?? new string[0], preamble);
		lock (_Engines)
			_Engines.Add(new WeakReference<NativeEngine>(engine));
		return engine;
	}

	/// <summary>
	/// Every engine made here that is still alive searches for missing headers again.
	/// </summary>
	public void RestartHeaderDiscovery()
	{
		foreach (NativeEngine engine in LiveEngines())
			engine.RestartHeaderDiscovery();
	}

	public void AbortHeaderDiscovery()
	{
		foreach (NativeEngine engine in LiveEngines())
			engine.AbortHeaderDiscovery();
	}

	List<NativeEngine> LiveEngines()
	{
		var result = new List<NativeEngine>();
		lock (_Engines)
		{
			_Engines.RemoveAll(r => !r.TryGetTarget(out _));
			foreach (var reference in _Engines)
				if (reference.TryGetTarget(out NativeEngine engine))
					result.Add(engine);
		}
		return result;
	}

	/// <summary>
	/// The factory only remembers its engines: each session releases the engine it was given.
	/// </summary>
	public void Dispose()
	{
	}
}
