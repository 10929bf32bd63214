/*
 * Exercises GlobalSymbolPersistence: favourites exported to a file and imported back, symbol flags
 * and per-file filter states kept with a solution across a dispose and reopen, and a file in
 * another format refused on import. The last test builds a CodeExplorerOutlineView without running
 * its constructor and calls its private Apply by reflection. It checks that a loaded include
 * directive yields a single root with a single child. Each test instance owns a GUID-named
 * directory that Dispose deletes.
 */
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
        // No solution path is given, so favourites reach disk here only through SaveFavorites and
        // LoadFavorites.
        var store = new GlobalSymbolPersistence(new PathUtilities2(), null);
        store.UpdateFlags("main", GlobalSymbolFlags.IsFavorite, true);
        store.UpdateFlags("ns::Helper", GlobalSymbolFlags.IsFavorite, true);
        string file = Path.Combine(_dir, "favorites.dat");
        store.SaveFavorites(file);

        store.ClearFavorites();
        Assert.Empty(store.GetFavoriteSymbols());
        store.LoadFavorites(file);
        // The names are sorted ordinally before comparing, so the test does not depend on the
        // order GetFavoriteSymbols returns.
        Assert.Equal(new[] { "main", "ns::Helper" }, store.GetFavoriteSymbols().OrderBy(s => s, StringComparer.Ordinal).ToArray());
    }

    [Fact]
    public void SymbolFlagsAndFileFiltersStayWithTheSolution()
    {
        string solution = Path.Combine(_dir, "demo.sln");
        // The state set here is read back by a second store opened on the same solution path after
        // this one is disposed.
        using (var store = new GlobalSymbolPersistence(new PathUtilities2(), solution))
        {
            store.UpdateFlags("main", GlobalSymbolFlags.IsFavorite, true);
            store.GetOrCreateFileState("main.c", (CodeArtifactType)1).SetFilterState("Macros", false, true);
        }

        using (var reopened = new GlobalSymbolPersistence(new PathUtilities2(), solution))
        {
            Assert.Equal(GlobalSymbolFlags.IsFavorite, reopened.GetFlags("main"));
            // Filter states are kept per file and artifact type: type 1 gives back the stored
            // false, while type 2 of the same file was never set and gives true.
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
        // The exact Exception type is required, with the message naming the bad format.
        Assert.Equal("Invalid file format", Assert.Throws<Exception>(() => store.LoadFavorites(file)).Message);
    }
    [Fact]
    public void ALoadedIncludeListsEachIncludedFileOnce()
    {
        // GetUninitializedObject runs no constructor, so m_ExpandedFQNSummary is the only field
        // given a value before Apply runs.
        var view = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(CppLanguageService.CodeExplorer.CodeExplorerOutlineView));
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        view.GetType().GetField("m_ExpandedFQNSummary", flags).SetValue(view, new GlobalSymbolPersistence.FileFilterState());
        // The header includes regs.h, giving a two-level tree of included files under the
        // directive.
        var header = new CppLanguageService.CodeExplorer.IncludedFileLocationTreeNode { UniquePath = "/p/uart.h", IncludedFiles = new[] { new CppLanguageService.CodeExplorer.IncludedFileLocationTreeNode { UniquePath = "/p/regs.h" } } };
        var include = new CppLanguageService.CodeExplorer.SemanticTree.IncludeDirectiveNode { HintFQN = "uart.h", Directive = new CppLanguageService.CodeExplorer.SemanticTree.IncludeDirective { Loaded = true, IncludedFile = header } };
        var roots = new System.Collections.ObjectModel.Collection<GridItem>();
        var apply = view.GetType().GetMethod("Apply", flags);
        var parameters = apply.GetParameters();
        // Arguments are built from Apply's parameter types: a fresh instance for the first, roots
        // to receive the nodes, the single include directive, default settings, and the enum value
        // 0 for the eighth.
        apply.Invoke(view, new[] { Activator.CreateInstance(parameters[0].ParameterType), roots, null, new[] { include }, default(CppProjectEngine.Settings.CppLanguageServiceSettings.CodeExplorerSettings), null, null, Enum.ToObject(parameters[7].ParameterType, 0) });

        // One root for the directive and one child under it, so the included file is not listed
        // twice.
        Assert.Single(roots);
        Assert.Single(roots[0].Children);
    }
}
