/*
 * Checks LineModel, which turns document lines into shown items. A collapsed region shows as a
 * single CollapsedBlock, and notifying a coordinate inside the region unfolds it. The viewport
 * keeps its position in shown items, colour spans and highlight caches move with folding and get a
 * new generation, and an augmentation inserts lines until disposed. CreateFoldedModel builds the
 * five-line document that most tests share. SetForced(true) applies the folding and
 * SetForced(false) shows every line, as the colour positions show.
 */
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using Xunit;

public class LineModelTests
{
    /// <summary>
    /// Line stands in for a document line; the test fills Anchors by hand with the region's anchors
    /// and exposes them through GetTokens.
    /// </summary>
    class Line : LineModel.CollectionItem, EditorLine
    {
        public readonly List<AnnotationEntry> Anchors = new List<AnnotationEntry>();
        public override IList<TokenMark> GetElements() => new TokenMark[0];
        public IEnumerable<AnnotationEntry> GetTokens() => Anchors;
    }

    /// <summary>
    /// SetIsCollapsedWithNotification only stores the flag, so the tests read IsCollapsed to see
    /// whether the model unfolded the region.
    /// </summary>
    class Region : ICollapsibleRegion, TrackableBase, ITrackedObject
    {
        public bool IsCollapsed { get; set; }
        public TokenMark Placeholder => null;
        public AnnotationEntry StartAnchor { get; set; }
        public AnnotationEntry EndAnchor { get; set; }
        public void SetIsCollapsedWithNotification(bool collapsed, ICollapseChangeSource source) => IsCollapsed = collapsed;
    }

    // Five lines with a folded region from line 1 to line 3.
    static LineModel CreateFoldedModel(out Region region, out List<Line> lines)
    {
        var document = new DocumentRenderer();
        lines = Enumerable.Range(0, 5).Select(i => new Line { LineNumber = i }).ToList();
        for (int i = 0; i < lines.Count; i++)
            document.SetLine(i, lines[i]);

        region = new Region { IsCollapsed = true };
        region.StartAnchor = document.AddAnnotation(new SourceCoordinates(1, 2), ItemKind.Primary, region);
        region.EndAnchor = document.AddAnnotation(new SourceCoordinates(3, 1), ItemKind.Secondary, region);
        lines[1].Anchors.Add(region.StartAnchor);
        lines[3].Anchors.Add(region.EndAnchor);

        // Forcing on makes the returned model fold the collapsed region; the tests that need the
        // unfolded layout turn it off.
        var model = new LineModel(document.Lines, null, false);
        model.SetForced(true);
        return model;
    }

    [Fact]
    public void AFoldedRegionShowsAsOneLineUntilItIsUnfolded()
    {
        var model = CreateFoldedModel(out var region, out var lines);

        var shown = model.EnumerateLines(null, 0, 1, false).ToList();
        Assert.Equal(3, shown.Count);
        Assert.Same(lines[0], shown[0]);
        Assert.IsType<LineModel.CollapsedBlock>(shown[1]);
        Assert.Same(lines[4], shown[2]);
        // The folded line keeps its own text before the region starts.
        Assert.True(((LineModel.CollapsedBlock)shown[1]).ContainsCoordinate(lines[1], new SourceCoordinates(1, 1)));

        // The stub's setter tells nobody of the change, so Invalidate is needed before enumeration
        // returns all five lines again.
        region.IsCollapsed = false;
        model.Invalidate();
        Assert.Equal(lines.Cast<IInstructionNode>(), model.EnumerateLines(null, 0, 1, false));
    }

    [Fact]
    public void ShowingAPlaceInsideAFoldedRegionUnfoldsIt()
    {
        var model = CreateFoldedModel(out var region, out var lines);
        // The lines are enumerated once, as a view would do, before any coordinate is notified.
        model.EnumerateLines(null, 0, 1, false).ToList();

        // Text on the first line before the region stays visible, so nothing unfolds.
        model.NotifyCoordinate(new SourceCoordinates(1, 0));
        Assert.True(region.IsCollapsed);

        model.NotifyCoordinate(new SourceCoordinates(2, 0));
        Assert.False(region.IsCollapsed);
    }

