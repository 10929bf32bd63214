using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// The .mbedignore files that keep paths out of an mbed build: a pattern of the ignore file in any
/// parent folder, matched against the path relative to that folder or one of its parent folders.
/// </summary>
public class IgnoreFileMatcherTests
{
	[Fact]
	public void APatternExcludesTheMatchingFilesAndEverythingUnderAMatchingFolder()
	{
		string dir = Path.Combine(Path.GetTempPath(), "IgnoreFileMatcherTests");
		if (Directory.Exists(dir))
			Directory.Delete(dir, true);
		Directory.CreateDirectory(Path.Combine(dir, "drivers", "usb"));
		File.WriteAllLines(Path.Combine(dir, ".mbedignore"), new[] { "# comment", "", "drivers/*", "test_?.cpp" });
		File.WriteAllLines(Path.Combine(dir, "drivers", "usb", ".mbedignore"), new[] { "*.c" });

		var matcher = new IgnoreFileMatcher(".mbedignore");
		var rules = new List<IgnoreFileMatcher.IgnoreRule>();
		Assert.True(matcher.IsIgnored(Path.Combine(dir, "drivers", "usb", "host.c"), rules));
		Assert.Equal(2, rules.Count);
		Assert.Contains(rules, r => r.Pattern == "drivers/*" && r.MbedIgnoreFilePath == Path.Combine(dir, ".mbedignore"));

		Assert.True(matcher.IsIgnored(Path.Combine(dir, "test_1.cpp"), null));
		Assert.False(matcher.IsIgnored(Path.Combine(dir, "test_10.cpp"), null));
		Assert.False(matcher.IsIgnored(Path.Combine(dir, "main.cpp"), null));
	}
}
