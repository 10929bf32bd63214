using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

public class SemanticOutlineTests
{
    const string OldText = "int a() {\n  return 1;\n}\nint b() {\n  return 2;\n}\nint d() {\n  return 4;\n}\n";
    const string NewText = "int a() {\n  return 10;\n}\nint c() {\n  int x = 3;\n  return x;\n}\nint d() {\n  return 4;\n}\n";

    class Node : ISemanticOutlineNode
    {
        public Node(string name, int startLine, int endLine, params ISemanticOutlineNode[] children)
        {
            ChildNodes = children;
            Name = new LocalVisitableNodeName(null, name);
            DisplayName = name;
            EntireRange = new SourceRange(new SourceCoordinates(startLine, 0), new SourceCoordinates(endLine, 0));
            PrimaryLocation = new SourceCoordinates(startLine, 4);
        }

        public LocalVisitableNodeName Name { get; }
        public string DisplayName { get; }
        public Enum Icon => null;
        public SemanticOutlineNodeFlags Flags => SemanticOutlineNodeFlags.CanAutoSelectFromRange;
        public SourceRange EntireRange { get; }
        public SourceCoordinates PrimaryLocation { get; }
        public ISemanticOutlineNode[] ChildNodes { get; }
        public OptionItemBase CreateScopeEditor() => null;
    }

    class Editor : ICaretHost
    {
        public event Action<SourceCoordinates> CaretMoved;
        public SourceCoordinates CaretPosition { get; set; }
        public void MoveCaret(SourceCoordinates position) => CaretMoved?.Invoke(CaretPosition = position);
    }

    class CollapsingView : RowPresenter
    {
        public OutlineFilter Filter;
        public void SetCollapseFilter(OutlineFilter filter) => Filter = filter;
    }

    static DocumentWrapper Outline(params Node[] nodes) => new DocumentWrapper(nodes, null, null, null, 0);

    static DocumentWrapper OldOutline() => Outline(new Node("a", 0, 3), new Node("b", 3, 6), new Node("d", 6, 9));

    static DocumentWrapper NewOutline() => Outline(new Node("a", 0, 3), new Node("c", 3, 7), new Node("d", 7, 10));

    [Fact]
    public void OutlineMadeFromAnOlderTextFollowsTheCaretAndMovesIt()
    {
        var editor = new Editor();
        var presenter = new OutlinePresenter(editor, null, null, new ObservableValue2<SemanticOutlinePreferences>());
        var selections = new List<string>();
        presenter.SelectedNodeChanged += (s, e) => selections.Add(e.CurrentValue?.Name);

        // The outline is of the older text; the caret moves in the newer one.
        presenter.LoadOutline(OldOutline(), new VersionMapping(new ChangeSet(OldText, NewText)), 1);
        editor.MoveCaret(new SourceCoordinates(8, 2));
        Assert.Equal("d", presenter.SelectedNode.Name);

        // Lines that replaced older ones go to the start of what they replaced.
        editor.MoveCaret(new SourceCoordinates(5, 0));
        Assert.Equal("b", presenter.SelectedNode.Name);
        Assert.Equal(new[] { "d", "b" }, selections);

        // Going to a node moves the caret to it in the newer text, and the selection stays.
        presenter.Nodes.Single(n => n.Name == "d").GoToLocation();
        Assert.Equal(new SourceCoordinates(7, 4), editor.CaretPosition);
        Assert.Equal(new[] { "d", "b" }, selections);
    }

