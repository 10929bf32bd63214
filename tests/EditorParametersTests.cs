/*
 * Checks the indentation helpers of editing parameters built from a tab size of 4 and a use-tabs
 * flag. They expand tabs to the next tab stop, grow or shrink an indent by one stop, and produce
 * the formatting edit that turns leading spaces into tabs.
 */
using System.Collections.Generic;
using Xunit;
using ZalmeZa.Editor.Interfaces;

public class EditorParametersTests
{
    [Fact]
    public void ConvertsTabsAndIndentsByTabStops()
    {
        var spaces = new EditingParameters(4, false);
        Assert.Equal("    x", spaces.ConvertTabsToSpaces("\tx"));
        // "ab" ends at column 2, so the tab pads two spaces to reach column 4.
        Assert.Equal("ab  c", spaces.ConvertTabsToSpaces("ab\tc"));
        // With true, six spaces shrink to the stop below at 4; with false, two spaces grow to the
        // next stop, also 4.
        Assert.Equal("    ", spaces.DoUpdateIndent("      ", true));
        Assert.Equal("    ", spaces.DoUpdateIndent("  ", false));

        var tabs = new EditingParameters(4, true);
        var edits = new List<TextReplacement>();
        tabs.ComputeSpacesToTabsConversion(3, "         x", edits);
        var edit = Assert.Single(edits);
        Assert.Equal("\t\t", edit.NewText);
        Assert.Equal(3, edit.RangeToReplace.InclusiveStart.Line);
        Assert.Equal(8, edit.RangeToReplace.ExclusiveEnd.CharOffset);
        Assert.Equal(EditKind.Formatting, edit.Kind);
    }

    [Fact]
    public void DecreasingAMixedIndentStopsAtTheTabStop()
    {
        var tabs = new EditingParameters(4, true);
        // A space, three tabs and two spaces reach column 14. Decreasing goes back to stop 12,
        // which the prefix without the two trailing spaces already reaches.
        Assert.Equal(" \t\t\t", tabs.DoUpdateIndent(" \t\t\t  ", true));
    }
}
