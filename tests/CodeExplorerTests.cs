using System;
using System.IO;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using Xunit;

public class CodeExplorerTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "codeexplorer-" + Guid.NewGuid().ToString("N"));

    public CodeExplorerTests() { Directory.CreateDirectory(_dir); }
    public void Dispose() { Directory.Delete(_dir, true); }

    [Fact]
    public void FavoritesAreExportedAndImported()
    {
        var store = new GlobalSymbolPersistence(new PathUtilities2(), null);
        store.UpdateFlags("main", GlobalSymbolFlags.IsFavorite, true);
        store.UpdateFlags("ns::Helper", GlobalSymbolFlags.IsFavorite, true);
        string file = Path.Combine(_dir, "favorites.dat");
        store.SaveFavorites(file);

        store.ClearFavorites();
        Assert.Empty(store.GetFavoriteSymbols());
        store.LoadFavorites(file);
        Assert.Equal(new[] { "main", "ns::Helper" }, store.GetFavoriteSymbols().OrderBy(s => s, StringComparer.Ordinal).ToArray());
    }

    [Fact]
    public void SymbolFlagsAndFileFiltersStayWithTheSolution()
    {
        string solution = Path.Combine(_dir, "demo.sln");
        using (var store = new GlobalSymbolPersistence(new PathUtilities2(), solution))
        {
            store.UpdateFlags("main", GlobalSymbolFlags.IsFavorite, true);
            store.GetOrCreateFileState("main.c", (CodeArtifactType)1).SetFilterState("Macros", false, true);
        }

        using (var reopened = new GlobalSymbolPersistence(new PathUtilities2(), solution))
        {
            Assert.Equal(GlobalSymbolFlags.IsFavorite, reopened.GetFlags("main"));
            Assert.False(reopened.GetOrCreateFileState("main.c", (CodeArtifactType)1).GetFilterState("Macros", true));
            Assert.True(reopened.GetOrCreateFileState("main.c", (CodeArtifactType)2).GetFilterState("Macros", true));
        }
    }

    [Fact]
    public void AFileOfAnotherFormatIsNotImported()
    {
        string file = Path.Combine(_dir, "other.dat");
        File.WriteAllText(file, "not a favorites list");
        var store = new GlobalSymbolPersistence(new PathUtilities2(), null);
        Assert.Equal("Invalid file format", Assert.Throws<Exception>(() => store.LoadFavorites(file)).Message);
    }
}
