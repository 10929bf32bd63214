/*
 * Round-trips .sln text through SolutionFile: the text is written to a temporary file, loaded,
 * saved, and read back as lines. One test checks that a ProjectConfigurationPlatforms row survives
 * saving even when its GUID has no Project entry in the file. The other checks that a file with no
 * SolutionConfigurationPlatforms section comes back line for line.
 */
using System;
using System.IO;
using Xunit;

public class SolutionFileTests
{
	const string Header = "Microsoft Visual Studio Solution File, Format Version 12.00\n" +
		"Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"app\", \"app\\app.vcxproj\", \"{11111111-1111-1111-1111-111111111111}\"\n" +
		"EndProject\n" +
		"Global\n";

	const string Footer = "\tEndGlobalSection\n" +
		"EndGlobal\n";

	const string ProjectConfigurations = "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n" +
		"\t\t{11111111-1111-1111-1111-111111111111}.Debug|VisualGDB.ActiveCfg = Debug|VisualGDB\n";

	static string[] SaveAndReadBack(string text)
	{
		// A GUID file name keeps parallel runs apart, and the finally block removes the file even
		// when loading or saving throws.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sln");
		try
		{
			File.WriteAllText(path, text);
			new SolutionFile(path).Save();
			return File.ReadAllLines(path);
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void SavingKeepsTheConfigurationRowsOfAProjectNotDeclaredInTheFile()
	{
		var lines = SaveAndReadBack(Header +
			"\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n" +
			"\t\tDebug|VisualGDB = Debug|VisualGDB\n" +
			"\tEndGlobalSection\n" +
			ProjectConfigurations +
			"\t\t{22222222-2222-2222-2222-222222222222}.Debug|VisualGDB.ActiveCfg = Debug|VisualGDB\n" +
			Footer);

		Assert.Contains("\t\t{22222222-2222-2222-2222-222222222222}.Debug|VisualGDB.ActiveCfg = Debug|VisualGDB", lines);
		Assert.Contains("\t\t{11111111-1111-1111-1111-111111111111}.Debug|VisualGDB.ActiveCfg = Debug|VisualGDB", lines);
	}

	[Fact]
	public void ASolutionWithoutASolutionConfigurationSectionIsSavedUnchanged()
	{
		string text = Header + ProjectConfigurations + Footer;

		// File.ReadAllLines does not return an empty entry for the final newline, so the expected
		// text is trimmed of it before splitting.
		Assert.Equal(text.TrimEnd('\n').Split('\n'), SaveAndReadBack(text));
	}
}
