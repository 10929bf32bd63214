using System;

/// <summary>
/// The cache of parsed files that a session keeps in a directory (CppSession.CreateCache). It
/// holds the engine's cache object until disposed.
/// </summary>
public class FileSymbolCache : IDisposable
{
	object _Cache;

	public FileSymbolCache(CppSession session, object cache)
	{
		_Cache = cache;
	}

	public void Dispose()
	{
		NativeObjectReleaser.Release(_Cache, true);
		_Cache = null;
	}
}
