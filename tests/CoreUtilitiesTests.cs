using System;
using System.IO;
using Xunit;

public class CoreUtilitiesTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "s11-" + Guid.NewGuid().ToString("N"));

    public CoreUtilitiesTests()
    {
        Directory.CreateDirectory(_Dir);
    }

    public void Dispose()
    {
        if (Directory.Exists(_Dir))
            Directory.Delete(_Dir, true);
    }

    [Fact]
    public void CleanerDeletesADirectoryTree()
    {
        var tree = Path.Combine(_Dir, "obj");
        Directory.CreateDirectory(Path.Combine(tree, "Debug", "sub"));
        File.WriteAllText(Path.Combine(tree, "Debug", "a.o"), "x");
        File.WriteAllText(Path.Combine(tree, "Debug", "sub", "b.o"), "y");

        Cleaner.DeleteToTrash(tree, null);

        Assert.False(Directory.Exists(tree));
    }

    [Fact]
    public void CleanerCountsAMissingPathAsAFailureUnlessToldToIgnoreIt()
    {
        var missing = Path.Combine(_Dir, "nothing-here");

        var ex = Assert.Throws<Exception>(() => Cleaner.DeleteToTrash(missing, null));
        Assert.Equal("Failed to delete 1 items.", ex.Message);
        Cleaner.DeleteToTrash(missing, null, true);
    }

    [Fact]
    public void CommonDirectoryEndsAtTheLastSharedSeparator()
    {
        Assert.Equal("/src/app", NativePath.GetCommonDirectory(new[] { "/src/app/main.c", "/src/APP/mod.c", "/src/app/modem.c" }));
        Assert.Null(NativePath.GetCommonDirectory(new[] { "a.c", "b.c" }));
    }

    [Fact]
    public void StringTableGivesBackEachInternedString()
    {
        var table = new StringTable();
        int first = table.Intern("main.c");
        int second = table.Intern("util.h");

        Assert.Equal(first, table.Intern("main.c"));
        Assert.Equal(0, table.Intern(""));
        Assert.Equal("main.c", table.GetString(first));
        Assert.Equal("util.h", table.GetString(second));
        Assert.Equal("", table.GetString(0));
        Assert.Equal(-1, table.FindOffset("other"));

        var decoder = new ResourceDecoder(table.ToByteArray());
        Assert.Equal("util.h", decoder.GetString(second));
    }

    [Fact]
    public void UnixSecondsCountFromTheEpochAndClampBeforeIt()
    {
        Assert.Equal(86400, new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToUnixSeconds());
        Assert.Equal(0L, new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToUnixSecondsLong());
    }

    [Fact]
    public void PathsCompareAcrossSlashesAndCase()
    {
        Assert.True(NativePath.ArePathsEqual(@"C:\Work\Proj\main.c", "c:/work/proj/./main.c"));
        Assert.False(NativePath.ArePathsEqual(@"C:\Work\Proj\main.c", @"C:\Work\main.c"));
        Assert.Equal("../lib/x.c", PathUtil.Transform("/home/u/app", "/home/u/lib/x.c", PathUtil.PathSemanticsOptions.Relative, MeldeTia.Tools.PathSemanticsFlags.Default));
        Assert.Equal("/opt/x.c", PathUtil.Transform("/home/u/app", "/opt/x.c", PathUtil.PathSemanticsOptions.FullPath, MeldeTia.Tools.PathSemanticsFlags.Default));
    }

    [Fact]
    public void MergedToolFlagsJoinBothSidesAndTakeTheNewLinkerScript()
    {
        var device = new BSPEngine.ToolFlags { COMMONFLAGS = "-mcpu=cortex-m4", LinkerScript = "flash.ld", AdditionalLibraries = new[] { "m" } };
        var merged = device.Merge(new BSPEngine.ToolFlags { COMMONFLAGS = "-g", LinkerScript = "ram.ld", AdditionalLibraries = new[] { "c" } });

        var snapshot = new LinkerFlagsSnapshot(merged, merged.LinkerScript);

        Assert.Equal("-mcpu=cortex-m4 -g", merged.COMMONFLAGS);
        Assert.Equal(new[] { "m", "c" }, snapshot.Libraries);
        Assert.Equal("ram.ld", snapshot.Label);
        Assert.Equal("flash.ld", device.LinkerScript);
        Assert.Equal("-Tram.ld -lm -lc", merged.GetEffectiveLDFLAGS(BSPEngine.ToolFlags.LDFlagComponent.All & ~BSPEngine.ToolFlags.LDFlagComponent.DeviceSpecificSettings));
    }

    [Fact]
    public void IndentationMovesALineFromOnePrefixToAnother()
    {
        // Four spaces (4 columns) against an old prefix of two tabs (8) and a new prefix of two
        // spaces: no text match, so 2 + (8 - 4) = 6 columns.
        Assert.Equal("      ", Indentation.MergeIndentation("    ", "\t\t", "  ", new IndentOptions(4, false)));
        Assert.Equal("\t  ", Indentation.MergeIndentation("    ", "\t\t", "  ", new IndentOptions(4, true)));
        Assert.Equal("  \t", Indentation.MergeIndentation("\t", "\t\t", "  ", new IndentOptions(4, false)));
    }
}
