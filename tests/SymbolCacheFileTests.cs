/*
 * Checks that the SQLite-backed symbol cache file persists data across sessions. The test writes
 * three updates through ISymbolCacheFile, closes the file, then reopens it from disk and queries
 * it. It confirms that only completed updates are stored, and that a later entry for the same
 * container path replaces its symbols.
 */
using System;
using System.IO;
using System.Linq;
using CppProjectEngine.Interfaces;
using Xunit;

public class SymbolCacheFileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, which
    /// Dispose deletes.
    /// </summary>
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "symcache-" + Guid.NewGuid().ToString("N"));

    public SymbolCacheFileTests() { Directory.CreateDirectory(_Dir); }
    public void Dispose() { Directory.Delete(_Dir, true); }

    /// <summary>
    /// Each container providing the symbol is formatted as "path@timestamp", so the asserts also
    /// check which timestamp was stored.
    /// </summary>
    static string[] Providers(ISymbolCacheFile cache, string symbol) => cache.LookupContainersProvidingSymbol(symbol).Select(c => c.Path + "@" + c.Timestamp).ToArray();

    /// <summary>
    /// A project's known-declaration cache (016's SQLiteSymbolCacheFile, which the language
    /// service's host makes for ProjectCodeSense's KnownDeclarationCache.dat): an update is kept only
    /// when completed, a container's next entry replaces its symbols, and the file keeps them for the
    /// next session.
    /// </summary>
    [Fact]
    public void CompletedUpdatesReplaceAContainersSymbolsAndStayInTheFile()
    {
        string file = Path.Combine(_Dir, "KnownDeclarationCache.dat");
        var stdio = new SymbolContainerInfo { Path = "/usr/include/stdio.h", Timestamp = 1, Size = 100 };
        using (ISymbolCacheFile cache = new CppLanguageService.SymbolCacheFiles.SQLiteSymbolCacheFile(file))
        {
            using (var update = cache.BeginUpdating())
            {
                update.AddSymbolEntry(stdio, new[] { "printf", "puts" });
                update.AddSymbolEntry(new SymbolContainerInfo { Path = "/usr/include/string.h", Timestamp = 1, Size = 50 }, new[] { "strlen" });
                update.Complete();
            }
            // This update is disposed without Complete, so math.h and "sin" must not appear in the
            // reopened file.
            using (var update = cache.BeginUpdating())
                update.AddSymbolEntry(new SymbolContainerInfo { Path = "/usr/include/math.h", Timestamp = 1, Size = 70 }, new[] { "sin" });
            using (var update = cache.BeginUpdating())
            {
                // The same path with timestamp 2 and only "printf" replaces the first entry.
                // "puts" is gone afterwards, and printf is reported with @2.
                stdio.Timestamp = 2;
                update.AddSymbolEntry(stdio, new[] { "printf" });
                update.Complete();
            }
        }

        // A new instance on the same file shows that the data was written to disk, not only kept
        // in memory.
        using (ISymbolCacheFile reopened = new CppLanguageService.SymbolCacheFiles.SQLiteSymbolCacheFile(file))
        {
            Assert.Equal(new[] { "/usr/include/stdio.h@2" }, Providers(reopened, "printf"));
            Assert.Empty(Providers(reopened, "puts"));
            Assert.Empty(Providers(reopened, "sin"));
            // Sorted with ordinal comparison, so the check does not depend on the order the cache
            // returns containers in. math.h is absent because its update was never completed.
            Assert.Equal(new[] { "/usr/include/stdio.h", "/usr/include/string.h" }, reopened.ContainedSymbols.Select(c => c.Path).OrderBy(p => p, StringComparer.Ordinal));
        }
    }
}
