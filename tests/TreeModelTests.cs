/*
 * Checks generic tree models on small in-memory trees. The tests cover text filtering that keeps
 * ancestors of a match, a refresh deferred to the end of a scope, and selection events that fire
 * only on a real change. They also cover per-phase subtree evaluation and a tree filter controller
 * over highlightable nodes. Most tests attach nodes to a model, make one change and assert which
 * nodes are hidden or which events fired.
 */
using System.Linq;
using Xunit;

public class TreeModelTests
{
    /// <summary>
    /// Test node that takes its children in the constructor; Hidden exposes
    /// ITreeItem.FilterMatched, which these tests treat as true for a filtered-out node.
    /// </summary>
    class Node : ContainerTreeNode<Node>
    {
        public Node(string name, params Node[] children) : base(name)
        {
            ChildNodes.AddRange(children);
        }

        public bool Hidden => ((ITreeItem)this).FilterMatched;
    }

    [Fact]
    public void TextFilterHidesNodesThatNeitherMatchNorHoldAMatch()
    {
        var gamma = new Node("gamma");
        var beta = new Node("beta");
        var alpha = new Node("alpha", beta, gamma);
        var delta = new Node("delta");
        var tree = new NodeFilterManager<Node>();
        tree.Nodes.Add(alpha);
        tree.Nodes.Add(delta);

        // Matching ignores case, so "GAM" finds gamma. Alpha stays visible because it holds gamma,
        // while beta and the top-level delta are hidden.
        tree.Root.FilterText = "GAM";

        Assert.False(gamma.Hidden);
        Assert.False(alpha.Hidden);
        Assert.True(beta.Hidden);
        Assert.True(delta.Hidden);
        Assert.Equal("GAM", tree.Caption);
        // Top-level nodes such as alpha are at depth 0, so gamma, one level down, is 1.
        Assert.Equal(1, ((ITreeItem)gamma).Depth);

        tree.Root.FilterText = "";

        Assert.False(beta.Hidden);
        Assert.False(delta.Hidden);
    }

    [Fact]
    public void ParentMatchShowsWholeSubtreeAndSuspendedChangesApplyOnce()
    {
        var child = new Node("child");
        var parent = new Node("parent", child);
        var tree = new NodeFilterManager<Node>();
        tree.Nodes.Add(parent);

        // Inside the SuspendRefresh scope, filter changes and added nodes are not applied; the
        // filter runs once, when the using block disposes the scope.
        using (tree.SuspendRefresh())
        {
            tree.Root.FilterText = "parent";
            // Still unfiltered: the filter runs when the scope ends.
            Assert.False(child.Hidden);
            tree.Nodes.Add(new Node("other"));
        }

        Assert.False(parent.Hidden);
        Assert.False(child.Hidden);
        // The node added while refresh was suspended is filtered with the rest when the scope
        // ends.
        Assert.True(tree.Nodes.Single(n => n.Name == "other").Hidden);
    }

    [Fact]
    public void SelectionChangeReportsNewAndPreviousNodeOnce()
    {
        var a = new Node("a");
        var b = new Node("b");
        var tree = new NodeStore<Node>();
        tree.Nodes.Add(a);
        tree.Nodes.Add(b);
        int raised = 0;
        SelectionChangedArgs<Node, SelectionInfo> last = null;
        tree.SelectionChanged += (s, e) => { raised++; last = e; };

        tree.SelectedNode = a;
        tree.SelectedNode = b;
        // Setting b again raises no event, so the count stays at two and the last event still
        // names a as the previous node.
        tree.SelectedNode = b;

        Assert.Equal(2, raised);
        Assert.Same(b, last.CurrentValue);
        Assert.Same(a, last.HistoricValue);
        Assert.Equal(new[] { b }, tree.SelectedNodes);
    }

    [Fact]
    public void SubtreeEvaluationRules()
    {
        var leaf = new GridItem("leaf");
        var inner = new GridItem("inner");
        inner.Children.Add(leaf);
        var root = new GridItem("root") { IsExpanded = false };
        root.Children.Add(inner);

        // Deploy keeps the node but hides everything below it.
        Assert.True(NodeFlags.EvaluateSubtree(root, i => i == inner ? ProgressPhase.Deploy : ProgressPhase.Build, true));
        Assert.False(inner.IsFilteredOut);
        Assert.True(leaf.IsFilteredOut);
        Assert.False(root.IsFilteredOut);
        Assert.True(root.IsExpanded);

        // Connect hides the subtree even if a descendant would match.
        Assert.False(NodeFlags.EvaluateSubtree(root, i => i == root ? ProgressPhase.Connect : ProgressPhase.Start));
        Assert.True(leaf.IsFilteredOut);

        bool? cached = null;
        // With Finish, ResolveResult returns true and leaves cached null; with Build and a null
        // cache it returns null.
        Assert.True(NodeFlags.ResolveResult(ref cached, ProgressPhase.Finish));
        Assert.Null(cached);
        Assert.Null(NodeFlags.ResolveResult(ref cached, ProgressPhase.Build));
    }

    [Fact]
    public void TreeFilterBoxShowsMatchesAndTheirParents()
    {
        var uart = new Dravidor.GUI.WPF.TreeView.HighlightableTreeNode("uart.c");
        var spi = new Dravidor.GUI.WPF.TreeView.HighlightableTreeNode("spi.c");
        var drivers = new Dravidor.GUI.WPF.TreeView.HighlightableTreeNode("drivers");
        drivers.Children.Add(uart);
        drivers.Children.Add(spi);
        var main = new Dravidor.GUI.WPF.TreeView.HighlightableTreeNode("main.c");
        var app = new Dravidor.GUI.WPF.TreeView.HighlightableTreeNode("app");
        app.Children.Add(main);
        var tree = new Dravidor.GUI.Portable.Converters.LinearTreePresenterWithEvents();
        tree.RootItems.Add(drivers);
        tree.RootItems.Add(app);
        var filter = new Dravidor.GUI.WPF.FilesAndLists.HighlightableTreeFilterController<Dravidor.GUI.WPF.TreeView.HighlightableTreeNode>(tree, System.ConsoleColor.Yellow);

        filter.TextFilter = "UART";

        // A matching leaf stays visible, and so does the folder that holds it.
        Assert.False(uart.IsFilteredOut);
        Assert.False(drivers.IsFilteredOut);
        Assert.True(spi.IsFilteredOut);
        Assert.True(app.IsFilteredOut);
        Assert.True(main.IsFilteredOut);

        filter.TextFilter = "";

        // GetAllNodesRecursively walks every level, so the check covers folders and files alike.
        Assert.All(tree.GetAllNodesRecursively(), n => Assert.False(n.IsFilteredOut));
    }
}
