/*
 * Tests a list editing model that reports the full array of entries through a callback after each
 * edit, and a virtual item source whose walkers, trackers and tracking sets follow an observable
 * collection as it changes. For flagged lists each reported entry carries a + or - prefix, and
 * nothing is reported at construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.FilesAndLists;
using Xunit;

public class UiLibrariesTests
{
    [Fact]
    public void ListEditorMovesTheSelectionAndReportsTheJoinedText()
    {
        string[] reported = null;
        // The ';' argument is the separator ToString uses, and the callback keeps only the last
        // reported array.
        var model = new ExpandableListEditingModel(new[] { "+a", "b", "-c" }, ListType.StringWithFlag, ';', s => reported = s, null, null);
        // Flags come from the +/- prefix; text without one is off.
        Assert.Equal("+a;-b;-c", model.ToString());
        Assert.Null(reported);

        model.UpdateSelection(new List<object> { model.Items[2] }, null);
        // Passing true moves the selection up one place: c trades places with b, giving +a, -c,
        // -b, and Items[2] is now b.
        model.MoveSelection(true);
        Assert.Equal(new[] { "+a", "-c", "-b" }, reported);

        ((ExpandableListEditingModel.Item.StringWithFlag)model.Items[2]).Flag = true;
        Assert.Equal(new[] { "+a", "-c", "+b" }, reported);

        // The selection is still c, now at index 1; removing it leaves +a, +b, and index 1 stays
        // selected on the entry that took its place.
        model.RemoveSelection();
        Assert.Equal(new[] { "+a", "+b" }, reported);
        Assert.Equal(1, model.SelectedIndex);
    }

    [Fact]
    public void ListEditorKeepsTheTopSelectedEntryInPlace()
    {
        string[] reported = null;
        var model = new ExpandableListEditingModel(new[] { "x", "y", "z" }, ListType.String, ';', s => reported = s, null, null);
        model.UpdateSelection(new List<object> { model.Items[0], model.Items[1] }, null);
        // x and y are already at the top, so moving up keeps the order, yet the callback still
        // reports it.
        model.MoveSelection(true);
        Assert.Equal(new[] { "x", "y", "z" }, reported);
        // Moving down shifts the selected block past z, giving z, x, y.
        model.MoveSelection(false);
        Assert.Equal(new[] { "z", "x", "y" }, reported);
    }

    [Fact]
    public void VirtualListTrackersFollowTheItemOrTheirPosition()
    {
        var items = new ObservableCollection<string> { "a", "b", "c", "d" };
        var source = new VirtualItemsSourceAdapter(items);
        // A null position starts the walker on the first item, so two forward steps land on c.
        var walker = source.WalkItems(null).Advance(true).Advance(true);
        Assert.Equal("c", walker.Item);

        var byItem = walker.StartTracking(VirtualItemTrackingMode.SameItemOrNone, "test");
        // The End edge points at the last item, d, and KeepPosition follows that position rather
        // than d itself.
        var byPosition = source.WalkItems(new VirtualItemPosition.FromEdge(VirtualItemEdge.End)).StartTracking(VirtualItemTrackingMode.KeepPosition, "test");

        items.RemoveAt(0);
        Assert.Equal("c", byItem.GetCurrentReference().Item);
        // The last position moves back onto the new last item when the list shrinks.
        Assert.Equal("d", byPosition.GetCurrentReference().Item);

        items.Remove("c");
        // SameItemOrNone yields null once its item is gone; Generation has counted the two changes
        // made to the collection.
        Assert.Null(byItem.GetCurrentReference());
        Assert.Equal(2, source.Generation);
    }

    [Fact]
    public void VirtualListRangeSelectionSkipsItemsThatCannotBeSelected()
    {
        var items = new ObservableCollection<string> { "a", "b", "c", "d", "e" };
        var source = new VirtualItemsSourceAdapter(items);
        var start = source.WalkItems(null).Advance(true);
        var set = start.CreateTrackingSet();
        // start is on b and end is two steps further, on d.
        var end = start.Advance(true).Advance(true);

        // AddRange takes each item from start to end that passes the predicate, so c between them
        // is skipped.
        set.AddRange(end, item => (string)item != "c", false);
        Assert.Equal(new[] { "b", "d" }, set.AllItems.Cast<string>().OrderBy(x => x));

        // Toggling an item already in the set removes it and returns false.
        Assert.False(set.ToggleItem(end, false));
        Assert.False(set.ContainsItem(end));
        // Only b, the item the set was created at, remains.
        set.ResetToStartOnly();
        Assert.Equal(new object[] { "b" }, set.AllItems);
    }
}
