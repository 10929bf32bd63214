/*
 * Exercises the tracepoint list's node collection with in-memory tags instead of real sources. One
 * test rebuilds the tree grouped by folder, then toggles a folder and moves a node into it. The
 * other checks that a user's collapse is kept while an expansion scope tracks the folder. The
 * collection writes state back into the tag objects, so assertions read it from them.
 */
using System.Linq;
using GardaTec.Debugging.Tracing.ToolWindows;
using GardaTec.Debugging.Tracing.ToolWindows.Models;
using VisualGDBExtensibility;
using Xunit;
using ZalmeZa.Debugging.Tracing;

/// <summary>
/// The tracepoint list (TracepointListToolControl's CodedTracepointNodeCollection): the tracepoint
/// tags found in the sources, in their virtual folders, enabled and moved through the list.
/// </summary>
public class TracepointListTests
{
    /// <summary>
    /// Stub tag source: every tag is in main.c under symbol main at level 1, with no attached
    /// tracepoint and a Delete that does nothing.
    /// </summary>
    class Tag : ITagSource
    {
        public Tag(string name, int line, string state, params string[] folder) { Name = name; Location = new FileAndLine("main.c", line); State = state; FolderPath = folder; }
        public string Name { get; set; }
        public FileAndLine Location { get; }
        public string Symbol => "main";
        public int Level { get; set; } = 1;
        public string[] FolderPath { get; set; }
        public string State { get; set; }
        public TracepointGroup AttachedTracepoint => null;
        public void Delete() { }
    }

    [Fact]
    public void FolderCheckBoxEnablesItsTracepointsAndMovesEditTheirTags()
    {
        // State "1" is enabled and "0" disabled; c has no folder path, so it becomes a top-level
        // node after the io folder.
        Tag a = new Tag("a", 1, "1", "io"), b = new Tag("b", 2, "0", "io"), c = new Tag("c", 3, "x > 2");
        var list = new CodedTracepointNodeCollection(null, null) { ConfirmTracepointMoves = false };
        list.RebuildNodes(new ITagSource[] { c, b, a }, TracepointGroupingMode.ByFolder);

        var folder = (TracepointFolderNode)list.Tree.Nodes[0];
        Assert.Equal("io", folder.Name);
        Assert.Equal(new[] { "a", "b" }, folder.Children.Select(n => n.Name));
        // A folder with an enabled and a disabled tracepoint is mixed, as is a tag with a condition.
        Assert.Null(folder.IsChecked);
        Assert.Null(list.Tree.Nodes[1].IsChecked);

        // Checking the folder writes "1" into every child tag, so b turns enabled and the folder's
        // check moves from mixed (null) to true.
        folder.IsChecked = true;
        Assert.Equal("1", b.State);
        Assert.True(folder.IsChecked);

        // Dropping top-level c onto a folder child gives c that child's folder path, leaving the
        // folder as the only root node, with c after a and b.
        list.MoveNodes(new[] { list.Tree.Nodes[1] }, folder.Children[0]);
        Assert.Equal(new[] { "io" }, c.FolderPath);
        Assert.Equal(new[] { "a", "b", "c" }, ((TracepointFolderNode)list.Tree.Nodes.Single()).Children.Select(n => n.Name));
    }

    [Fact]
    public void FolderCollapsedWhileAScopeTracksItKeepsTheUsersChoice()
    {
        var list = new CodedTracepointNodeCollection(null, null);
        list.RebuildNodes(new ITagSource[] { new Tag("a", 1, "1", "io") }, TracepointGroupingMode.ByFolder);
        var folder = list.Tree.Nodes[0];
        list.NodeExpansionManager.CreateScope("filters").TrackNode(folder);

        // ItemState.UserAction marks the collapse as the user's own, and that is what the stored
        // state must keep.
        folder.SetIsExpandedFromGUIThread(false, ItemState.UserAction);

        Assert.False(list.NodeExpansionManager.StoredStates.Single().IsExpanded);
    }
}
