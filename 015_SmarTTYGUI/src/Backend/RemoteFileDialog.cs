using System;
using System.Drawing;
using System.Windows.Forms;
using static VisualTTY.VirtualTerminalPopupSummary;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Browses the directories of the remote machine to pick a file (or, with SelectDirectories,
	/// a directory). Show returns the chosen path, or null when cancelled.
	/// </summary>
	public class RemoteFileDialog : Form
	{
		protected readonly TextBox PathBox = new TextBox { Dock = DockStyle.Fill };
		protected readonly ListBox EntryList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
		protected readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
		AsyncCommandFactory _Commands;
		string _CurrentDir = "~";
		public bool SelectDirectories;

		public RemoteFileDialog()
		{
			Text = "Select a remote file";
			Size = new Size(520, 440);
			StartPosition = FormStartPosition.CenterParent;
			var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
			top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			var up = new Button { Text = "Up", AutoSize = true };
			up.Click += (s, e) => Navigate(UnixPath.GetDirectoryName(_CurrentDir) is string p && p != "" ? p : "/");
			top.Controls.Add(PathBox, 0, 0);
			top.Controls.Add(up, 1, 0);
			var ok = new Button { Text = "OK", DialogResult = DialogResult.None };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			ok.Click += (s, e) => Accept();
			Buttons.Controls.Add(cancel);
			Buttons.Controls.Add(ok);
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(EntryList);
			Controls.Add(top);
			Controls.Add(Buttons);
			EntryList.DoubleClick += (s, e) => Open(EntryList.SelectedItem as EntryItem);
			PathBox.KeyDown += (s, e) =>
			{
				if (e.KeyCode == Keys.Return && PathBox.Text.EndsWith("/"))
				{
					Navigate(PathBox.Text);
					e.SuppressKeyPress = true;
				}
			};
		}

		public string SelectedPath { get; private set; }

		public void SetInitialDirectory(string dir)
		{
			if (!string.IsNullOrEmpty(dir))
				_CurrentDir = dir;
		}

		public void SetDefaultDir(string dir) => SetInitialDirectory(dir);

		public void SetCommandExecutor(AsyncCommandFactory commands) => _Commands = commands;

		protected AsyncCommandFactory Commands => _Commands;

		class EntryItem
		{
			public FileOrDirectoryInfo Info;
			public override string ToString() => Info.Name + (Info.IsDirectory ? "/" : "");
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			Navigate(_CurrentDir);
		}

		protected void Navigate(string dir)
		{
			try
			{
				if (dir == "~" || dir.StartsWith("~/"))
					dir = _Commands.GetHomeDirectory() + dir.Substring(1);
				var entries = _Commands.ListDirectory(dir);
				_CurrentDir = UnixPath.NormalizePath(dir);
				PathBox.Text = _CurrentDir.TrimEnd('/') + "/";
				EntryList.Items.Clear();
				foreach (var entry in entries)
					if (entry.IsDirectory || !SelectDirectories)
						EntryList.Items.Add(new EntryItem { Info = entry });
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		void Open(EntryItem item)
		{
			if (item == null)
				return;
			if (item.Info.IsDirectory)
				Navigate(item.Info.FullPath);
			else
				Accept();
		}

		void Accept()
		{
			var item = EntryList.SelectedItem as EntryItem;
			string path = item?.Info.FullPath ?? PathBox.Text;
			if (SelectDirectories)
				path = item != null && item.Info.IsDirectory ? item.Info.FullPath : _CurrentDir;
			else if (item == null && path.EndsWith("/"))
				return;
			else if (item != null && item.Info.IsDirectory)
			{
				Navigate(item.Info.FullPath);
				return;
			}
			SelectedPath = path;
			if (OnAccepting())
				DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// A derived dialog checks its own fields here; false keeps the dialog open.
		/// </summary>
		protected virtual bool OnAccepting() => true;

		public new string Show() => ShowDialog() == DialogResult.OK ? SelectedPath : null;
	}
}
