/*
 * Checks that a custom formatting engine drops the style lines named in
 * IgnoredClangFormatStatements, reading the kept style from RemoteTextBuffer's private
 * m_Configuration field by reflection.
 */
using System.Reflection;
using Xunit;

public class ClangFormatStyleTests
{
    [Fact]
    public void TheFormattingEngineGetsTheStyleWithoutTheIgnoredStatements()
    {
        var host = new PathUtilities2();
        // Names are split on ";", and both listed lines disappear while the others keep their
        // order.
        host.Settings.FormattingEngine.IgnoredClangFormatStatements = "SortIncludes;IncludeBlocks";
        var formatter = host.CreateCustomFormattingEngine("BasedOnStyle: LLVM\nSortIncludes: true\nIndentWidth: 4\nIncludeBlocks: Regroup");
        var style = (string)typeof(RemoteTextBuffer).GetField("m_Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(formatter);
        Assert.Equal("BasedOnStyle: LLVM\nIndentWidth: 4", style);
    }
}
