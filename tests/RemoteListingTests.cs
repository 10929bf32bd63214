using Xunit;

public class RemoteListingTests
{
	[Fact]
	public void GnuStatLineOfSymbolicLinkGivesNameTargetTypeAndPermissions()
	{
		var stat = new StatCommands(StatCommands.ShellFlavor.GnuNullDelimited, EnvironmentVariables.CShell);
		Assert.StartsWith("env LANG=C cd \"/home/u/a \\\"b\\\"\" && find . ", stat.BuildListCommand("/home/u/a \"b\""));

		var entry = stat.ParseStatLine("StatEntryL:|'./lib' -> '/opt/lib'|1700000000|2049|7|a1ff|777");
		Assert.Equal("lib", entry.Path);
		Assert.Equal("/opt/lib", entry.SymbolicLinkTarget);
		Assert.Equal(StatCommands.FileType.SymbolicLink, entry.Type);
		Assert.Equal(1700000000L, entry.WriteTime);
		Assert.Equal(7L, entry.FileSize);
		Assert.Equal(511, entry.UnixPermissions);
	}

	[Fact]
	public void StatLineWithBadNumberGivesEmptyEntry()
	{
		var stat = new StatCommands(StatCommands.ShellFlavor.GnuNewlineDelimited, EnvironmentVariables.Default);
		Assert.Null(stat.ParseStatLine("StatEntryL:|'x'|notatime|2049|7|81a4|644").Path);
		Assert.Equal(StatCommands.FileType.File, stat.ParseStatLine("StatEntryL:|'x'|1|2049|7|81a4|644").Type);
	}
}
