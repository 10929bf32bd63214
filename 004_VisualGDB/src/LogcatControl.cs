/*
 * Shows Android logcat output in a virtual-mode list view with level, current-app and text
 * filters. Raw lines arrive through LineReceived, possibly off the UI thread, and AddLogLine
 * parses them with a shared regex into allLines; lines passing LineMatchesFilter also go into
 * filteredLines. Both lists and the refresh counters are guarded by syncRoot. The list view holds
 * no items itself and asks for each visible row through RetrieveVirtualItem. Any filter change
 * rebuilds filteredLines from allLines, and bursts of incoming lines are batched so the timer
 * refreshes the list size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using MeldeTia;

public class LogcatControl : TerminalHostBase, ILineListener
{
	public LogcatControl()
	{
		// The lists must exist before the combo box indexes are set, because those assignments
		// raise SelectedIndexChanged and the handlers run ApplyFilter over the lists. Index 0 sets
		// the minimum level to verbose; index 1 of tscbCurrent selects "All".
		this.InitializeComponent();
		this.lineRegex = VisualGDB.Backend.RegularExpressionCollection.Instance.Android.LogcatLine;
		this.allLines = new System.Collections.Generic.List<AdbClient.LogcatLine>();
		this.filteredLines = new System.Collections.Generic.List<AdbClient.LogcatLine>();
		this.tscbLevelFilter.SelectedIndex = 0;
		this.tscbCurrent.SelectedIndex = 1;
		DpiAwareForm.StyleToolStrip(this.tsActions, true);
	}

	public RunOptions Session
	{
		get
		{
			return this.CurrentSession;
		}
		set
		{
			// The previous session is disposed before the new one is stored.
			if (this.CurrentSession != null)
			{
				this.CurrentSession.Dispose();
			}
			this.CurrentSession = value;
		}
	}

	internal AdbClient.Device Device
	{
		get
		{
			return this.CurrentDevice;
		}
		set
		{
			this.CurrentDevice = value;
			// Switching devices drops every line collected so far; the title changes only for a
			// non-null device.
			this.tsbClear_Click(null, null);
			if (this.CurrentDevice != null)
			{
				Text = "LogCat: " + this.CurrentDevice.DisplayName;
			}
		}
	}

	protected void AddLogLine(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		RegexMatch match = this.lineRegex.Match(text);
		if (match.Success)
		{
			// Process joins groups 1 and 2 with a space, and each other field takes one regex
			// group. Lines that do not match the regex are dropped.
			AdbClient.LogcatLine value = new AdbClient.LogcatLine
			{
				Level = AdbClient.ParseLogLevel(match.Groups[5].Value),
				Tag = match.Groups[6].Value,
				Message = match.Groups[3].Value,
				Thread = match.Groups[7].Value,
				Process = match.Groups[1].Value + " " + match.Groups[2].Value,
				Time = match.Groups[4].Value
			};
			object obj = this.syncRoot;
			lock (obj)
			{
				this.allLines.Add(value);
				if (this.LineMatchesFilter(value))
				{
					this.filteredLines.Add(value);
					// Throttling: the first nine matching lines after a reset refresh at once.
					// From the tenth on, updatePending is set and refreshes wait for timer_Tick,
					// which zeroes the count. Calling RefreshListSize inside the lock works
					// because from other threads it only posts to the UI thread, and Monitor locks
					// are reentrant on the UI thread.
					this.pendingLineCount++;
					if (this.pendingLineCount >= 10)
					{
						this.updatePending = true;
					}
					else
					{
						this.RefreshListSize();
					}
				}
			}
		}
	}

	protected void RefreshListSize()
	{
		// List view members must be touched on the UI thread, so calls from other threads are
		// reposted with BeginInvoke.
		if (this.lvLog.InvokeRequired)
		{
			base.BeginInvoke(new ThreadStart(this.RefreshListSize));
			return;
		}
		object obj = this.syncRoot;
		lock (obj)
		{
			this.lvLog.VirtualListSize = this.filteredLines.Count;
			// Auto-scroll to the last row is skipped while a throttled update is pending or scroll
			// lock is checked.
			if (!this.updatePending && !this.tsbScrollLock.Checked && this.lvLog.VirtualListSize > 0)
			{
				this.lvLog.EnsureVisible(this.lvLog.VirtualListSize - 1);
			}
		}
	}

	public void ApplyPidFilter(HashSet<int> pids)
	{
		// A null or empty set hides the app selector and switches to "All"; a non-empty set shows
		// it and selects "Current app only". Before the handle exists, only AppPids is stored.
		if (this.tsActions.InvokeRequired)
		{
			base.BeginInvoke(new ThreadStart(() => this.ApplyPidFilter(pids)));
			return;
		}
		this.AppPids = pids;
		if (base.IsHandleCreated)
		{
			if (((this.AppPids != null) ? this.AppPids.Count : 0) <= 0)
			{
				this.tscbCurrent.Visible = false;
				this.tscbCurrent.SelectedIndex = 1;
				return;
			}
			this.tscbCurrent.Visible = true;
			// Setting an index that is already selected raises no change event, so the filter is
			// reapplied directly in that case.
			if (this.tscbCurrent.SelectedIndex == 0)
			{
				this.ApplyFilter();
			}
			this.tscbCurrent.SelectedIndex = 0;
		}
	}

	private static ListViewItem CreateListItem(AdbClient.LogcatLine line)
	{
		// The level text fills the first column, and the subitems fill the remaining headers in
		// order: Process under Time, Message under PID, Time under TID, Tag under Tag and Thread
		// under Text.
		return new ListViewItem(AdbClient.LogLevelToString(line.Level))
		{
			ForeColor = AdbClient.LogLevelColor(line.Level),
			SubItems = 
			{
				line.Process,
				line.Message,
				line.Time,
				line.Tag,
				line.Thread
			}
		};
	}

	public void LineReceived(CommandChannel channel, SwitchState state, string line)
	{
		this.AddLogLine(line);
	}

	public void SessionTerminated(CommandChannel channel, int? exitCode)
	{
	}

	private void tsbClear_Click(object sender, EventArgs e)
	{
		object obj = this.syncRoot;
		lock (obj)
		{
			this.allLines.Clear();
			this.filteredLines.Clear();
		}
		this.RefreshListSize();
	}

	private void tscbLevelFilter_SelectedIndexChanged(object sender, EventArgs e)
	{
		// The combo box index is compared directly with the numeric log level, so its item order
		// (verbose to assert) must match the level values.
		this.minimumLevel = this.tscbLevelFilter.SelectedIndex;
		this.ApplyFilter();
	}

	private void lvLog_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
	{
		object obj = this.syncRoot;
		lock (obj)
		{
			// Indexes outside filteredLines leave e.Item unset.
			if (this.filteredLines != null && e.ItemIndex >= 0 && e.ItemIndex < this.filteredLines.Count)
			{
				ListViewItem listViewItem = LogcatControl.CreateListItem(this.filteredLines[e.ItemIndex]);
				if (listViewItem != null)
				{
					e.Item = listViewItem;
				}
				else
				{
					e.Item = new ListViewItem();
				}
			}
		}
	}

	private void tsbChangeDevice_Click(object sender, EventArgs e)
	{
		try
		{
			AndroidLauncher.LaunchWithDevicePicker(this);
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}

	private bool LineMatchesFilter(AdbClient.LogcatLine line)
	{
		bool result;
		// A line passes only if three tests hold. Its level must be at least minimumLevel. When
		// current-app-only is on with a non-empty PID set, the Message field must parse as an
		// integer in that set. A non-empty filter text must appear, ignoring case, in Thread or
		// Tag.
		if (this.minimumLevel > (int)line.Level)
		{
			result = false;
		}
		else
		{
			HashSet<int> hashSet = this.AppPids;
			if (this.currentAppOnly && hashSet != null && hashSet.Count > 0)
			{
				int item;
				if (!int.TryParse(line.Message, out item))
				{
					result = false;
					return result;
				}
				if (!hashSet.Contains(item))
				{
					result = false;
					return result;
				}
			}
			string text = this.filterText;
			if (!string.IsNullOrEmpty(text) && (line.Thread == null || line.Thread.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) == -1) && (line.Tag == null || line.Tag.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) == -1))
			{
				result = false;
			}
			else
			{
				result = true;
			}
		}
		return result;
	}

	private void tscbCurrent_SelectedIndexChanged(object sender, EventArgs e)
	{
		this.currentAppOnly = (this.tscbCurrent.SelectedIndex == 0);
		this.ApplyFilter();
	}

	private void ApplyFilter()
	{
		object obj = this.syncRoot;
		lock (obj)
		{
			// The view is emptied before filteredLines is rebuilt; RefreshListSize afterwards sets
			// the new count and scrolls to the end unless scroll lock is on.
			this.lvLog.VirtualListSize = 0;
			this.filteredLines.Clear();
			foreach (AdbClient.LogcatLine line in this.allLines)
			{
				if (this.LineMatchesFilter(line))
				{
					this.filteredLines.Add(line);
				}
			}
		}
		this.RefreshListSize();
	}

	private void searchInGoogleToolStripMenuItem_Click(object sender, EventArgs e)
	{
		if (this.lvLog.SelectedIndices.Count == 0)
		{
			return;
		}
		int num = this.lvLog.SelectedIndices[0];
		try
		{
			object obj = this.syncRoot;
			lock (obj)
			{
				if (num < this.filteredLines.Count)
				{
					// Searches for the Thread field, which is shown in the Text column; a failure
					// to launch is ignored.
					Process.Start(string.Format("http://google.com/search?q={0}", HttpUtility.UrlEncode(this.filteredLines[num].Thread)));
				}
			}
		}
		catch
		{
		}
	}

	private void timer_Tick(object sender, EventArgs e)
	{
		// Runs on the UI thread. Clearing both flags before RefreshListSize lets it scroll to the
		// end again and restarts the nine-line window of immediate refreshes.
		if (this.updatePending)
		{
			this.pendingLineCount = 0;
			this.updatePending = false;
			this.RefreshListSize();
		}
	}

	private void tsbDelete_Click(object sender, EventArgs e)
	{
		try
		{
			// The view is cleared only when releasing the device succeeds; errors are shown in a
			// dialog.
			AndroidLauncher.ReleaseDevice(this.CurrentDevice);
			this.tsbClear_Click(sender, e);
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}

	public override void ResetPidFilter()
	{
		base.ResetPidFilter();
		// Null hides the app selector and shows lines from every process.
		this.ApplyPidFilter(null);
	}

	private void copyToolStripMenuItem_Click(object sender, EventArgs e)
	{
		StringBuilder stringBuilder = new StringBuilder();
		object obj = this.syncRoot;
		lock (obj)
		{
			// Each selected row is copied as its five text fields joined by spaces; the level is
			// left out.
			foreach (int index in this.lvLog.SelectedIndices)
			{
				if (index < this.filteredLines.Count)
				{
					AdbClient.LogcatLine line = this.filteredLines[index];
					string value = string.Format("{0} {1} {2} {3} {4}", new object[]
					{
						line.Process,
						line.Message,
						line.Time,
						line.Tag,
						line.Thread
					});
					stringBuilder.AppendLine(value);
				}
			}
		}
		ClipboardHelper.SetText(base.Handle, stringBuilder.ToString());
	}

	private void tsbSave_Click(object sender, EventArgs e)
	{
		SaveFileDialog saveFileDialog = new SaveFileDialog();
		saveFileDialog.CheckPathExists = true;
		saveFileDialog.DefaultExt = "log";
		saveFileDialog.Filter = " Log Files (*.log)|*.log|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
		if (saveFileDialog.ShowDialog() == DialogResult.OK)
		{
			StringBuilder stringBuilder = new StringBuilder();
			object obj = this.syncRoot;
			lock (obj)
			{
				// Only the currently filtered lines are saved, in the same format as Copy.
				foreach (AdbClient.LogcatLine line in this.filteredLines)
				{
					string value = string.Format("{0} {1} {2} {3} {4}", new object[]
					{
						line.Process,
						line.Message,
						line.Time,
						line.Tag,
						line.Thread
					});
					stringBuilder.AppendLine(value);
				}
			}
			try
			{
				File.WriteAllText(saveFileDialog.FileName, stringBuilder.ToString());
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex.Message);
			}
		}
	}

	private void txtFilter_TextChanged(object sender, EventArgs e)
	{
		this.filterText = this.txtFilter.Text;
		this.ApplyFilter();
	}

	private void btnRestartLog(object sender, EventArgs e)
	{
		try
		{
			// Only a logcat process session can be restarted; otherwise the error is shown by the
			// dialog below.
			AdbClient.LogcatProcess oldProcess = this.CurrentSession as AdbClient.LogcatProcess;
			if (oldProcess == null)
			{
				throw new Exception("No session active");
			}
			// The field is cleared directly, bypassing the Session setter, so the old process is
			// disposed once, and only after its replacement has been created with this control as
			// listener.
			this.CurrentSession = null;
			AdbClient.LogcatProcess newProcess = oldProcess.WithListener(this);
			oldProcess.Dispose();
			this.CurrentSession = newProcess;
			object obj = this.syncRoot;
			lock (obj)
			{
				this.allLines.Clear();
				this.filteredLines.Clear();
				this.RefreshListSize();
			}
			// Started after the lists are cleared so none of its new lines are wiped.
			newProcess.Start();
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		// The session is disposed whatever the value of disposing.
		if (this.CurrentSession != null)
		{
			this.CurrentSession.Dispose();
			this.CurrentSession = null;
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new Container();
		ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(LogcatControl));
		this.lvLog = new VirtualListView();
		this.colLevel = new ColumnHeader();
		this.colTime = new ColumnHeader();
		this.colPID = new ColumnHeader();
		this.colTID = new ColumnHeader();
		this.colTag = new ColumnHeader();
		this.colText = new ColumnHeader();
		this.contextMenuStrip = new ContextMenuStrip(this.components);
		this.searchInGoogleToolStripMenuItem = new ToolStripMenuItem();
		this.copyToolStripMenuItem = new ToolStripMenuItem();
		this.tsActions = new ToolStrip();
		this.tsbChangeDevice = new ToolStripButton();
		this.tscbLevelFilter = new ToolStripComboBox();
		this.tscbCurrent = new ToolStripComboBox();
		this.tsbClear = new ToolStripButton();
		this.tsbDelete = new ToolStripButton();
		this.tsbScrollLock = new ToolStripButton();
		this.tsbSave = new ToolStripButton();
		this.tsbtnRestartLog = new ToolStripButton();
		this.toolStripLabel1 = new ToolStripLabel();
		this.txtFilter = new ToolStripTextBox();
		this.timer = new System.Windows.Forms.Timer(this.components);
		this.contextMenuStrip.SuspendLayout();
		this.tsActions.SuspendLayout();
		base.SuspendLayout();
		this.lvLog.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
		this.lvLog.Columns.AddRange(new ColumnHeader[]
		{
			this.colLevel,
			this.colTime,
			this.colPID,
			this.colTID,
			this.colTag,
			this.colText
		});
		this.lvLog.ContextMenuStrip = this.contextMenuStrip;
		this.lvLog.FullRowSelect = true;
		this.lvLog.GridLines = true;
		this.lvLog.Location = new Point(3, 28);
		this.lvLog.Name = "lvLog";
		this.lvLog.Size = new Size(694, 249);
		this.lvLog.TabIndex = 1;
		this.lvLog.UseCompatibleStateImageBehavior = false;
		this.lvLog.View = View.Details;
		this.lvLog.VirtualMode = true;
		this.lvLog.RetrieveVirtualItem += this.lvLog_RetrieveVirtualItem;
		this.colLevel.Text = "Level";
		this.colLevel.Width = 38;
		this.colTime.Text = "Time";
		this.colTime.Width = 95;
		this.colPID.Text = "PID";
		this.colPID.Width = 30;
		this.colTID.Text = "TID";
		this.colTID.Width = 30;
		this.colTag.Text = "Tag";
		this.colTag.Width = 99;
		this.colText.Text = "Text";
		this.colText.Width = 392;
		this.contextMenuStrip.Items.AddRange(new ToolStripItem[]
		{
			this.searchInGoogleToolStripMenuItem,
			this.copyToolStripMenuItem
		});
		this.contextMenuStrip.Name = "contextMenuStrip1";
		this.contextMenuStrip.Size = new Size(164, 48);
		this.searchInGoogleToolStripMenuItem.Name = "searchInGoogleToolStripMenuItem";
		this.searchInGoogleToolStripMenuItem.Size = new Size(163, 22);
		this.searchInGoogleToolStripMenuItem.Text = "Search in Google";
		this.searchInGoogleToolStripMenuItem.Click += this.searchInGoogleToolStripMenuItem_Click;
		this.copyToolStripMenuItem.Image = (Image)componentResourceManager.GetObject("copyToolStripMenuItem.Image");
		this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
		this.copyToolStripMenuItem.Size = new Size(163, 22);
		this.copyToolStripMenuItem.Text = "Copy selection";
		this.copyToolStripMenuItem.Click += this.copyToolStripMenuItem_Click;
		this.tsActions.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
		this.tsActions.AutoSize = false;
		this.tsActions.Dock = DockStyle.None;
		this.tsActions.Items.AddRange(new ToolStripItem[]
		{
			this.tsbChangeDevice,
			this.tscbLevelFilter,
			this.tscbCurrent,
			this.tsbClear,
			this.tsbDelete,
			this.tsbScrollLock,
			this.tsbSave,
			this.tsbtnRestartLog,
			this.toolStripLabel1,
			this.txtFilter
		});
		this.tsActions.Location = new Point(0, 0);
		this.tsActions.Name = "tsActions";
		this.tsActions.Size = new Size(700, 27);
		this.tsActions.TabIndex = 4;
		this.tsActions.Text = "toolStrip1";
		this.tsbChangeDevice.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbChangeDevice.Image = (Image)componentResourceManager.GetObject("tsbChangeDevice.Image");
		this.tsbChangeDevice.ImageTransparentColor = Color.Magenta;
		this.tsbChangeDevice.Name = "tsbChangeDevice";
		this.tsbChangeDevice.Size = new Size(23, 24);
		this.tsbChangeDevice.Text = "Change Device";
		this.tsbChangeDevice.Click += this.tsbChangeDevice_Click;
		this.tscbLevelFilter.DropDownStyle = ComboBoxStyle.DropDownList;
		this.tscbLevelFilter.Items.AddRange(new object[]
		{
			"verbose",
			"debug",
			"info",
			"warn",
			"error",
			"assert"
		});
		this.tscbLevelFilter.Name = "tscbLevelFilter";
		this.tscbLevelFilter.Size = new Size(121, 27);
		this.tscbLevelFilter.SelectedIndexChanged += this.tscbLevelFilter_SelectedIndexChanged;
		this.tscbCurrent.DropDownStyle = ComboBoxStyle.DropDownList;
		this.tscbCurrent.Items.AddRange(new object[]
		{
			"Current app only",
			"All"
		});
		this.tscbCurrent.Name = "tscbCurrent";
		this.tscbCurrent.Size = new Size(121, 27);
		this.tscbCurrent.Visible = false;
		this.tscbCurrent.SelectedIndexChanged += this.tscbCurrent_SelectedIndexChanged;
		this.tsbClear.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbClear.Image = (Image)componentResourceManager.GetObject("tsbClear.Image");
		this.tsbClear.ImageTransparentColor = Color.Magenta;
		this.tsbClear.Name = "tsbClear";
		this.tsbClear.Size = new Size(23, 24);
		this.tsbClear.Text = "Clear list";
		this.tsbClear.Click += this.tsbClear_Click;
		this.tsbDelete.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbDelete.Image = (Image)componentResourceManager.GetObject("tsbDelete.Image");
		this.tsbDelete.ImageTransparentColor = Color.Magenta;
		this.tsbDelete.Name = "tsbDelete";
		this.tsbDelete.Size = new Size(23, 24);
		this.tsbDelete.Text = "Clear list and delete it from device";
		this.tsbDelete.Click += this.tsbDelete_Click;
		this.tsbScrollLock.CheckOnClick = true;
		this.tsbScrollLock.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbScrollLock.Image = (Image)componentResourceManager.GetObject("tsbScrollLock.Image");
		this.tsbScrollLock.ImageTransparentColor = Color.Magenta;
		this.tsbScrollLock.Name = "tsbScrollLock";
		this.tsbScrollLock.Size = new Size(23, 24);
		this.tsbScrollLock.Text = "Disable auto-scrolling";
		this.tsbSave.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbSave.Image = (Image)componentResourceManager.GetObject("tsbSave.Image");
		this.tsbSave.ImageTransparentColor = Color.Magenta;
		this.tsbSave.Name = "tsbSave";
		this.tsbSave.Size = new Size(23, 24);
		this.tsbSave.Text = "Save filtered list to file";
		this.tsbSave.Click += this.tsbSave_Click;
		this.tsbtnRestartLog.DisplayStyle = ToolStripItemDisplayStyle.Image;
		this.tsbtnRestartLog.Image = (Image)componentResourceManager.GetObject("tsbtnRestartLog.Image");
		this.tsbtnRestartLog.ImageTransparentColor = Color.Magenta;
		this.tsbtnRestartLog.Name = "tsbtnRestartLog";
		this.tsbtnRestartLog.Size = new Size(23, 24);
		this.tsbtnRestartLog.Text = "Restart logcat";
		this.tsbtnRestartLog.Click += this.btnRestartLog;
		this.toolStripLabel1.Name = "toolStripLabel1";
		this.toolStripLabel1.Size = new Size(36, 24);
		this.toolStripLabel1.Text = "Filter:";
		this.txtFilter.Name = "txtFilter";
		this.txtFilter.Size = new Size(100, 27);
		this.txtFilter.TextChanged += this.txtFilter_TextChanged;
		this.timer.Enabled = true;
		this.timer.Tick += this.timer_Tick;
		base.Controls.Add(this.lvLog);
		base.Controls.Add(this.tsActions);
		this.MinimumSize = new Size(300, 85);
		base.Name = "LogCatToolControl";
		base.Size = new Size(700, 280);
		base.Text = "LogCat";
		this.contextMenuStrip.ResumeLayout(false);
		this.tsActions.ResumeLayout(false);
		this.tsActions.PerformLayout();
		base.ResumeLayout(false);
	}

	protected RunOptions CurrentSession;

	internal AdbClient.Device CurrentDevice;

	protected HashSet<int> AppPids;

	/// <summary>
	/// Every parsed line, unfiltered; the source for each ApplyFilter rebuild.
	/// </summary>
	private List<AdbClient.LogcatLine> allLines;

	/// <summary>
	/// The subset shown by the list view; row indexes refer to positions in it.
	/// </summary>
	private List<AdbClient.LogcatLine> filteredLines;

	private int minimumLevel;

	private bool currentAppOnly;

	private SerializableRegex lineRegex;

	/// <summary>
	/// Matching lines added since the last timer flush.
	/// </summary>
	private int pendingLineCount;

	private bool updatePending;

	private string filterText;

	/// <summary>
	/// Guards both lists and the throttling counters.
	/// </summary>
	private object syncRoot = new object();

	private IContainer components;

	private VirtualListView lvLog;

	private ColumnHeader colText;

	private ColumnHeader colLevel;

	private ColumnHeader colTID;

	private ColumnHeader colTag;

	private ColumnHeader colTime;

	private ColumnHeader colPID;

	private ContextMenuStrip contextMenuStrip;

	private ToolStripMenuItem searchInGoogleToolStripMenuItem;

	private ToolStrip tsActions;

	private ToolStripButton tsbChangeDevice;

	private ToolStripButton tsbClear;

	private ToolStripComboBox tscbLevelFilter;

	private ToolStripComboBox tscbCurrent;

	private ToolStripButton tsbScrollLock;

	private System.Windows.Forms.Timer timer;

	private ToolStripButton tsbDelete;

	private ToolStripMenuItem copyToolStripMenuItem;

	private ToolStripButton tsbSave;

	private ToolStripLabel toolStripLabel1;

	private ToolStripTextBox txtFilter;

	private ToolStripButton tsbtnRestartLog;
}
