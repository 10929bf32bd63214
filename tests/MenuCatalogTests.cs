using System.Linq;
using Xunit;

public class MenuCatalogTests
{
	[Fact]
	public void TestFileNodeMenuOffersEnableSelectedTests()
	{
		// A test file node's menu id (ProjectTreeCommand.TestEnableMenu) gives the one command that
		// its handler enables.
		var menu = MenuCatalog.GetMenuFor(ProjectTreeCommand.TestEnableMenu);

		Assert.NotNull(menu);
		var item = Assert.Single(menu.Children);
		Assert.Equal("Enable Selected Test(s)", item.Text);
		Assert.Equal(ProjectTreeCommand.EnableSelectedTests, item.Command);
	}

	[Fact]
	public void MenuIdsOfOtherCommandTypesOrPlainNumbersGiveNoMenu()
	{
		// Only the boxed enum type decides: the same number as a plain int or as a command of
		// another enum is no menu id.
		Assert.Null(MenuCatalog.GetMenuFor((int)ProjectTreeCommand.TestEnableMenu));
		Assert.Null(MenuCatalog.GetMenuFor(KernelCommand.ReloadProject));
		Assert.Null(MenuCatalog.GetMenuFor(null));
	}

	[Fact]
	public void SubmenusShareTheAddMenu()
	{
		var folder = MenuCatalog.GetMenuFor(ProjectTreeCommand.FolderMenu);
		var flash = MenuCatalog.GetMenuFor(CommandId.FlashMenu);

		Assert.Same(MenuCatalog.AddMenu, folder.Children.First());
		Assert.Same(MenuCatalog.AddMenu, flash.Children.Last());
		Assert.Equal("Add", MenuCatalog.AddMenu.Text);
	}
}
