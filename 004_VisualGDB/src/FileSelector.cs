/*
 * A WinForms control that pairs a text box with a browse button for choosing a file path, and the
 * text box text is the FilePath. A browse click goes through these steps in order: the
 * RemoteHostSelecting handler may replace the stored host, the base class begins the browse, and
 * FilePathChanging may rewrite the path. One of three browsers then runs: a device shell dialog
 * when IsRemote is set, a host browser when the resolved host has a name, or else the local open
 * or save dialog. On success, FilePathChanged can rewrite the result before the base class
 * completes the browse and the text box is updated.
 */
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

[DefaultEvent("FilePathChanged")]
public class FileSelector : ControlBase2
{
	/// <summary>
	/// Hands the base class the text box as the editing control.
	/// </summary>
	protected override Control EditorControl
	{
		get
		{
			return this.txtFileName;
		}
	}

	[DefaultValue(true)]
	protected bool ControlsVisible
	{
		get
		{
			return this.controlsVisible;
		}
		set
		{
			this.controlsVisible = value;
			// Both child controls always share the one visibility value, and the field keeps the
			// requested state.
			this.btnBrowse.Visible = (this.txtFileName.Visible = value);
		}
	}

	public override string FilePath
	{
		get
		{
			return this.txtFileName.Text;
		}
		set
		{
			// Writing the text raises TextChanged, so setting FilePath also fires FileNameChanged
			// through OnFileNameTextChanged.
			this.txtFileName.Text = value;
		}
	}

	[DefaultValue("")]
	public string InitialDirectory
	{
		get
		{
			return this.openFileDialog.InitialDirectory;
		}
		set
		{
			// The getter reads only the open dialog, so the setter writes both dialogs to keep
			// them in step.
			this.openFileDialog.InitialDirectory = value;
			this.saveFileDialog.InitialDirectory = value;
		}
	}

	[DefaultValue("")]
	public string Filter
	{
		get
		{
			return this.openFileDialog.Filter;
		}
		set
		{
			this.openFileDialog.Filter = value;
			this.saveFileDialog.Filter = value;
		}
	}

	[DefaultValue(true)]
	public bool BrowseEnabled
	{
		get
		{
			return this.btnBrowse.Enabled;
		}
		set
		{
			this.btnBrowse.Enabled = value;
		}
	}

	[DefaultValue(FileDialogType.Open)]
	[Description("Type of dialog to show when browse is clicked.")]
	public FileDialogType DialogType
	{
		get
		{
			// Locally, any value other than Open picks the save dialog; remote browsers receive
			// the value unchanged.
			return dialogType;
		}
		set
		{
			dialogType = value;
		}
	}

	[DefaultValue(null)]
	public RemoteHostSettings RemoteHost
	{
		get
		{
			return this.remoteHost;
		}
		set
		{
			this.remoteHost = value;
		}
	}

	[DefaultValue(false)]
	public bool IsRemote
	{
		get
		{
			return this.isRemote;
		}
		set
		{
			// BrowseForFile checks IsRemote before RemoteHost, so a set flag wins over any named
			// host.
			this.isRemote = value;
		}
	}

	[DefaultValue(null)]
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string ConfigPath
	{
		get
		{
			return configPath;
		}
		set
		{
			// Handed to DeviceSession.Open in remote mode; hidden from the designer and from
			// serialization.
			configPath = value;
		}
	}

	public event FilePathChangedHandler FilePathChanged
	{
		add
		{
			// Lock-free subscription: build the combined delegate, swap it in only if the field
			// still holds the value read, otherwise retry with the newer value; the other
			// accessors repeat this pattern.
			FilePathChangedHandler ak = this.filePathChanged;
			FilePathChangedHandler am;
			do
			{
				am = ak;
				FilePathChangedHandler bj = (FilePathChangedHandler)System.Delegate.Combine(am, value);
				ak = System.Threading.Interlocked.CompareExchange<FilePathChangedHandler>(ref this.filePathChanged, bj, am);
			}
			while (ak != am);
		}
		remove
		{
			FilePathChangedHandler ak = this.filePathChanged;
			FilePathChangedHandler am;
			do
			{
				am = ak;
				FilePathChangedHandler bj = (FilePathChangedHandler)System.Delegate.Remove(am, value);
				ak = System.Threading.Interlocked.CompareExchange<FilePathChangedHandler>(ref this.filePathChanged, bj, am);
			}
			while (ak != am);
		}
	}

