/*
 * Keeps an editable one-column list of strings, read and replaced through Values, along with the
 * buttons that act on its selection. Removing, moving and finishing a label edit each go through
 * OnListModified, which updates the enabled buttons and raises ListModified; setting Values
 * updates the buttons but raises no event. Add and Edit get no click handler here, and Edit starts
 * hidden.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Base of the list editors: a one-column list with add, edit, remove and move buttons. The
/// derived control wires Add and Edit to its own pickers; remove and move are handled here.
/// </summary>
public class ItemListBase : UserControl
{
	protected Button btnAdd;
	protected Button btnEdit;
	protected Button btnRemove;
	protected Button btnMoveUp;
	protected Button btnMoveDown;
	protected ListView listView;
	protected ColumnHeader columnHeader;

	public bool NoDriveLetters { get; set; }

	public bool EndAddPath { get; set; }

	public event EventHandler ListModified;

	public string[] Values
	{
		get => listView.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
		set
		{
			listView.Items.Clear();
			// A null array clears the list and leaves it empty.
			foreach (var v in value ?? new string[0])
				listView.Items.Add(v);
			UpdateButtons();
		}
	}

	public ItemListBase()
	{
		btnAdd = MakeButton("btnAdd", "Add");
		btnEdit = MakeButton("btnEdit", "Edit");
		btnEdit.Visible = false;
		btnRemove = MakeButton("btnRemove", "Remove");
		btnRemove.Click += OnRemoveClick;
		btnMoveUp = MakeButton("btnMoveUp", "Move up");
		btnMoveUp.Click += (s, e) => MoveSelected(-1);
		btnMoveDown = MakeButton("btnMoveDown", "Move down");
		btnMoveDown.Click += (s, e) => MoveSelected(1);

		// A width of -2 makes WinForms size the column to its header, and the last column then
		// fills the rest of the view.
		columnHeader = new ColumnHeader { Width = -2 };
		listView = new ListView
		{
			Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
			Location = new Point(0, 29),
			View = View.Details,
			FullRowSelect = true,
			HideSelection = false,
			LabelEdit = true,
			HeaderStyle = ColumnHeaderStyle.Nonclickable,
			Name = "listView",
		};
		listView.Columns.Add(columnHeader);
		listView.SelectedIndexChanged += (s, e) => UpdateButtons();
		// AfterLabelEdit fires before the new text is stored in the item, so the notification is
		// posted with BeginInvoke and runs after the edit is applied.
		listView.AfterLabelEdit += (s, e) => BeginInvoke(new Action(OnListModified));

		Controls.Add(listView);
		Controls.AddRange(new Control[] { btnEdit, btnAdd, btnRemove, btnMoveUp, btnMoveDown });
		UpdateButtons();
	}

	Button MakeButton(string name, string toolTip)
	{
		var b = new Button { Name = name, Size = new Size(24, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right, Text = toolTip, UseVisualStyleBackColor = true };
		return b;
	}

	protected virtual void OnListModified()
	{
		UpdateButtons();
		ListModified?.Invoke(this, EventArgs.Empty);
	}

	void UpdateButtons()
	{
		int count = listView.SelectedIndices.Count;
		btnEdit.Enabled = count == 1;
		btnRemove.Enabled = count > 0;
		// Moving needs exactly one selected item; with 3 items, index 0 can only move down and
		// index 2 can only move up.
		btnMoveUp.Enabled = count == 1 && listView.SelectedIndices[0] > 0;
		btnMoveDown.Enabled = count == 1 && listView.SelectedIndices[0] < listView.Items.Count - 1;
	}

	void OnRemoveClick(object sender, EventArgs e)
	{
		// The selection is copied to an array first, since removing items changes SelectedItems
		// during the loop.
		foreach (var item in listView.SelectedItems.Cast<ListViewItem>().ToArray())
			listView.Items.Remove(item);
		OnListModified();
	}

	void MoveSelected(int delta)
	{
		if (listView.SelectedItems.Count != 1)
			return;
		var item = listView.SelectedItems[0];
		int newIndex = item.Index + delta;
		if (newIndex < 0 || newIndex >= listView.Items.Count)
			return;
		// For index 1 of 3 moving down, newIndex is 2; after the removal 2 items remain, so the
		// insert puts it at the end.
		listView.Items.Remove(item);
		listView.Items.Insert(newIndex, item);
		// Selecting the item again lets repeated clicks keep moving the same item.
		item.Selected = true;
		OnListModified();
	}
}
