/*
 * Tests PropertyTreeParser. Indentation builds groups, named by their path joined with a
 * backslash, and definitions. %if and %else pick branches by the keyword set, deeper lines add
 * attributes, and "->" lines list choices. Bad lines are reported with their line numbers while
 * the remaining lines are still read.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class PropertyTreeParserTests
{
    /// <summary>
    /// The keywords decide which %if branches are taken.
    /// </summary>
    static PropertyDescriptorSet Parse(string text, params string[] keywords)
    {
        return new PropertyTreeParser(new HashSet<string>(keywords), new PassThroughVariableResolver()).ParseText(text);
    }

    [Fact]
    public void ReadsGroupsAndDefinitionsForTheGivenKeywords()
    {
        // "GCC" is passed, so the %if GCC branch gives "-Wall"; the "help" line after %endif
        // attaches to that Warnings entry.
        var result = Parse(string.Join("\n",
            "# compiler settings",
            "Compiler",
            "\tPreprocessor",
            "\t\tDefines[defs] = @defs",
            "\t\t\ttype = list",
            "%if GCC",
            "\t\tWarnings[warn] = -Wall",
            "%else",
            "\t\tWarnings[warn] = /W4",
            "%endif",
            "\t\t\thelp = All warnings",
            "\tOptimization",
            "\t\tLevel -> @opt",
            "\t\t\t\t-O0: None",
            "\t\t\t\t-O2: Fast"), "GCC");

        Assert.Empty(result.Errors);
        // Only second-level names become groups, named by their full path.
        Assert.Equal(new[] { "Compiler\\Preprocessor", "Compiler\\Optimization" }, result.Groups.Select(g => g.Name).ToArray());

        var preprocessor = result.Groups[0].Definitions;
        // Syntax is the text in brackets.
        Assert.Equal(new[] { "defs", "warn" }, preprocessor.Select(d => d.Syntax).ToArray());
        Assert.Equal(CommandOption.OptionType.List, preprocessor[0].Type);
        Assert.Equal("-Wall", ((CommandOption.FilePathOption)preprocessor[1]).Path);
        Assert.Equal("All warnings", preprocessor[1].Help);

        // "Level -> @opt" has no bracketed ID; its deeper lines "-O0: None" and "-O2: Fast" give
        // values whose Type holds the label after the colon.
        var level = (CommandOption.ClassReference)result.Groups[1].Definitions.Single();
        Assert.Equal("@opt", level.Value);
        Assert.Equal(new[] { "None", "Fast" }, level.Values.Select(v => v.Type).ToArray());
    }

    [Fact]
    public void ReportsBadLinesWithTheirLineNumbersAndKeepsTheRest()
    {
        // No keywords, so "%if MSVC" is false; "%define X" is not a known directive.
        var result = Parse(string.Join("\n",
            "Linker",
            "\tGeneral",
            "%define X",
            "\t\tMap[map] = -Map",
            "%if MSVC",
            "\t\tDebug[dbg] = /DEBUG"));

        Assert.Equal(new[] { "5: Missing %endif", "3: Invalid directive" }, result.Errors.Select(e => e.BackTrace.LineNumber + ": " + e.Message).ToArray());
        // The Debug entry inside the untaken, unclosed %if is dropped; Map is kept.
        Assert.Equal("map", result.Groups.Single().Definitions.Single().Syntax);
        // The errors leave the result invalid even though a group was read.
        Assert.False(result.IsValid);
    }
}
