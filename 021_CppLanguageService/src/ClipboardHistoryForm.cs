/*
 * A dialog that lets the user pick one entry from a list of clipboard entries, narrowed by a
 * filter box. The constructor stores the given entries in reverse order, and each filter change
 * rebuilds `m_Filtered` by calling every entry's `Match`. The virtual list view reads its rows
 * from `m_Filtered`. Double-click or accept copies the selected row's entry into `m_Selection`,
 * which callers read through `SelectedItem` after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell.Interop;

class ClipboardHistoryForm : BaseDialogForm
{
	/// <summary>
	/// Set only by `Apply`. It stays null when the dialog is accepted with no row selected.
	/// </summary>
	ClipboardHistoryMenu.ClipboardEntry m_Selection;
	System.ComponentModel.IContainer components = null;
	private System.Windows.Forms.Label lblHeader;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.TextBox txtFilter;
	private ListView listView1;
	private System.Windows.Forms.ColumnHeader colText;
	private System.Windows.Forms.ColumnHeader ColumnHeader2;

	List<ClipboardHistoryMenu.ClipboardEntry> m_LastUsedToFirst = new List<ClipboardHistoryMenu.ClipboardEntry>();
	List<ClipboardHistoryMenu.ClipboardEntry.ClipboardMatch> m_Filtered = new List<ClipboardHistoryMenu.ClipboardEntry.ClipboardMatch>();

	public ClipboardHistoryForm(List<ClipboardHistoryMenu.ClipboardEntry> entriesLastUsedFirst)
	{
		InitializeComponent();

		// Copies in reverse, so the first element of the argument becomes the last element of
		// `m_LastUsedToFirst`.
		for (int i = entriesLastUsedFirst.Count - 1; i >= 0; i--)
			m_LastUsedToFirst.Add(entriesLastUsedFirst[i]);

		UpdateFiltered(null);
	}

	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		txtFilter.Focus();
	}

	void UpdateFiltered(string f)
	{
		m_Filtered.Clear();
		foreach (var e in m_LastUsedToFirst)
		{
			var x = e.Match(f);
			if (x != null)
				m_Filtered.Add(x);
		}

		// Dropping the size to zero before setting the new count makes the virtual list re-request
		// its rows, even when the number of matches has not changed.
		listView1.VirtualListSize = 0;
		listView1.VirtualListSize = m_Filtered.Count;

		// A lone match is preselected, so accepting the dialog picks it without a click.
		if (m_Filtered.Count == 1)
			listView1.SelectedIndices.Add(0);
	}

	private void listView1_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
	{
		// Rows outside `m_Filtered` get no item.
		if (e.ItemIndex < 0 || e.ItemIndex >= m_Filtered.Count)
			return;

		var i = new ListViewItem(m_Filtered[e.ItemIndex].Preview);
		i.SubItems.Add(m_Filtered[e.ItemIndex].Entry.TimeAgo);
		e.Item = i;
	}

	void Apply()
	{
		m_Selection = null;
		// The bounds check keeps a stale selection index from reading past the current filtered
		// list.
		if (listView1.SelectedIndices.Count > 0 && listView1.SelectedIndices[0] < m_Filtered.Count)
			m_Selection = m_Filtered[listView1.SelectedIndices[0]].Entry;
	}

	private void listView1_DoubleClick(object sender, EventArgs e)
	{
		Apply();
		DialogResult = DialogResult.OK;
	}

	private void txtFilter_TextChanged(object sender, EventArgs e)
	{
		UpdateFiltered(txtFilter.Text);
	}

	protected override void OnAccept(object sender, EventArgs e)
	{
		Apply();
		base.OnAccept(sender, e);
	}

	public ClipboardHistoryMenu.ClipboardEntry SelectedItem
	{
		get
		{
			return m_Selection;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.lblHeader = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.txtFilter = new System.Windows.Forms.TextBox();
		this.listView1 = new System.Windows.Forms.ListView();
		this.colText = new System.Windows.Forms.ColumnHeader();
		this.ColumnHeader2 = new System.Windows.Forms.ColumnHeader();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.lblHeader.AutoSize = true;
		this.lblHeader.Location = new System.Drawing.Point(12, 9);
		this.lblHeader.Name = "label1";
		this.lblHeader.Size = new System.Drawing.Size(194, 13);
		this.lblHeader.TabIndex = 101;
		this.lblHeader.Text = "Select a previously copied text to insert:";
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
            this.colText,
            this.ColumnHeader2});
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
		// colText
		// 
		this.colText.Text = "Text";
		this.colText.Width = 400;
		// 
		// ColumnHeader2
		// 
		this.ColumnHeader2.Text = "Last used";
		this.ColumnHeader2.Width = 100;
		// 
		// ClipboardRingForm
		// 
		this.ClientSize = new System.Drawing.Size(531, 273);
		this.Controls.Add(this.listView1);
		this.Controls.Add(this.txtFilter);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.lblHeader);
		this.MinimumSize = new System.Drawing.Size(547, 311);
		this.Name = "ClipboardRingForm";
		this.Text = "Clipboard history";
		this.Controls.SetChildIndex(this.lblHeader, 0);
		this.Controls.SetChildIndex(this.label2, 0);
		this.Controls.SetChildIndex(this.txtFilter, 0);
		this.Controls.SetChildIndex(this.listView1, 0);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
