/*
 * Checks how StatCommands builds a remote file-listing command and parses the StatEntryL lines it
 * prints. One test runs the command under /bin/sh on a real temporary folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class RemoteListingTests
{
	[Fact]
	public void GnuStatLineOfSymbolicLinkGivesNameTargetTypeAndPermissions()
	{
		var stat = new StatCommands(StatCommands.ShellFlavor.GnuNullDelimited, EnvironmentVariables.CShell);
		// The path is quoted with its inner quotes escaped, and the command sets LANG=C through
		// env before changing into that directory.
		Assert.StartsWith("env LANG=C cd \"/home/u/a \\\"b\\\"\" && find . ", stat.BuildListCommand("/home/u/a \"b\""));

		// Fields are separated by |, the first holding the quoted name with an arrow to the link
		// target; the leading ./ is dropped from the path.
		var entry = stat.ParseStatLine("StatEntryL:|'./lib' -> '/opt/lib'|1700000000|2049|7|a1ff|777");
		Assert.Equal("lib", entry.Path);
		Assert.Equal("/opt/lib", entry.SymbolicLinkTarget);
		Assert.Equal(StatCommands.FileType.SymbolicLink, entry.Type);
		Assert.Equal(1700000000L, entry.WriteTime);
		Assert.Equal(7L, entry.FileSize);
		// 511 is octal 777, as in the last field.
		Assert.Equal(511, entry.UnixPermissions);
	}

	[Fact]
	public void StatLineWithBadNumberGivesEmptyEntry()
	{
		var stat = new StatCommands(StatCommands.ShellFlavor.GnuNewlineDelimited, EnvironmentVariables.Default);
		// A non-numeric write time leaves an empty entry with a null Path, while the same line
		// with a number parses as a file.
		Assert.Null(stat.ParseStatLine("StatEntryL:|'x'|notatime|2049|7|81a4|644").Path);
		Assert.Equal(StatCommands.FileType.File, stat.ParseStatLine("StatEntryL:|'x'|1|2049|7|81a4|644").Type);
	}

	[Fact]
	public void ListingAFolderWhileFollowingLinksGivesItsEntriesInAGnuShell()
	{
		string dir = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		try
		{
			File.WriteAllText(Path.Combine(dir, "main.c"), "int main() { return 0; }\n");
			var stat = new StatCommands(StatCommands.ShellFlavor.GnuNullDelimited, EnvironmentVariables.Default);
			string script = Path.Combine(dir, "list.sh");
			// The command built with true is written to a script so that /bin/sh runs it as a
			// file.
			File.WriteAllText(script, stat.BuildListCommand(dir, true) + "\n");
			string output;
			using (var process = Process.Start(new ProcessStartInfo("/bin/sh", script) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
			}

			// Only StatEntryL lines are parsed, and any other output is skipped.
			var names = output.Split('\n').Where(l => l.StartsWith("StatEntryL:")).Select(l => stat.ParseStatLine(l).Path).ToArray();
			Assert.Contains("main.c", names);
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}
