using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ClipboardRingTests : IClassFixture<XDisplayFixture>
{
    readonly XDisplayFixture _Display;

    public ClipboardRingTests(XDisplayFixture display)
    {
        _Display = display;
    }

    /// <summary>
    /// The clipboard history's search dialog (016's ClipboardRingForm over 006's
    /// ClipboardHistoryManager entries): the newest copy first, a filter keeps the entries holding
    /// it, each shown by its matching line (a long one cut around the match, a multi-line entry with
    /// its count of other lines), and a single match is what OK takes.
    /// </summary>
    [Fact]
    public void TheFilterShowsTheMatchingLineOfEachEntryAndASingleMatchIsTaken()
    {
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the Windows Forms dialog");
        var history = new List<ClipboardHistoryManager.ClipboardEntry>
        {
            new ClipboardHistoryManager.ClipboardEntry { Text = "int x = 0;", Timestamp = DateTime.Now },
            new ClipboardHistoryManager.ClipboardEntry { Text = "void f()\n{\n    printf(\"hello\");\n}\n", Timestamp = DateTime.Now },
            new ClipboardHistoryManager.ClipboardEntry { Text = new string('a', 100) + " printf " + new string('b', 100), Timestamp = DateTime.Now },
        };
        using (var dialog = new ClipboardRingForm(history))
        {
            dialog.Show();
            var list = (ListView)dialog.Controls.Find("listView1", true).Single();
            var filter = (TextBox)dialog.Controls.Find("txtFilter", true).Single();
            Assert.Equal(3, list.VirtualListSize);
            Assert.Equal(new string('a', 77) + "...", list.Items[0].Text);

            filter.Text = "printf";
            Assert.Equal(2, list.VirtualListSize);
            Assert.Equal("..." + new string('a', 36) + " printf " + new string('b', 36) + "...", list.Items[0].Text);
            Assert.Equal("printf(\"hello\"); +3 lines", list.Items[1].Text);

            filter.Text = "hello";
            Assert.Equal(1, list.VirtualListSize);
            ((Button)dialog.Controls.Find("btnOK", true).Single()).PerformClick();
            Assert.Same(history[1], dialog.SelectedEntry);
        }
    }
}
