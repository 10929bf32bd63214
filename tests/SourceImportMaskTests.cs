using System.Linq;
using Xunit;

/// <summary>
/// The Linux source import page downloads the remote sources with its excluded masks turned into
/// rules ("-*.o" ...) followed by FileEntry3.IncludeEverything: the exclusions must still leave
/// their files out, and everything else comes in.
/// </summary>
public class SourceImportMaskTests
{
	static FileEntry3[] PageRules(string excludedMasks) =>
		excludedMasks.Split(';').Where(m => m != "").Select(m => FileEntry3.CreateManualExclusion("-" + m, false)).Concat(new[] { FileEntry3.IncludeEverything }).ToArray();

	[Fact]
	public void ExclusionsBeforeIncludeEverythingLeaveTheirFilesOut()
	{
		var rules = PageRules("*.o;;*.tmp");
		Assert.False(FileEntry3.IsSelected(rules, "src/main.o"));
		Assert.False(FileEntry3.IsSelected(rules, "build.TMP"));
		Assert.True(FileEntry3.IsSelected(rules, "src/main.c"));
	}

	[Fact]
	public void ExclusionsAloneKeepTheRestAndIncludesAloneSelectOnlyTheirFiles()
	{
		Assert.True(FileEntry3.IsSelected(FileEntry3.CreateMasks(new[] { "*.o" }, true), "a.c"));
		var includes = FileEntry3.CreateMasks(new[] { "*.c", "*.h" }, false);
		Assert.True(FileEntry3.IsSelected(includes, "x/y.h"));
		Assert.False(FileEntry3.IsSelected(includes, "x/y.o"));
	}
}