    [Fact]
    public void ALineThatGetsFoldedKeepsTheViewOnTheNextShownLine()
    {
        var model = CreateFoldedModel(out var region, out var lines);
        // With forcing off no folding applies, and the viewport starts at item 0.
        model.SetForced(false);
        Assert.Equal(0.0, model.Viewport.Position);

        // The view stands on line 2, which folding hides: it lands on line 4, the third shown item.
        model.Viewport.Position = 2;
        model.SetForced(true);
        Assert.Equal(2.0, model.Viewport.Position);
        Assert.Same(lines[4], model.Viewport.FirstVisibleLine);
    }

    class Colors : IHighlighter<System.DayOfWeek>
    {
        public int Generation => 7;
        public IEnumerable<EnumSpan<System.DayOfWeek>> GetHighlightBlocks() => new[] { new EnumSpan<System.DayOfWeek>(System.DayOfWeek.Monday, 4, 1) };
    }

    class Monday : IEnumSelector<System.DayOfWeek>
    {
        public System.DayOfWeek Value => System.DayOfWeek.Monday;
    }

    [Fact]
    public void ColorsOfLinesMoveWithTheFoldingAndTellByTheirGeneration()
    {
        var model = CreateFoldedModel(out var region, out _);
        model.EnumerateLines(null, 0, 1, false).ToList();
        var colors = model.CreateColorMap(new Colors());
        Assert.Equal(2, colors.GetHighlightBlocks().Single().Start);
        int generation = colors.Generation;
        model.CreateAugmentation(null).SetSlot(3, new Monday());
        var cache = model.CreateEnumHighlightCache<System.DayOfWeek>();
        Assert.Equal(1, cache.GetHighlightBlocks().Single().Start);
        int cached = cache.Generation;

        model.SetForced(false);
        Assert.Equal(4, colors.GetHighlightBlocks().Single().Start);
        Assert.NotEqual(generation, colors.Generation);
        Assert.Equal(3, cache.GetHighlightBlocks().Single().Start);
        Assert.NotEqual(cached, cache.Generation);

        model.SetForced(true);
        model.EnumerateLines(null, 0, 1, false).ToList();
        generation = colors.Generation;
        // Unfolding by flag and Invalidate instead of by forcing also moves the span back and
        // changes the generation.
        region.IsCollapsed = false;
        model.Invalidate();
        model.EnumerateLines(null, 0, 1, false).ToList();
        Assert.Equal(4, colors.GetHighlightBlocks().Single().Start);
        Assert.NotEqual(generation, colors.Generation);
    }

    class InsertedLines : ITargetProvider
    {
        public IInstructionNode[] Targets { get; set; }
    }

    [Fact]
    public void AnAugmentationInsertsLinesBeforeItsLineUntilItIsDisposed()
    {
        var document = new DocumentRenderer();
        var lines = Enumerable.Range(0, 3).Select(i => new Line { LineNumber = i }).ToList();
        for (int i = 0; i < lines.Count; i++)
            document.SetLine(i, lines[i]);
        var model = new LineModel(document.Lines, null, false);
        var inserted = new Line { LineNumber = -1 };

        var augmentation = model.CreateAugmentation(document);
        augmentation.SetSlot(1, new InsertedLines { Targets = new IInstructionNode[] { inserted } });

        Assert.Equal(new IInstructionNode[] { lines[0], inserted, lines[1], lines[2] }, model.EnumerateLines(null, 0, 1, false));

        // After disposal the inserted line is gone and the original three lines show alone.
        augmentation.Dispose();
        Assert.Equal(lines.Cast<IInstructionNode>(), model.EnumerateLines(null, 0, 1, false));
    }
}
