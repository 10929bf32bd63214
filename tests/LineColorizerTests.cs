using System;
using System.Runtime.InteropServices;
using CppEngine;
using Xunit;

public class LineColorizerTests
{
    class Settings : ITokenizationService
    {
        public string[] GetLexerSettings() => new string[0];
    }

    /// <summary>
    /// The C/C++ editor's colouring of a line (016's LineColorizer over the language service's
    /// TokenizerAdapter, as SourceFile.GetParser makes it): each character gets its token's colour,
    /// blanks the plain text colour, nothing past the line is written, and an open block comment is
    /// carried to the next line through the returned state.
    /// </summary>
    [Fact]
    public void EachCharacterGetsItsTokensColourAndAnOpenCommentCarriesOver()
    {
        var scanner = new CppScanner(null, new CppLanguageService.CppLanguageServiceObject.TokenizerAdapter(new CppTokenizerWrapper(new Settings())), null, null);
        var colorizer = new LineColorizer(null, null, scanner, null, null, false);

        string line = "int a; /* x";
        var colours = new uint[line.Length + 4];
        for (int i = 0; i < colours.Length; i++)
            colours[i] = 99;
        int state;
        IntPtr text = Marshal.StringToHGlobalUni(line);
        try { state = colorizer.ColorizeLine(0, line.Length, text, 0, colours); }
        finally { Marshal.FreeHGlobal(text); }

        Assert.Equal((uint)CppTokenColor.Keyword, colours[0]);
        Assert.Equal((uint)CppTokenColor.Keyword, colours[2]);
        Assert.Equal((uint)CppTokenColor.Comment, colours[7]);
        Assert.Equal((uint)CppTokenColor.Comment, colours[line.Length - 1]);
        Assert.Equal(0u, colours[3]);
        Assert.Equal(99u, colours[line.Length]);

        text = Marshal.StringToHGlobalUni("y */ b");
        try { colorizer.ColorizeLine(1, 6, text, state, colours); }
        finally { Marshal.FreeHGlobal(text); }
        Assert.Equal((uint)CppTokenColor.Comment, colours[0]);
        Assert.NotEqual((uint)CppTokenColor.Comment, colours[5]);
    }
}
