/*
 * Disposable cache that maps container files, identified by path, timestamp and size, to the
 * symbols they provide. Updates go through a disposable scope from BeginUpdating: add entries,
 * then call Complete.
 */
using System;
using ZalmeZa.Editor.Coordinates;

namespace CppProjectEngine.Interfaces
{
	public interface ISymbolCacheFile : IDisposable
	{
		SymbolContainerInfo[] ContainedSymbols { get; }

		SymbolContainerInfo[] LookupContainersProvidingSymbol(string symbol);
		ISymbolCacheUpdateScope BeginUpdating();
	}

	public interface ISymbolCacheUpdateScope : IDisposable
	{
		void AddSymbolEntry(SymbolContainerInfo container, string[] symbols);
		void Complete();
	}

	public struct SymbolContainerInfo
	{
		public string Path;
		public int Timestamp;
		public long Size;
	}
}
