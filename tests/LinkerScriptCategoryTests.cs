/*
 * Checks that a category built from CMake project data lists the data's linker script as its
 * single item under a fixed unique ID, and lists nothing when no script is set.
 */
using Xunit;

public class LinkerScriptCategoryTests
{
	[Fact]
	public void AnExecutableWithALinkerScriptShowsItUnderItsCategory()
	{
		var data = new FrameworkKinds.CMakeProjectData { LinkerScript = "/proj/STM32F4.ld" };
		var category = new LinkerScriptCategory(null, null, data);

		Assert.Equal("vfilter:Linker Scripts", category.UniqueID);
		var item = Assert.IsType<LinkerScriptItem>(Assert.Single(category.Items));
		Assert.Equal("/proj/STM32F4.ld", item.Path);
	}

	[Fact]
	public void AnExecutableWithoutALinkerScriptGivesAnEmptyCategory()
	{
		var category = new LinkerScriptCategory(null, null, new FrameworkKinds.CMakeProjectData());

		Assert.Empty(category.Items);
	}
}
