/*
 * A list editor for directory paths. Add appends a new entry and Edit (the edit button or a
 * double-click) replaces the single selected entry. When HostSettings is null or not Valid the
 * path comes from a local RelativePathDialog; otherwise a connection to the host is opened and the
 * remote browser is used. Subscribers can rewrite the starting path through PathSelecting and the
 * final path through PathChanged, both by ref. OnListModified runs after every accepted change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Commands;
using System.ComponentModel;

public class DirectoryListEditControl : ItemListBase
{
	private IContainer components;

	/// <summary>
	/// Hidden from the designer. When this is null or not Valid, both add and edit fall back to the
	/// local dialog.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.DefaultValue(null)]
	public RemoteHostSettings HostSettings
	{
		get;
		set;
	}

	/// <summary>
	/// Only seeds the local dialog when adding. Edits start from the selected item's text, and a
	/// remote add starts with no path.
	/// </summary>
	[System.ComponentModel.DefaultValue(null)]
	public string DefaultPath
	{
		get;
		set;
	}

	/// <summary>
	/// Raised with the chosen path by ref before it is stored, so a handler decides what text lands
	/// in the list. The args carry the relative flag and are null for remote edits.
	/// </summary>
	public event ListEditor.ValidatingHandler PathChanged;
	
	/// <summary>
	/// Raised only on edit, with the selected item's text by ref. The value the handler leaves
	/// becomes the dialog's starting path.
	/// </summary>
	public event ListEditor.EntryChangingHandler PathSelecting;
	
	public DirectoryListEditControl()
	{
		InitializeComponent();
	}
	

	protected void OnBrowseClick(object sender, System.EventArgs e)
	{
		// Works on exactly one selected item, so an empty or multiple selection does nothing.
		if(listView.SelectedItems.Count != 1)
			return;
		EditArgs args = null;
		bool makeRelative = false;
		DialogResult res = DialogResult.None;
		string inputPath = null;
		string remoteArgumentName = listView.SelectedItems[0].Text;
		if(PathSelecting != null)
			PathSelecting(this, ref remoteArgumentName);
		
		if(HostSettings == null || !HostSettings.Valid)
		{
			RelativePathDialog frm = new RelativePathDialog();
			frm.sNote = RelativeToProject ? "Save relatively to project directory" : null;
			frm.Relative = RelativeToProject;
			frm.ResultPath = remoteArgumentName;
			frm.ProjectDirectory = ProjectDirectory;
			res = frm.StartEditing(out makeRelative, true);
			inputPath = frm.ResultPath;
			args = new EditArgs{RelativePath = makeRelative};
		}
		else
		{
			string initialPath = null;
			if(!string.IsNullOrEmpty(remoteArgumentName))
				initialPath = remoteArgumentName;
			
			// The connection is disposed when the using block ends, including on the early return
			// below.
			using(var helper = AppHost.ActionRunner.Connections.Connect(HostSettings, ConnectionMode.Default, null))
			{
				inputPath = AppHost.BrowseFileOrFolderOnRemoteHost(new NameResolver(helper.StartInteractiveProcessSimple), false, initialPath, HostSettings.HostName, null);
				if(inputPath == null)
				{
					// A null result means the remote browse was cancelled, so the item stays as it
					// was.
					res = DialogResult.Cancel;
					return;
				}
				else
					res = DialogResult.OK;
			}
		}

		if(res == DialogResult.OK)
		{
			string filePath = inputPath;
			if(PathChanged != null)
				PathChanged(this, ref filePath, args);
			listView.SelectedItems[0].Text = filePath;
			OnListModified();
		}
	}

	/// <summary>
	/// Presets the local dialog's relative option and shows its note about saving relative to the
	/// project directory.
	/// </summary>
	public bool RelativeToProject { get;set; }

	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string ProjectDirectory { get;set; }

	protected void OnAddClick(object sender, EventArgs e)
	{
		DialogResult res = DialogResult.None;
		string filePath = null;
		EditArgs args = null;
		
		if(HostSettings == null || !HostSettings.Valid)
		{
			RelativePathDialog frm = new RelativePathDialog();
			frm.sNote = RelativeToProject ? "Save relatively to project directory" : null;
			frm.Relative = RelativeToProject;
			frm.ResultPath = DefaultPath;
			frm.ProjectDirectory = ProjectDirectory;
			bool makeRel = false;
			res = frm.StartEditing(out makeRel, true);
			filePath = frm.ResultPath;
			args = new EditArgs{RelativePath = makeRel};

			if(res == DialogResult.OK)
			{
				// The path is stored only when the dialog was accepted, with ProjectDirectory
				// passed in alongside it.
				VisualGDB.Common_GUI.CommonGUIPreferences.Instance.RememberPath(ProjectDirectory, frm.ResultPath, true);
			}
		}
		else
		{
			try
			{
				using(var helper = AppHost.ActionRunner.Connections.Connect(HostSettings, ConnectionMode.Default, null))
				{
					// RelativePath goes in as true, and whatever the browse call leaves in it is
					// copied into the EditArgs.
					var tmpArgs = new RemoteCommandOptions{RelativePath = true};
					filePath = AppHost.BrowseFileOrFolderOnRemoteHost(new NameResolver(helper.StartInteractiveProcessSimple), false, null, HostSettings.HostName, tmpArgs);
					args = new EditArgs{RelativePath = tmpArgs.RelativePath};
					if(filePath == null)
						res = DialogResult.Cancel;
					else
						res = DialogResult.OK;
				}
			}
			catch (Exception ex)
			{
				// A failed connection or browse is shown to the user and treated as a cancel, so
				// nothing is added.
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				res = DialogResult.Cancel;
			}
		}
		if(res == DialogResult.OK)
		{
			if(PathChanged != null)
				PathChanged(this, ref filePath, args);
			listView.Items.Add(filePath);
			OnListModified();
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Buttons sit 30 px apart, from Edit at x=256 to Move Down at x=376. Edit is made visible, and
	/// both it and a double-click run the edit handler.
	/// </summary>
	private void InitializeComponent()
	{
		this.SuspendLayout();
		btnAdd.Location = new Point(286, 0);
		btnAdd.Click += new EventHandler(this.OnAddClick);
		btnRemove.Location = new Point(316, 0);
		btnMoveUp.Location = new Point(346, 0);
		btnMoveDown.Location = new Point(376, 0);
		listView.Size = new Size(400, 70);
		listView.DoubleClick += new EventHandler(this.OnBrowseClick);
		btnEdit.Location = new Point(256, 0);
		btnEdit.Visible = true;
		btnEdit.Click += new EventHandler(this.OnBrowseClick);
		columnHeader.Text = "Directory";
		this.Values = new string[0];
		this.Name = "DirectoryListEditControl";
		this.Size = new Size(400, 100);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
