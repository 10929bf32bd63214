/*
 * Shows a modal dialog that lists the processes of an IProcessSource, sorted by name, and returns
 * the one the user picks. SelectProcess builds the form, whose constructor fills the list, and
 * Refresh fills it again. Each row's Tag holds its ProcessEntry, which is read back after the
 * dialog closes with OK.
 */
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Lets the user pick the process to attach to from a process source, by ID and name; Refresh
/// reads the processes again.
/// </summary>
internal class ProcessPickerForm : Form
{
	readonly IProcessSource _Source;
	readonly ListView _List = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };

	ProcessPickerForm(IProcessSource source)
	{
		_Source = source;
		Text = "Select process to attach to";
		StartPosition = FormStartPosition.CenterScreen;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new System.Drawing.Size(500, 400);

		_List.Columns.Add("PID", 70);
		_List.Columns.Add("Name", 400);
		// Double-clicking closes the dialog with OK only when a row is selected.
		_List.DoubleClick += (s, e) => { if (_List.SelectedItems.Count > 0) DialogResult = DialogResult.OK; };

		var ok = new Button { Text = "Attach", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var refresh = new Button { Text = "Refresh" };
		refresh.Click += (s, e) => LoadProcesses();
		var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
		// With right-to-left flow, Cancel sits rightmost, then Attach, then Refresh.
		buttons.Controls.AddRange(new Control[] { cancel, ok, refresh });

		var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
		panel.Controls.Add(_List);
		// The buttons are added after the list, so their bottom dock is laid out first and the
		// list fills the space left.
		panel.Controls.Add(buttons);
		Controls.Add(panel);
		AcceptButton = ok;
		CancelButton = cancel;
		LoadProcesses();
	}

	void LoadProcesses()
	{
		// Clearing first keeps Refresh from adding the same processes twice.
		_List.Items.Clear();
		foreach (var process in _Source.GetProcesses().OrderBy(p => p.Name))
			_List.Items.Add(new ListViewItem(new[] { process.ProcessId.ToString(), process.Name }) { Tag = process });
	}

	/// <summary>
	/// The chosen process; null when the user cancels or chooses none.
	/// </summary>
	public static ProcessEntry SelectProcess(IProcessSource source)
	{
		using (var form = new ProcessPickerForm(source))
		{
			// Attach pressed with no row selected also returns null.
			if (form.ShowDialog() != DialogResult.OK || form._List.SelectedItems.Count == 0)
				return null;
			return (ProcessEntry)form._List.SelectedItems[0].Tag;
		}
	}
}
