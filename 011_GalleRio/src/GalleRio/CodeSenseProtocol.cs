using System;
using System.Drawing;
using GalleRio.CppEngine;

namespace GalleRio
{
  /// <summary>
  /// A character range given as a start offset and a length, not an end offset.
  /// </summary>
  public struct FlatSpan { public int Start, Length; }

  ///<summary>
  /// Holds information about location of each symbol in the flat precompiled archive.
  ///</summary>
  public struct SymbolContainerInfo
  {
    public string Path;
    public int Timestamp;
    public long Size;
  }

  ///<summary>
  /// A unified interface that provides a view of a flat symbol cache.
  ///</summary>
  public interface ISymbolCacheFile : IDisposable
  {
    SymbolContainerInfo[] LookupContainersProvidingSymbol(string symbol);
    /// <summary>
    /// Entries are added through the returned scope and applied when Complete is called on it.
    /// </summary>
    ISymbolCacheUpdateScope BeginUpdating();
    SymbolContainerInfo[] ContainedSymbols { get; }
  }

  public struct MEFClassInfo { public int Start, End; public string Class; }

  public interface IMEFColorBackend
  {
    void ReportMEFColors(LineColorizedArgs args);
  }
  public interface ISymbolCacheUpdateScope : IDisposable
  {
    void AddSymbolEntry(SymbolContainerInfo container, string[] symbols);
    void Complete();
  }
}
