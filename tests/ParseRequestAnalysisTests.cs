/*
 * Tests two editor features against small fakes. The first is committing an override completion:
 * OverridableMethodSignatureCodeModelGenerator rewrites the text held by a one-line LineView. The
 * second is ParsedDocument.GetDeclaration, which maps entity ids from a Clang entity export back
 * to declarations and the scopes that enclose them. Because LineView works only with character
 * offsets, each edit the generator makes can be checked as a plain string result. Method builds
 * the DeclarationInfo records from readable signature strings.
 */
using System;
using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.ExtensibilityLinkage.Editors;

public class ParseRequestAnalysisTests
{
    /// <summary>
    /// Holds a single line of text and ignores the Line part of every coordinate, so only
    /// CharOffset values decide what is read or replaced.
    /// </summary>
    class LineView : EditorView
    {
        public string Line;
        public SourceCoordinates Coordinates { get; set; }

        /// <summary>
        /// The end is clamped to the line length, but the start is not, so a start past the end of
        /// the line makes Substring throw; the clip flag is ignored.
        /// </summary>
        public string TextInRange(SourceRange range, bool clip)
        {
            int end = Math.Min(range.ExclusiveEnd.CharOffset, Line.Length);
            return Line.Substring(range.InclusiveStart.CharOffset, end - range.InclusiveStart.CharOffset);
        }

        /// <summary>
        /// Keeps the text before the start and after the clamped end. For example, replacing
        /// offsets 4 to 17 of "    override desc;" with "x" gives "    x;".
        /// </summary>
        public void ReplaceTextInRange(SourceRange range, string text)
        {
            int end = Math.Min(range.ExclusiveEnd.CharOffset, Line.Length);
            Line = Line.Substring(0, range.InclusiveStart.CharOffset) + text + Line.Substring(end);
        }
    }

    /// <summary>
    /// Each string is split on single spaces, so "int verbosity" gives Type ["int"] and Name
    /// "verbosity", and "const char *" gives three return type words. A parameter with no space
    /// becomes a name with an empty type.
    /// </summary>
    static DeclarationInfo Method(string returnType, string name, params string[] parameters)
    {
        return new DeclarationInfo
        {
            ReturnType = returnType.Split(' '),
            Name = name,
            Parameters = parameters.Select(p => new DeclarationInfo.MemberInfo { Type = p.Split(' ').Take(p.Split(' ').Length - 1).ToArray(), Name = p.Split(' ').Last() }).ToArray(),
        };
    }

    [Fact]
    public void AnOverrideEntryReplacesTheKeywordAndTheTypedName()
    {
        var methods = new SymbolTableData { Overrides = new[] { Method("const char *", "describe", "int verbosity") } };
        var generator = new OverridableMethodSignatureCodeModelGenerator(null, methods);
        // Offset 17 is just after "desc" and before ";": 4 spaces, "override" up to offset 12, a
        // space, then "desc" up to 17.
        var view = new LineView { Line = "    override desc;", Coordinates = new SourceCoordinates(0, 17) };
        var item = new OverridableMethodSignatureCodeModelGenerator.MethodItem(methods.Overrides[0]);

        // A tab commits the item: the keyword and the typed prefix are replaced by the full
        // signature with "override" moved to its end, and both the indentation and the ";" are
        // kept. HandleKey returns true because the key was handled.
        Assert.True(generator.HandleKey(new CompletionSession2(view, item, '\t')));
        Assert.Equal("    const char * describe(int verbosity) override;", view.Line);
        // The caret lands just before the ";": 4 plus a signature of 45 characters gives 49.
        Assert.Equal(4 + "const char * describe(int verbosity) override".Length, view.Coordinates.CharOffset);

        // The caret at the end of the line, nothing typed after the keyword yet.
        view = new LineView { Line = "\toverride ", Coordinates = new SourceCoordinates(0, 10) };
        // Enter commits in the same way. The caret sits at offset 10, after the tab, the 8-letter
        // keyword and its space.
        Assert.True(generator.HandleKey(new CompletionSession2(view, item, '\r')));
        Assert.Equal("\tconst char * describe(int verbosity) override", view.Line);
    }

    [Fact]
    public void WithoutTheKeywordBeforeTheCaretNothingIsCommitted()
    {
        var method = Method("void", "run");
        var generator = new OverridableMethodSignatureCodeModelGenerator(null, new SymbolTableData { Overrides = new[] { method } });
        // The text before the caret has no override keyword, so HandleKey returns false and the
        // line is left unchanged.
        var view = new LineView { Line = "    ru", Coordinates = new SourceCoordinates(0, 6) };
        Assert.False(generator.HandleKey(new CompletionSession2(view, new OverridableMethodSignatureCodeModelGenerator.MethodItem(method), '\t')));
        Assert.Equal("    ru", view.Line);
    }

    [Fact]
    public void ADeclarationStandsInTheScopeOfTheClassThatHoldsIt()
    {
        const string source = "struct Config {\n  int speed;\n  void Apply();\n};\nint main() { return 0; }\n";
        var document = new ParsedDocument(Document2.y(ClangEngine.EntityExport.Export(source)), new SourceText(source));
        // Looks an entity up by its qualified name in Value.h; First throws if the export has no
        // such name.
        uint Id(string name) => document.Entities.First(e => e.Value.h == name).Key;

        var apply = document.GetDeclaration(Id("Config::Apply"));
        Assert.True(apply.IsValid);
        Assert.Equal(Id("Config"), apply.ScopeId);
        Assert.Equal(new SourceCoordinates(0, 0), apply.ScopeRange.InclusiveStart);
        Assert.Equal(3, apply.ScopeRange.ExclusiveEnd.Line);

        // Ids carry the access level: a private nested struct is found as the scope all the same.
        const string nested = "class Outer {\n  struct Inner { void f(); };\n};\n";
        var nestedDocument = new ParsedDocument(Document2.y(ClangEngine.EntityExport.Export(nested)), new SourceText(nested));
        var f = nestedDocument.GetDeclaration(nestedDocument.Entities.First(e => e.Value.h == "Outer::Inner::f").Key);
        Assert.Equal(nestedDocument.Entities.First(e => e.Value.h == "Outer::Inner").Key, f.ScopeId);
        Assert.Equal(new SourceCoordinates(1, 2), f.ScopeRange.InclusiveStart);

        // A global has no scope, and an id that the export does not name no declaration.
        var main = document.GetDeclaration(Id("main"));
        Assert.True(main.IsValid);
        // uint.MaxValue is the ScopeId reported for a declaration at global level.
        Assert.Equal(uint.MaxValue, main.ScopeId);
        // An id that is not in the export gives a declaration whose IsValid is false; the lookup
        // does not throw.
        Assert.False(document.GetDeclaration(12345).IsValid);
    }
}
