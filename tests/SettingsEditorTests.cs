/*
 * Exercises the property tree builder and the page collection of the settings editor. The first
 * test registers string properties under category paths and checks how Complete orders and
 * flattens them. The second loads two sheets into pages, looks pages up by path, searches them by
 * text and exports their nodes. It then edits a value and checks the dirty state and when the edit
 * reaches the stored field.
 */
using System.Linq;
using GardaTec.Settings;
using Xunit;

public class SettingsEditorTests
{
    class Sheet : ObservablePropertySheet
    {
        /// <summary>
        /// Load calls Complete(true), so a sheet with a single chain of categories shows its
        /// properties directly. It returns the sheet itself so it can be passed straight to
        /// AddPage.
        /// </summary>
        public Sheet Load(ObservablePropertyTreeBuilder builder) { Nodes = builder.Complete(true); return this; }
    }

    class StringNode : ObservablePropertySheet.SinglePropertyNode<string>
    {
        public string Stored;
        public StringNode(string title, string stored = null, Sheet sheet = null) : base(sheet, title, title, null) { Stored = stored; }
        /// <summary>
        /// StoredValue reads and writes the public Stored field, so a test can see whether an edit
        /// has reached the store or is still pending in Value.
        /// </summary>
        protected override string StoredValue { get => Stored; set => Stored = value; }
    }

    static string[] Names(ObservablePropertySheet.NodeBase[] nodes) => nodes.Select(n => n.Name).ToArray();

    [Fact]
    public void TreeBuilderPutsSortedCategoriesBeforeSortedPropertiesAndFlattensASingleCategory()
    {
        var builder = new ObservablePropertyTreeBuilder();
        builder.RegisterNode(new StringNode("zeta"), "Build", "Output");
        builder.RegisterNode(new StringNode("Alpha"), "Build");
        builder.RegisterNode(new StringNode("beta"), "build", "Input");
        builder.RegisterNode(new StringNode("loose"), (string)null);

        var top = builder.Complete();
        // Names that differ only in case stay two separate categories. The property registered
        // with a null category goes into "Other", which is listed after them.
        Assert.Equal(new[] { "Build", "build", "Other" }, Names(top));
        var build = (ObservablePropertySheet.CategoryNode)top[0];
        // Inside Build, the Output subcategory comes before the Alpha property, even though
        // "Alpha" sorts first by name.
        Assert.Equal(new[] { "Output", "Alpha" }, build.Nodes.Select(n => n.Name).ToArray());

        var single = new ObservablePropertyTreeBuilder();
        single.RegisterNode(new StringNode("b"), "A", "B");
        single.RegisterNode(new StringNode("a"), "A", "B");
        // One chain of single categories collapses to the properties it ends in.
        Assert.Equal(new[] { "a", "b" }, Names(single.Complete(true)));
        Assert.Equal(new[] { "A" }, Names(single.Complete(false)));
    }

    [Fact]
    public void PagesWhoseOwnPropertiesMatchStayVisibleAndEditsCommitToTheStore()
    {
        var serialSheet = new Sheet();
        var b1 = new ObservablePropertyTreeBuilder();
        b1.RegisterNode(new StringNode("Baud rate", "115200", serialSheet), "Serial");
        var networkSheet = new Sheet();
        var b2 = new ObservablePropertyTreeBuilder();
        var host = new StringNode("Host name", "localhost", networkSheet);
        b2.RegisterNode(host, "Network");

        var collection = new ObservablePropertyPageCollection();
        var connection = collection.AddPage(null, "Connection", null);
        var serial = collection.AddPage(connection, "Serial", serialSheet.Load(b1));
        var network = collection.AddPage(null, "Network", networkSheet.Load(b2));
        int dirtyChanges = 0;
        // Counts every IsDirtyChanged event so the total can be checked after the edits and the
        // commit.
        collection.IsDirtyChanged += () => dirtyChanges++;

        Assert.Equal(new[] { "Connection", "Serial" }, serial.RecomputePath());
        Assert.Same(serial, collection.TryLocatePageByPath(serial.RecomputePath()));
        // A path is looked up from the top-level pages, so "Serial" alone finds nothing: that page
        // sits under Connection.
        Assert.Null(collection.TryLocatePageByPath(new[] { "Serial" }));
        // Connection was added without a sheet, so it has no property nodes of its own.
        Assert.Null(connection.TopLevelPropertyNodes);

        var pages = new NodeFilterManager<ObservablePropertyPageCollection.PageNode>();
        pages.Nodes.AddRange(collection.TopLevelNodes);
        // Only "Baud rate" matches "BAUD", so the match is not case-sensitive and the count is 1;
        // "parity" below matches nothing and gives 0.
        Assert.Equal(1, collection.ApplyMatchCounts("BAUD"));
        pages.Root.FilterText = "BAUD";
        Assert.False(((ITreeItem)serial).FilterMatched);
        Assert.False(((ITreeItem)connection).FilterMatched);
        Assert.True(((ITreeItem)network).FilterMatched);
        Assert.Equal(0, collection.ApplyMatchCounts("parity"));

        var all = new NodeFilterManager<ObservablePropertySheet.NodeBase>();
        collection.ExportAllNodes(all.Nodes);
        Assert.Equal(new[] { "Baud rate", "Host name" }, all.Nodes.Select(n => n.Name).ToArray());

        // Setting the value it already holds leaves the collection clean.
        host.Value = "localhost";
        Assert.False(collection.IsDirty);
        host.Value = "board";
        Assert.True(collection.IsDirty);
        // Until Commit runs, the store still holds the old value.
        Assert.Equal("localhost", host.Stored);
        collection.Commit();
        Assert.Equal("board", host.Stored);
        Assert.False(collection.IsDirty);
        // Each edit reports a change, and so does the commit of each sheet.
        Assert.Equal(4, dirtyChanges);
    }
}
