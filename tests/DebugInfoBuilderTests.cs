/*
 * Checks how the debug info builder writes the test container for a build. A referenced project's
 * container is saved first, CreateProjectInfo is called with that project listed, and the written
 * container is loaded back. The assertions show that the project's own coverage entry comes first,
 * built from its project and intermediate directories, and the referenced container's entry
 * follows it.
 */
using System.IO;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces;
using Xunit;

public class DebugInfoBuilderTests
{
	[Fact]
	public void TestContainerOfMSBuildBuildHoldsOwnCoverageFirstThenReferencedOnes()
	{
		string dir = Path.Combine(Path.GetTempPath(), "dib-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		try
		{
			// A referenced project's container, as its own build wrote it.
			string referencedFile = Path.Combine(dir, "lib.vgdbtestcontainer");
			var referenced = new VisualGDBTestContainer
			{
				SettingsFile = Path.Combine(dir, "lib.vgdbsettings"),
				ExtendedInfo = new IDELevelProjectInfoForDebugging
				{
					ProjectSpecificInfo = new CMakeSpecificIDEInfo(),
					CodeCoverage = new[] { new CodeCoverageInfo { Directories = new CoverageDirectorySet { BaseDirectoryOnWindowsMachine = "/src/lib", BuildTimeDirectoryOnBuildMachine = "/build/lib" } } },
				},
			};
			// Saved with the same serializer that the test later uses to load the builder's
			// output.
			XmlTools.SaveObject(referenced, referencedFile, AppHost.TestContainerSerializer);

			string output = Path.Combine(dir, "out", "app.vgdbtestcontainer");
			// ProjectDir ends with a slash, yet the own entry's base directory comes back without
			// it; IntDir "obj" is joined under it to form the build-time directory.
			var context = new TestContainerGenerationContext
			{
				OutputFile = output,
				GenerateCoverageReports = true,
				ProjectDir = Path.Combine(dir, "app") + "/",
				IntDir = "obj",
				CoverageReportDirectory = "/tmp/coverage",
			};
			var projects = new[] { new ReferencedProjectInformation { TestContainerFile = referencedFile, TargetPath = "/build/lib/liblib.so" } };

			// The returned info carries the target path. The container itself is written to
			// OutputFile, under dir/out, which the test does not create beforehand.
			var info = DebugInfoBuilder.CreateProjectInfo(Path.Combine(dir, "app.vgdbsettings"), "/build/app", "app.sln", projects, context);
			Assert.Equal("/build/app", info.TargetPath);

			var container = XmlTools.LoadObject<VisualGDBTestContainer>(output, AppHost.TestContainerSerializer);
			Assert.Equal(Path.Combine(dir, "app.vgdbsettings"), container.SettingsFile);
			Assert.True(container.ExtendedInfo.CodeCoverageForMainProjectQueried);
			Assert.Equal(2, container.ExtendedInfo.CodeCoverage.Length);
			var own = container.ExtendedInfo.CodeCoverage[0].Directories;
			Assert.Equal(Path.Combine(dir, "app"), own.BaseDirectoryOnWindowsMachine);
			Assert.Equal(Path.Combine(dir, "app", "obj"), own.BuildTimeDirectoryOnBuildMachine);
			Assert.Equal("/tmp/coverage", own.RunTimeDirectoryOnTarget);
			// The referenced entry keeps the directories its own container was saved with.
			Assert.Equal("/build/lib", container.ExtendedInfo.CodeCoverage[1].Directories.BuildTimeDirectoryOnBuildMachine);
		}
		finally
		{
			// Removes the referenced container and the written output together.
			Directory.Delete(dir, true);
		}
	}
}