    [Fact]
    public void ComparedOutlinePlacesEachChangeOnItsNodeAndCollapsesTheUnchangedOnes()
    {
        var view = new CollapsingView();
        var presenter = new OutlinePresenter(new Editor(), null, view, new ObservableValue2<SemanticOutlinePreferences>());
        presenter.LoadOutline(OldOutline(), null, 1);

        var changes = new ChangeSet(OldText, NewText);
        var completed = new List<Tuple<ChangeSet.Change[], bool>>();
        changes.ChangesCompleted += (c, revert) => completed.Add(Tuple.Create(c, revert));
        using (presenter.BeginScope(changes, null))
        {
            presenter.LoadOutline(NewOutline(), null, 2);
            var nodes = presenter.Nodes;

            // a changed in place, c is new, d is as it was; b's lines are outside every node now.
            Assert.Equal(new[] { "a", "c", "d", "(uncaterogized edits)" }, nodes.Select(n => n.Name).ToArray());
            Assert.Equal(new[] { DiffTextKind.Normal, DiffTextKind.New, DiffTextKind.Normal }, nodes.Take(3).Select(n => n.DiffState).ToArray());
            Assert.Equal(new[] { true, true, false, true }, nodes.Select(n => n.HasChanges).ToArray());
            Assert.True(presenter.UsesCustomOrdering);

            // Collapsing unchanged items hands the view the range of d only.
            presenter.CollapseUnchanged = true;
            Assert.Equal(new[] { new SourceRange(new SourceCoordinates(7, 0), new SourceCoordinates(10, 0)) }, view.Filter.GetCollapsedRanges());

            // Reverting c's changes hands them to the change set and clears them from the node.
            nodes[1].CompleteChanges(true);
            Assert.False(nodes[1].HasChanges);
            var reverted = Assert.Single(completed);
            Assert.True(reverted.Item2);
            var lines = Assert.IsType<ChangeSet.LineChange>(Assert.Single(reverted.Item1)).Lines;
            Assert.Equal(new[] { 3, 5, 3, 6 }, new[] { lines.OldStart, lines.OldEnd, lines.NewStart, lines.NewEnd });
            Assert.Equal(ChangeSet.ChangeState.Reverted, reverted.Item1[0].State);
        }

        // Ending the comparison drops the highlights.
        Assert.All(presenter.Nodes, n => Assert.False(n.HasChanges));
    }
    static string Lines(int count, string prefix) => string.Concat(Enumerable.Range(0, count).Select(i => prefix + i + "\n"));

    [Fact]
    public void ChangeAcrossNodesIsSplitAtTheirBoundaries()
    {
        // Lines 2..9 of a 14-line class are replaced by 9 lines; the method at 4..7 lies inside
        // the change and the one at 11..12 after it (12..13 in the new text).
        string oldText = Lines(14, "line ");
        string newText = Lines(2, "line ") + Lines(9, "new ") + string.Concat(Enumerable.Range(10, 4).Select(i => "line " + i + "\n"));
        var presenter = new OutlinePresenter(new Editor(), null, null, new ObservableValue2<SemanticOutlinePreferences>());
        presenter.LoadOutline(Outline(new Node("C", 0, 14, new Node("m", 4, 7), new Node("m2", 11, 13))), null, 1);

        using (presenter.BeginScope(new ChangeSet(oldText, newText), null))
        {
            presenter.LoadOutline(Outline(new Node("C", 0, 15, new Node("m", 4, 7), new Node("m2", 12, 14))), null, 2);
            var c = presenter.Nodes.Single();
            // The piece before the method and the one after it stay on the class; the method gets
            // its own; nothing is left outside the nodes.
            Assert.Equal(new[] { "m", "m2" }, c.ChildNodes.Select(n => n.Name).ToArray());
            Assert.Equal(new[] { true, true, false }, new[] { c, c.ChildNodes[0], c.ChildNodes[1] }.Select(n => n.HasChanges).ToArray());
        }
    }

    [Fact]
    public void CaretBetweenMembersPointsAtTheNeighbouringMember()
    {
        var presenter = new OutlinePresenter(new Editor(), null, null, new ObservableValue2<SemanticOutlinePreferences>());
        presenter.LoadOutline(Outline(new Node("C", 0, 10, new Node("m1", 2, 4), new Node("m2", 6, 8))), null, 1);
        var c = presenter.Nodes.Single();

        // Inside a member: that member, with no neighbour.
        var inside = SelectionResolver.ResolveSelection(new SourceCoordinates(3, 2), null, presenter.Nodes);
        Assert.Equal("m1", inside.PrimaryNode.Name);
        Assert.Null(inside.SecondaryNode);

        // Between two members: the class, pointing at the top of the next member.
        var between = SelectionResolver.ResolveSelection(new SourceCoordinates(5, 0), null, presenter.Nodes);
        Assert.Same(c, between.PrimaryNode);
        Assert.Equal("m2", between.SecondaryNode.Name);
        Assert.Equal(SemanticTreeNodeHighlight.Top, between.Highlight);
        var info = between.BuildSelectionInfo();
        Assert.Null(info.Target);
        Assert.Equal("m2", info.Anchor.Name);

        // After the last member: the bottom of that member.
        var after = SelectionResolver.ResolveSelection(new SourceCoordinates(9, 0), c, presenter.Nodes);
        Assert.Same(c, after.PrimaryNode);
        Assert.Equal("m2", after.SecondaryNode.Name);
        Assert.Equal(SemanticTreeNodeHighlight.Bottom, after.Highlight);
    }
}
