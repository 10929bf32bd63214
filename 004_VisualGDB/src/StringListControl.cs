using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// A list of free-text entries edited in place: Add appends an empty entry and opens it for
/// editing. Before an entry is edited EntryChanging may rewrite its text; after an edit Validating
/// may rewrite the new text, and an entry left empty is dropped.
/// </summary>
public class StringListControl : ItemListBase
{
	public event ListEditor.EntryChangingHandler EntryChanging;
	public event ListEditor.ValidatingHandler Validating;

	public StringListControl()
	{
		btnAdd.Location = new Point(286, 0);
		btnAdd.Click += OnAddClick;
		btnRemove.Location = new Point(316, 0);
		btnMoveUp.Location = new Point(346, 0);
		btnMoveDown.Location = new Point(376, 0);
		btnEdit.Location = new Point(256, 0);
		btnEdit.Visible = true;
		btnEdit.Click += OnEditClick;
		listView.Size = new Size(400, 70);
		listView.BeforeLabelEdit += OnBeforeLabelEdit;
		listView.AfterLabelEdit += OnAfterLabelEdit;
		Size = new Size(400, 100);
	}

	void OnAddClick(object sender, EventArgs e)
	{
		var item = listView.Items.Add("");
		listView.SelectedItems.Clear();
		item.Selected = true;
		item.BeginEdit();
	}

	void OnEditClick(object sender, EventArgs e)
	{
		if (listView.SelectedItems.Count == 1)
			listView.SelectedItems[0].BeginEdit();
	}

	void OnBeforeLabelEdit(object sender, LabelEditEventArgs e)
	{
		string entry = listView.Items[e.Item].Text;
		if (EntryChanging == null)
			return;
		EntryChanging(this, ref entry);
		listView.Items[e.Item].Text = entry;
	}

	void OnAfterLabelEdit(object sender, LabelEditEventArgs e)
	{
		var item = listView.Items[e.Item];
		// A cancelled edit keeps the old text.
		string value = e.Label ?? item.Text;
		Validating?.Invoke(this, ref value, new EditArgs());
		e.CancelEdit = true;
		if (string.IsNullOrEmpty(value))
			listView.Items.Remove(item);
		else
			item.Text = value;
	}
}
