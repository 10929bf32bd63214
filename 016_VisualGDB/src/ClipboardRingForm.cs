/*
 * Shows the clipboard history newest first, filters it as the user types and hands back the entry
 * the user picks. Each filter change asks every entry's FindMatch for a result and keeps the
 * non-null ones in displayedItems. The list view is virtual, so its rows are built on demand from
 * displayedItems in RetrieveVirtualItem. Double-clicking a row or accepting the dialog runs
 * ApplyResults, which copies the selected row's entry into selectedEntry for SelectedEntry to
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Editor.Coordinates;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

class ClipboardRingForm : DialogBase
{
    /// <summary>
    /// Written only by ApplyResults, so it stays null until the user double-clicks a row or accepts
    /// the dialog.
    /// </summary>
    ClipboardHistoryManager.ClipboardEntry selectedEntry;
    private System.ComponentModel.IContainer components = null;
    Label label1;
    Label label2;
    TextBox txtFilter;
    ListView listView1;
    ColumnHeader columnHeader1;
    ColumnHeader columnHeader2;
    /// <summary>
    /// Filled once in the constructor and not changed afterwards; each filter pass reads all of it.
    /// </summary>
    List<ClipboardHistoryManager.ClipboardEntry> allItems = new List<ClipboardHistoryManager.ClipboardEntry>();
    /// <summary>
    /// Rebuilt on every filter change; row i of the virtual list is element i here, which is why
    /// VirtualListSize is set to its count.
    /// </summary>
    List<ClipboardHistoryManager.ClipboardEntry.SearchResult> displayedItems = new List<ClipboardHistoryManager.ClipboardEntry.SearchResult>();

    public ClipboardRingForm(List<ClipboardHistoryManager.ClipboardEntry> items)
    {
        InitializeComponent();

        // The items are reversed so that the newest entry appears first, assuming the caller's
        // list is oldest-first.
        for (int i = items.Count - 1; i >= 0; i--)
            allItems.Add(items[i]);

        // A null filter is passed so that FindMatch can return every entry at startup.
        DisplayItemsFuzzy(null);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focus goes to the filter box, so the user can type a filter at once without clicking it
        // first.
        txtFilter.Focus();
    }

    private void DisplayItemsFuzzy(string filter)
    {
        displayedItems.Clear();
        foreach (ClipboardHistoryManager.ClipboardEntry item in allItems)
        {
            ClipboardHistoryManager.ClipboardEntry.SearchResult match = item.FindMatch(filter);
            if (match != null)
                displayedItems.Add(match);
        }

        // The size is reset to zero first, so the virtual list drops cached items even when the
        // count stays the same after a new filter.
        listView1.VirtualListSize = 0;
        listView1.VirtualListSize = displayedItems.Count;
        // A filter that leaves a single match selects it, so Accept can take it without a click.
        if (displayedItems.Count == 1)
            listView1.SelectedIndices.Add(0);
    }

    void listView1_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
    {
        // The list view can ask for an index outside the current list while it is being resized.
        // Such requests get no item.
        if (e.ItemIndex < 0 || e.ItemIndex >= displayedItems.Count)
            return;
        // Preview fills the first column ("Text") and the entry's TimeAgo fills the second ("Last
        // used"), in the order the columns are added.
        ListViewItem Item = new ListViewItem(displayedItems[e.ItemIndex].Preview);
        Item.SubItems.Add(displayedItems[e.ItemIndex].Entry.TimeAgo);
        e.Item = Item;
    }

    void ApplyResults()
    {
        selectedEntry = null;
        // The selected index is checked against the list because a filter change can shrink
        // displayedItems after the selection was made. With no valid selection, SelectedEntry
        // stays null.
        if (listView1.SelectedIndices.Count > 0 && listView1.SelectedIndices[0] < displayedItems.Count)
            selectedEntry = displayedItems[listView1.SelectedIndices[0]].Entry;
    }

    /// <summary>
    /// Double-clicking records the choice itself and sets OK directly, without going through
    /// OnAccept.
    /// </summary>
    void listView1_DoubleClick(object sender, EventArgs e)
    {
        ApplyResults();
        DialogResult = DialogResult.OK;
    }

    private void txtFilter_TextChanged(object sender, EventArgs e)
    {
        DisplayItemsFuzzy(txtFilter.Text);
    }

    protected override void OnAccept(object sender, EventArgs e)
    {
        // The selection is read before the base accept runs, so it is taken while the list still
        // shows it.
        ApplyResults();
        base.OnAccept(sender, e);
    }

    public ClipboardHistoryManager.ClipboardEntry SelectedEntry { get { return selectedEntry; } }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.txtFilter = new System.Windows.Forms.TextBox();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(194, 13);
            this.label1.TabIndex = 101;
            this.label1.Text = "Select a previously copied text to insert:";
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(351, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(32, 13);
            this.label2.TabIndex = 101;
            this.label2.Text = "Filter:";
            // 
            // txtFilter
            // 
            this.txtFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFilter.Location = new System.Drawing.Point(389, 6);
            this.txtFilter.Name = "txtFilter";
            this.txtFilter.Size = new System.Drawing.Size(132, 20);
            this.txtFilter.TabIndex = 102;
            this.txtFilter.TextChanged += new System.EventHandler(this.txtFilter_TextChanged);
            // 
            // listView1
            // 
            this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(15, 42);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(504, 188);
            this.listView1.TabIndex = 103;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.VirtualMode = true;
            this.listView1.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.listView1_RetrieveVirtualItem);
            this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Text";
            this.columnHeader1.Width = 400;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Last used";
            this.columnHeader2.Width = 100;
            // 
            // ClipboardRingForm
            // 
            this.ClientSize = new System.Drawing.Size(531, 273);
            this.Controls.Add(this.listView1);
            this.Controls.Add(this.txtFilter);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.MinimumSize = new System.Drawing.Size(547, 311);
            this.Name = "ClipboardRingForm";
            this.Text = "Clipboard history";
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.txtFilter, 0);
            this.Controls.SetChildIndex(this.listView1, 0);
            this.ResumeLayout(false);
            this.PerformLayout();

    }
}
