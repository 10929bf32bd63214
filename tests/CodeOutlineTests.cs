using System;
using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;

public class CodeOutlineTests
{
    const string Source =
        "namespace ns {\n" +
        "struct Point {\n" +
        "    int x;\n" +
        "    int Sum(int a, int b);\n" +
        "};\n" +
        "}\n" +
        "int ns::Point::Sum(int a,  int b) { return a + b; }\n" +
        "static void helper() { }\n" +
        "int main() { return 0; }\n";

    /// <summary>
    /// The include graph of a parsed file as the engine hands it over: only the entity export is
    /// asked for here.
    /// </summary>
    class ParsedGraph : IncludeGraphHandle
    {
        public byte[] Data;
        public DependencyFlags RequestedFlags;

        public byte[] f_2(string filter, DependencyFlags flags, bool catchExceptions)
        {
            RequestedFlags = flags;
            return Data;
        }

        public bool l(string path) => throw new NotSupportedException();
        public byte[] k() => throw new NotSupportedException();
        public SymbolInfo[] j(string file, int line, string contents, ReferenceFilter filter, UnitHandle unit, int lineFilter, NativeEngine engine) => throw new NotSupportedException();
        public void p(string file, uint detail, out SymbolInfo symbol) => throw new NotSupportedException();
        public bool g_2(NativeEngine engine) => true;
        public byte[] n(SymbolInfo cursor, string file, bool isMainFile, int futureProofingControl, out int length) => throw new NotSupportedException();
        public DependencyReader.ParseResults ExportResults(string path) => throw new NotSupportedException();
        public CppSession.SourceLocation ResolveMacro(string file, int offset, string macroName) => throw new NotSupportedException();
        public byte[] GetContent(ContentKind2 kind) => throw new NotSupportedException();
        public bool IsComplete => true;
    }

    static NavigationInfo Parse(byte[] data, out ParsedGraph graph)
    {
        graph = new ParsedGraph { Data = data };
        using (var reader = new DependencyReader(null, graph, NavigationInfo.DefaultFlags))
            return NavigationInfo.Create(reader, "/src/point.cpp", new SourceText(Source));
    }

    [Fact]
    public void NavigationBarListsTheScopesAndMembersOfAParsedFile()
    {
        // The engine's export of the file (its stand-in scans the declarations).
        ParsedGraph graph;
        NavigationInfo info = Parse(ClangEngine.EntityExport.Export(Source), out graph);
        Assert.Equal(NavigationInfo.DefaultFlags, graph.RequestedFlags);

        // The scope tree nests by range; the out-of-line definition is a root of its own.
        Assert.Equal(new[] { "ns", "ns::Point::Sum(int, int)", "helper()", "main()" }, info.RootScopes.Select(s => s.ToString()).ToArray());
        var point = info.RootScopes[0].Children.Single();
        Assert.Equal("ns::Point", point.ToString());
        Assert.Equal(new[] { "ns::Point::x;", "ns::Point::Sum(int, int);" }, point.Children.Select(s => s.ToString()).ToArray());
        Assert.Equal("Sum(int, int)", point.Children[1].FormatName(MemberFlags.f, true));
        Assert.Equal(new SourceCoordinates(8, 0), info.RootScopes[3].Entity.Start);
        Assert.Equal(new SourceCoordinates(8, 23), info.RootScopes[3].Entity.End);

        // The caret inside main's body is in main; inside the struct's field, in the field.
        Assert.Same(info.RootScopes[3], info.FindScope(Source.IndexOf("return 0"), true));
        Assert.Same(point.Children[0], info.FindScope(Source.IndexOf("x;"), true));

        // Functions and methods become the bar's entries, grouped by the scope that owns them:
        // the struct's own declarations, its out-of-line definitions, and the global scope last.
        var index = info.CreateIndex(new SourceText(Source));
        Assert.Equal(new[] { "ns::Point", "ns::Point", "(global scope)" }, index.Groups.Select(g => g.DisplayName).ToArray());
        Assert.False(index.Groups[0].IsGlobal);
        Assert.Equal(Source.IndexOf("struct"), index.Groups[0].Position);
        Assert.Equal(Source.IndexOf("};") - Source.IndexOf("struct"), index.Groups[0].Length);
        Assert.True(index.Groups[1].IsGlobal);
        Assert.Equal(new[] { "int Sum(int a, int b)" }, index.Groups[0].Entries.Select(e => e.Label).ToArray());
        Assert.Equal(new[] { "int ns::Point::Sum(int a, int b)" }, index.Groups[1].Entries.Select(e => e.Label).ToArray());
        Assert.Equal(new[] { "static void helper()", "int main()" }, index.Groups[2].Entries.Select(e => e.Label).ToArray());
        Assert.Equal("Sum(int, int)", index.Groups[1].Entries[0].Symbol.b(MemberFlags.h));
    }

    [Fact]
    public void AVariableDeclaredWithItsStructStandsBesideIt()
    {
        // The struct and the variable start at the same offset: they are one group, the struct
        // (the shorter range) first, and the struct's members stay under the struct.
        const string source = "struct Config { int speed; void Apply(); } config;\nint main() { return config.speed; }\n";
        var info = new NavigationInfo(Document2.y(ClangEngine.EntityExport.Export(source)), null);
        Assert.Equal(new[] { "Config", "config;", "main()" }, info.RootScopes.Select(s => s.ToString()).ToArray());
        Assert.Equal(new[] { "Config::speed;", "Config::Apply();" }, info.RootScopes[0].Children.Select(s => s.ToString()).ToArray());
        Assert.Empty(info.RootScopes[1].Children);
    }

    [Fact]
    public void NavigationNeedsTheEntityRangeBlock()
    {
        // An export with no entities and no blocks.
        var ex = Assert.Throws<Exception>(() => new NavigationInfo(Document2.y(BitConverter.GetBytes(0)), null));
        Assert.Equal("Missing entity range block", ex.Message);
    }
}
