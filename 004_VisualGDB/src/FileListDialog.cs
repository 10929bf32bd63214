/*
 * A resizable dialog whose string list shows and edits Lines: Add files appends the picked files
 * and stores their folder under FullName for the next browse, while OK and Cancel close it with
 * their DialogResult.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Common_GUI;

/// <summary>
/// Dialog that edits a list of files: Add browses for one or more files, starting in the folder
/// last used for the same list (FullName names the list, e.g. "project:Files").
/// </summary>
public class FileListDialog : DpiAwareForm
{
	public string FullName { get; set; }

	public string[] Lines { get { return lecItems.Values; } set { lecItems.Values = value; } }

	public FileListDialog()
	{
		InitializeComponent();
	}

	void OnBrowseClick(object sender, EventArgs e)
	{
		using (var dlg = new OpenFileDialog { Multiselect = true, Title = "Add files" })
		{
			dlg.InitialDirectory = CommonGUIPreferences.Instance.TryGetPath(FullName, null);
			if (dlg.ShowDialog(this) != DialogResult.OK)
				return;
			// New files go after the existing entries; a file already in the list is added again.
			lecItems.Values = lecItems.Values.Concat(dlg.FileNames).ToArray();
			// Only the first picked file's folder is stored, since one pick shares a folder.
			CommonGUIPreferences.Instance.RememberPath(FullName, Path.GetDirectoryName(dlg.FileNames[0]), true);
		}
	}

	#region Designer
	private void InitializeComponent()
	{
		this.lecItems = new StringListControl();
		this.btnBrowse = new Button();
		this.btnOK = new Button();
		this.btnCancel = new Button();
		this.SuspendLayout();
		this.lecItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.lecItems.Location = new Point(10, 10);
		this.lecItems.Name = "lecItems";
		this.lecItems.Size = new Size(464, 205);
		this.lecItems.TabIndex = 0;
		this.btnBrowse.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		this.btnBrowse.Location = new Point(10, 227);
		this.btnBrowse.Name = "btnBrowse";
		this.btnBrowse.Size = new Size(100, 23);
		this.btnBrowse.TabIndex = 1;
		this.btnBrowse.Text = "Add files...";
		this.btnBrowse.Click += new EventHandler(this.OnBrowseClick);
		this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		this.btnOK.DialogResult = DialogResult.OK;
		this.btnOK.Location = new Point(318, 227);
		this.btnOK.Name = "btnOK";
		this.btnOK.Size = new Size(75, 23);
		this.btnOK.TabIndex = 2;
		this.btnOK.Text = "OK";
		this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		this.btnCancel.DialogResult = DialogResult.Cancel;
		this.btnCancel.Location = new Point(399, 227);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new Size(75, 23);
		this.btnCancel.TabIndex = 3;
		this.btnCancel.Text = "Cancel";
		this.AcceptButton = this.btnOK;
		this.CancelButton = this.btnCancel;
		this.ClientSize = new Size(484, 262);
		this.Controls.Add(this.lecItems);
		this.Controls.Add(this.btnBrowse);
		this.Controls.Add(this.btnOK);
		this.Controls.Add(this.btnCancel);
		this.MinimumSize = new Size(242, 186);
		this.Name = "FileListDialog";
		this.Text = "Edit File List";
		this.ResumeLayout(false);
	}

	private StringListControl lecItems;
	private Button btnBrowse;
	private Button btnOK;
	private Button btnCancel;
	#endregion
}
