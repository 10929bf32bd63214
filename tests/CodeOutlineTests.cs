using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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

    class EntityRecord
    {
        public uint Id;
        public string UniqueName, QualifiedName;
        public SymbolKind Kind;
    }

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
    }

    static void Write(BinaryWriter w, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        w.Write(bytes.Length);
        w.Write(bytes);
    }

    /// <summary>
    /// The engine's export of the file above: the entities, their ranges (byte offsets, the end
    /// at the last token), their declarations and the members of the struct.
    /// </summary>
    static byte[] ExportEntities(bool withRanges)
    {
        var entities = new[] {
            new EntityRecord { Id = 1, UniqueName = "ns", QualifiedName = "ns", Kind = SymbolKind.Namespace },
            new EntityRecord { Id = 2, UniqueName = "ns::Point", QualifiedName = "ns::Point", Kind = SymbolKind.Struct },
            new EntityRecord { Id = 3, UniqueName = "ns::Point::x", QualifiedName = "ns::Point::x", Kind = SymbolKind.Field },
            new EntityRecord { Id = 4, UniqueName = "ns::Point::Sum(int, int)", QualifiedName = "ns::Point::Sum", Kind = SymbolKind.Method },
            new EntityRecord { Id = 5, UniqueName = "helper()", QualifiedName = "helper", Kind = SymbolKind.StaticFunction },
            new EntityRecord { Id = 6, UniqueName = "main()", QualifiedName = "main", Kind = SymbolKind.Function },
        };
        int sumDef = Source.IndexOf("int ns::"), helper = Source.IndexOf("static"), main = Source.IndexOf("int main"), sumDecl = Source.IndexOf("int Sum");
        var ranges = new[] {
            new { Id = 1u, Start = 0, End = Source.IndexOf("}\nint ns"), Flags = 0 },
            new { Id = 2u, Start = Source.IndexOf("struct"), End = Source.IndexOf("};"), Flags = 0 },
            new { Id = 3u, Start = Source.IndexOf("int x"), End = Source.IndexOf("x;"), Flags = 2 },
            new { Id = 4u, Start = sumDecl, End = Source.IndexOf(")", sumDecl), Flags = 2 },
            new { Id = 4u, Start = sumDef, End = Source.IndexOf("}", sumDef), Flags = 0 },
            new { Id = 5u, Start = helper, End = Source.IndexOf("}", helper), Flags = 0 },
            new { Id = 6u, Start = main, End = Source.IndexOf("}", main), Flags = 0 },
        };

        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(entities.Length);
        foreach (var e in entities)
        {
            w.Write(e.Id);
            Write(w, e.UniqueName);
            Write(w, e.QualifiedName);
            w.Write((int)e.Kind);
        }
        if (withRanges)
        {
            w.Write(ranges.Length);
            foreach (var r in ranges)
            {
                w.Write(r.Id);
                w.Write(r.Start);
                w.Write(r.End);
                w.Write(-1);
                w.Write(-1);
                w.Write(r.Flags);
            }
        }
        else
            w.Write(-1);

        w.Write(entities.Length);
        foreach (var e in entities)
        {
            w.Write(e.Id);
            w.Write((int)e.Kind);
            w.Write(e.Id == 2 ? 100 : -1);
        }

        // The syntax tree block: the struct's members.
        w.Write(1);
        w.Write(100);
        w.Write(2);
        w.Write((int)SymbolKind.Struct);
        w.Write(2);
        w.Write(3);
        w.Write((int)SymbolKind.Field);
        w.Write(4);
        w.Write((int)SymbolKind.Method);
        w.Flush();
        return stream.ToArray();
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
        ParsedGraph graph;
        NavigationInfo info = Parse(ExportEntities(true), out graph);
        Assert.Equal(NavigationInfo.DefaultFlags, graph.RequestedFlags);

        // The scope tree nests by range; the out-of-line definition is a root of its own.
        Assert.Equal(new[] { "ns", "ns::Point::Sum(int, int)", "helper()", "main()" }, info.RootScopes.Select(s => s.ToString()).ToArray());
        var point = info.RootScopes[0].Children.Single();
        Assert.Equal("ns::Point", point.ToString());
        Assert.Equal(new[] { "ns::Point::x;", "ns::Point::Sum(int, int);" }, point.Children.Select(s => s.ToString()).ToArray());
        Assert.Equal("Sum(int, int)", point.Children[1].FormatName(MemberFlags.f, true));
        Assert.Equal(new SourceCoordinates(8, 0), info.RootScopes[3].Entity.Start);

        // The caret inside main's body is in main; inside the struct's field, in the field.
        Assert.Same(info.RootScopes[3], info.FindScope(Source.IndexOf("return 0"), true));
        Assert.Same(point.Children[0], info.FindScope(Source.IndexOf("x;"), true));

        // Functions and methods become the bar's entries, grouped by the scope that owns them:
        // the struct's own declarations, its out-of-line definitions, and the global scope last.
        var index = info.CreateIndex(new SourceText(Source));
        Assert.Equal(new[] { "ns::Point", "ns::Point", "(global scope)" }, index.Groups.Select(g => g.DisplayName).ToArray());
        Assert.False(index.Groups[0].IsGlobal);
        Assert.Equal(Source.IndexOf("struct"), index.Groups[0].Position);
        Assert.True(index.Groups[1].IsGlobal);
        Assert.Equal(new[] { "int Sum(int a, int b)" }, index.Groups[0].Entries.Select(e => e.Label).ToArray());
        Assert.Equal(new[] { "int ns::Point::Sum(int a, int b)" }, index.Groups[1].Entries.Select(e => e.Label).ToArray());
        Assert.Equal(new[] { "static void helper()", "int main()" }, index.Groups[2].Entries.Select(e => e.Label).ToArray());
        Assert.Equal("Sum(int, int)", index.Groups[1].Entries[0].Symbol.b(MemberFlags.h));
    }

    [Fact]
    public void NavigationNeedsTheEntityRangeBlock()
    {
        var ex = Assert.Throws<Exception>(() => new NavigationInfo(Document2.y(ExportEntities(false)), null));
        Assert.Equal("Missing entity range block", ex.Message);
    }
}