	public event FilePathChangedHandler FilePathChanging
	{
		add
		{
			FilePathChangedHandler ak = this.filePathChanging;
			FilePathChangedHandler am;
			do
			{
				am = ak;
				FilePathChangedHandler bj = (FilePathChangedHandler)System.Delegate.Combine(am, value);
				ak = System.Threading.Interlocked.CompareExchange<FilePathChangedHandler>(ref this.filePathChanging, bj, am);
			}
			while (ak != am);
		}
		remove
		{
			FilePathChangedHandler ak = this.filePathChanging;
			FilePathChangedHandler am;
			do
			{
				am = ak;
				FilePathChangedHandler bj = (FilePathChangedHandler)System.Delegate.Remove(am, value);
				ak = System.Threading.Interlocked.CompareExchange<FilePathChangedHandler>(ref this.filePathChanging, bj, am);
			}
			while (ak != am);
		}
	}

	public event EventHandler FileNameChanged
	{
		add
		{
			EventHandler ak = this.fileNameChanged;
			EventHandler am;
			do
			{
				am = ak;
				EventHandler bj = (EventHandler)System.Delegate.Combine(am, value);
				ak = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.fileNameChanged, bj, am);
			}
			while (ak != am);
		}
		remove
		{
			EventHandler ak = this.fileNameChanged;
			EventHandler am;
			do
			{
				am = ak;
				EventHandler bj = (EventHandler)System.Delegate.Remove(am, value);
				ak = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.fileNameChanged, bj, am);
			}
			while (ak != am);
		}
	}

	public event RemoteHostSelectingHandler RemoteHostSelecting
	{
		add
		{
			RemoteHostSelectingHandler ak = this.remoteHostSelecting;
			RemoteHostSelectingHandler am;
			do
			{
				am = ak;
				RemoteHostSelectingHandler bj = (RemoteHostSelectingHandler)System.Delegate.Combine(am, value);
				ak = System.Threading.Interlocked.CompareExchange<RemoteHostSelectingHandler>(ref this.remoteHostSelecting, bj, am);
			}
			while (ak != am);
		}
		remove
		{
			RemoteHostSelectingHandler ak = this.remoteHostSelecting;
			RemoteHostSelectingHandler am;
			do
			{
				am = ak;
				RemoteHostSelectingHandler bj = (RemoteHostSelectingHandler)System.Delegate.Remove(am, value);
				ak = System.Threading.Interlocked.CompareExchange<RemoteHostSelectingHandler>(ref this.remoteHostSelecting, bj, am);
			}
			while (ak != am);
		}
	}

	private bool controlsVisible = true;

	public FileSelector()
	{
		this.InitializeComponent();
	}

	private void OnBrowseClick(object a, EventArgs b)
	{
		// The path travels by ref through every stage below, and each stage may rewrite it.
		string ak = this.txtFileName.Text;
		if (this.remoteHostSelecting != null)
		{
			// The handler gets the field itself by ref, so it can swap the host used by this and
			// later browses.
			this.remoteHostSelecting(this, ref this.remoteHost);
		}
		// The returned environment reaches CompleteBrowse only if the user confirms; on cancel the
		// text box keeps its old text.
		BuildEnvironment am = base.BeginBrowse(ref ak);
		if (this.filePathChanging != null)
		{
			this.filePathChanging(this, ref ak);
		}
		if (this.BrowseForFile(ref ak))
		{
			this.CompleteBrowse(am, ref ak);
			// Assigned after CompleteBrowse, so any rewrite made there is what the user sees.
			this.txtFileName.Text = ak;
		}
	}

	private bool BrowseForFile(ref string a)
	{
		try
		{
			// Resolved in every case, but used only by the non-remote branch.
			RemoteHostSettings ak = this.ResolveRemoteHost(this.remoteHost);
			if (this.IsRemote)
			{
				string am = "";
				string bj = null;
				// With an empty path, the dialog gets "" as its start folder and null as its
				// preselected path.
				if (!string.IsNullOrEmpty(a))
				{
					am = PathUtil2.ParentDirectory(a);
					bj = PathUtil2.ToFullPath(a);
				}
				AdbClient.DeviceSession session = AdbClient.DeviceSession.Open(this.configPath);
				// The dialog lists remote names through the session's shell; a null result means
				// the user cancelled.
				string str = AppHost.DisplayOpenFileDialog(new NameResolver(session.ExecuteShell), bj, am, session.Serial, this.dialogType, this.isRemote);
				if (str == null)
				{
					return false;
				}
				a = str;
			}
			else
			{
				if (!string.IsNullOrEmpty(ak?.HostName))
				{
					a = new HostSettingsPersister(ak).BrowseFile(new FileBrowseRequest { Type = this.dialogType, InitialDir = this.InitialDirectory, InitialValue = a });
				}
				else
				{
					FileDialog fileDialog;
					if (this.DialogType != FileDialogType.Open)
					{
						fileDialog = this.saveFileDialog;
					}
					else
					{
						fileDialog = this.openFileDialog;
					}
					FileDialog fileDialog2 = fileDialog;
					// A local path such as C:\a\b.txt opens in C:\a with b.txt preselected; an
					// existing directory opens in itself with no name.
					if (a == "")
					{
						fileDialog2.FileName = "";
					}
					else
					{
						// An exception from malformed path text is swallowed, so the dialog still
						// opens with its earlier settings.
						try
						{
							if (Directory.Exists(a))
							{
								fileDialog2.InitialDirectory = a;
								fileDialog2.FileName = "";
							}
							else
							{
								fileDialog2.InitialDirectory = Path.GetFullPath(Path.GetDirectoryName(a));
								fileDialog2.FileName = Path.GetFileName(a);
							}
						}
						catch (Exception)
						{
						}
					}
					if (fileDialog2.ShowDialog() != DialogResult.OK)
					{
						return false;
					}
					a = fileDialog2.FileName;
				}
			}
			// Fires after every successful branch and before CompleteBrowse, letting handlers
			// replace the chosen path.
			if (this.filePathChanged != null)
			{
				this.filePathChanged(this, ref a);
			}
			return true;
		}
		catch (Exception fp)
		{
			// Any failure is reported and treated like a cancel, so the text box keeps its old
			// text.
			Dialogs2.ReportException(fp);
			return false;
		}
	}

	protected void OnFileNameTextChanged(object b, EventArgs a)
	{
		if (this.fileNameChanged != null)
		{
			this.fileNameChanged(this, a);
		}
	}

	public string SelectorName
	{
		get
		{
			return this.Name;
		}
		set
		{
			// InitializeComponent sets this, so by default the text box is named
			// "FileSelector_txtFileName".
			this.txtFileName.Name = value + "_txtFileName";
			this.Name = value;
		}
	}

	protected override void Dispose(bool a)
	{
		// The container owns the tool tip, so disposing it releases the tool tip too.
		if (a && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(a);
	}

	/// <summary>
	/// The text box (width 121, at x 0) stretches and the 23x23 button (at x 127) stays on the
	/// right, because both are anchored right.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager ak = new System.ComponentModel.ComponentResourceManager(typeof(FileSelector));
		this.txtFileName = new System.Windows.Forms.TextBox();
		this.btnBrowse = new Button();
		this.openFileDialog = new OpenFileDialog();
		this.toolTip = new ToolTip(this.components);
		this.saveFileDialog = new SaveFileDialog();
		base.SuspendLayout();
		this.txtFileName.Anchor = (AnchorStyles.Left | AnchorStyles.Right);
		this.txtFileName.Location = new System.Drawing.Point(0, 1);
		this.txtFileName.Name = "txtFileName";
		this.txtFileName.Size = new System.Drawing.Size(121, 20);
		this.txtFileName.TabIndex = 1;
		this.txtFileName.TextChanged += new EventHandler(this.OnFileNameTextChanged);
		this.btnBrowse.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
		this.btnBrowse.Image = ((System.Drawing.Image)ak.GetObject("button1.Image"));
		this.btnBrowse.Location = new System.Drawing.Point(127, 0);
		this.btnBrowse.Name = "button1";
		this.btnBrowse.Size = new System.Drawing.Size(23, 23);
		this.btnBrowse.TabIndex = 2;
		this.toolTip.SetToolTip(this.btnBrowse, "Select File");
		this.btnBrowse.UseVisualStyleBackColor = true;
		this.btnBrowse.Click += new EventHandler(this.OnBrowseClick);
		base.Controls.Add(this.btnBrowse);
		base.Controls.Add(this.txtFileName);
		base.MinimumSize = new System.Drawing.Size(100, 20);
		this.SelectorName = "FileSelector";
		base.Size = new System.Drawing.Size(150, 23);
		base.ResumeLayout(false);
		base.PerformLayout();
	}

	protected Dravidor.GUI.Portable.Services.FileDialogType dialogType;

	private ZalmeZa.Commands.RemoteHostSettings remoteHost;

	private bool isRemote;

	protected string configPath;

	private FilePathChangedHandler filePathChanged;

	private FilePathChangedHandler filePathChanging;

	private EventHandler fileNameChanged;

	private RemoteHostSelectingHandler remoteHostSelecting;

	private System.ComponentModel.IContainer components;

	private System.Windows.Forms.TextBox txtFileName;

	private System.Windows.Forms.Button btnBrowse;

	private System.Windows.Forms.OpenFileDialog openFileDialog;

	private System.Windows.Forms.ToolTip toolTip;

	private System.Windows.Forms.SaveFileDialog saveFileDialog;

	/// <summary>
	/// Because the path is passed by ref, a handler can replace the path the browse carries on
	/// with.
	/// </summary>
	public delegate void FilePathChangedHandler(object sender, ref string path);
}
