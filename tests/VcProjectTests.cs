/*
 * Writes a two-configuration project file to a temp path and reads and edits it through
 * BuildTarget3, deleting every written file in finally blocks. One test reads, sets and saves a
 * property per configuration. The other edits files and folders in a BeginEdit scope and checks
 * the project file and its .filters companion once the scope is disposed.
 */
using System.IO;
using Xunit;

public class VcProjectTests
{
	/// <summary>
	/// BSP_VERSION is 1.0 in the common group and 1.1 in the group conditioned on
	/// Release|VisualGDB.
	/// </summary>
	const string ProjectText = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Project DefaultTargets=""Build"" ToolsVersion=""15.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <ItemGroup Label=""ProjectConfigurations"">
    <ProjectConfiguration Include=""Debug|VisualGDB""><Configuration>Debug</Configuration><Platform>VisualGDB</Platform></ProjectConfiguration>
    <ProjectConfiguration Include=""Release|VisualGDB""><Configuration>Release</Configuration><Platform>VisualGDB</Platform></ProjectConfiguration>
  </ItemGroup>
  <PropertyGroup><BSP_VERSION>1.0</BSP_VERSION></PropertyGroup>
  <PropertyGroup Condition=""'$(Configuration)|$(Platform)' == 'Release|VisualGDB'""><BSP_VERSION>1.1</BSP_VERSION></PropertyGroup>
</Project>";

	[Fact]
	public void PropertiesAreReadAndWrittenPerConfiguration()
	{
		string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vcxproj");
		File.WriteAllText(file, ProjectText);
		try
		{
			var project = new BuildTarget3(file);
			Assert.Equal(new[] { "Debug|VisualGDB", "Release|VisualGDB" }, project.ConfigurationNames);
			// Debug, listed first, is the active configuration after loading.
			Assert.Equal("Debug|VisualGDB", project.ActiveConfiguration);
			Assert.Equal("1.0", project.GetPropertyValue("Debug|VisualGDB", "BSP_VERSION"));
			// The conditioned group comes later and overrides the common value for its configuration only.
			Assert.Equal("1.1", project.GetPropertyValue("Release|VisualGDB", "BSP_VERSION"));

			// The Debug-only write leaves both the unconditioned group and the Release group
			// unchanged, which the reload checks.
			project.SetPropertyValue("Debug|VisualGDB", "BSP_VERSION", "2.0");
			project.Save();

			var reloaded = new BuildTarget3(file);
			Assert.Equal("2.0", reloaded.GetPropertyValue("Debug|VisualGDB", "BSP_VERSION"));
			Assert.Equal("1.1", reloaded.GetPropertyValue("Release|VisualGDB", "BSP_VERSION"));
			Assert.Equal("1.0", reloaded.GetPropertyValue(null, "BSP_VERSION"));
			// Name is the file name without .vcxproj, here a random temp name.
			Assert.Equal(Path.GetFileNameWithoutExtension(file), reloaded.Name);
		}
		finally
		{
			File.Delete(file);
		}
	}

	[Fact]
	public void EditAddsFilesUnderFiltersAndRemovesFolders()
	{
		string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vcxproj");
		File.WriteAllText(file, ProjectText);
		try
		{
			// Disposing the edit scope writes both files, so they are read only after the using
			// block.
			using (var edit = new BuildTarget3(file).BeginEdit(null))
			{
				edit.CategorizedFolders.Sources.AddFile("main.cpp");
				edit.CategorizedFolders.Headers.AddFile("main.h");
				// The folder and its file are removed again within the same edit, so neither the
				// file nor the filter name appears in the output.
				edit.RootFolder.AddFolder("Java Source Files").AddFile(@"java\App.java");
				Assert.True(edit.ContainsFileWithName("main.h"));
				edit.RootFolder.RemoveSubfolderByName("Java Source Files");
			}
			string project = File.ReadAllText(file), filters = File.ReadAllText(file + ".filters");
			Assert.Contains("<ClCompile Include=\"main.cpp\"", project);
			Assert.Contains("<ClInclude Include=\"main.h\"", project);
			Assert.DoesNotContain("App.java", project);
			// main.h, added through the Headers category, is placed under the Header Files filter.
			Assert.Contains("<Filter>Header Files</Filter>", filters);
			Assert.DoesNotContain("Java Source Files", filters);
		}
		finally
		{
			File.Delete(file);
			File.Delete(file + ".filters");
		}
	}
}
