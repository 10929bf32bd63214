using System.Runtime.Serialization;
using CppProjectEngine.CodeExplorer;
using Dravidor.GUI.WPF.TreeView;
using Xunit;

public class OutlineDetailsFilterTests
{
    /// <summary>
    /// The text filter of the Code Explorer's outline details pane (021's CodeExplorerOutlineDetailsView
    /// and its FilterController, over LinearTreePresenterWithEvents.ApplyVisibility): a matching node
    /// stays, a node that does not match stays only for a matching descendant, and clearing the
    /// filter shows every node again.
    /// </summary>
    [Fact]
    public void TheTextFilterKeepsMatchesAndTheNodesLeadingToThem()
    {
        var service = (CppLanguageService.CppLanguageServiceObject)FormatterServices.GetUninitializedObject(typeof(CppLanguageService.CppLanguageServiceObject));
        typeof(CppLanguageService.CppLanguageServiceObject).GetField("<InnerService>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(service, new PathUtilities2());
        var view = new CppLanguageService.CodeExplorer.CodeExplorerOutlineDetailsView(service, new GlobalSymbolPersistence(new PathUtilities2(), null));

        var reader = new HighlightableTreeNode("uart_read");
        var writer = new HighlightableTreeNode("uart_write");
        var callers = new HighlightableTreeNode("callers");
        callers.Children.Add(reader);
        var other = new HighlightableTreeNode("spi_init");
        var otherCallers = new HighlightableTreeNode("callers");
        otherCallers.Children.Add(other);
        view.DetailNodes.RootItems.Add(callers);
        view.DetailNodes.RootItems.Add(writer);
        view.DetailNodes.RootItems.Add(otherCallers);

        view.DetailFilter.TextFilter = "uart";

        Assert.False(reader.IsFilteredOut);
        Assert.False(callers.IsFilteredOut);
        Assert.False(writer.IsFilteredOut);
        Assert.True(other.IsFilteredOut);
        Assert.True(otherCallers.IsFilteredOut);

        view.DetailFilter.TextFilter = "";
        Assert.All(view.DetailNodes.GetAllNodesRecursively(), n => Assert.False(n.IsFilteredOut));
    }
}
