using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Asks for a local directory: a path box with a folder browser (starting at the project
/// directory) and, when sNote is set, a check box with that text that asks for the path to be
/// kept relative to the project.
/// </summary>
public class RelativePathDialog : DpiAwareForm
{
	public string sNote { get; set; }
	public bool Relative { get; set; }
	public string ResultPath { get; set; }
	public string ProjectDirectory { get; set; }

	public RelativePathDialog()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Shows the dialog with ResultPath in the path box; on OK ResultPath holds the path typed or
	/// picked and makeRelative whether the check box was ticked. With browseAtOnce the folder
	/// browser opens as soon as the dialog is shown.
	/// </summary>
	public DialogResult StartEditing(out bool makeRelative, bool browseAtOnce)
	{
		tbPath.Text = ResultPath ?? "";
		cbRelative.Text = sNote ?? "";
		cbRelative.Visible = sNote != null;
		cbRelative.Checked = Relative;
		if (browseAtOnce)
			Shown += (s, e) => OnBrowseClick(s, e);

		var result = ShowDialogTracked();
		makeRelative = cbRelative.Visible && cbRelative.Checked;
		if (result == DialogResult.OK)
			ResultPath = tbPath.Text;
		return result;
	}

	void OnBrowseClick(object sender, EventArgs e)
	{
		using (var dlg = new FolderBrowserDialog())
		{
			dlg.SelectedPath = string.IsNullOrEmpty(tbPath.Text) ? ProjectDirectory ?? "" : tbPath.Text;
			if (dlg.ShowDialog(this) == DialogResult.OK)
				tbPath.Text = dlg.SelectedPath;
		}
	}

	#region Designer
	private void InitializeComponent()
	{
		this.tbPath = new TextBox();
		this.btnBrowse = new Button();
		this.cbRelative = new CheckBox();
		this.btnOK = new Button();
		this.btnCancel = new Button();
		this.SuspendLayout();
		this.tbPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		this.tbPath.Location = new Point(10, 12);
		this.tbPath.Name = "tbPath";
		this.tbPath.Size = new Size(380, 20);
		this.tbPath.TabIndex = 0;
		this.btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		this.btnBrowse.Location = new Point(396, 10);
		this.btnBrowse.Name = "btnBrowse";
		this.btnBrowse.Size = new Size(78, 23);
		this.btnBrowse.TabIndex = 1;
		this.btnBrowse.Text = "Browse...";
		this.btnBrowse.Click += new EventHandler(this.OnBrowseClick);
		this.cbRelative.AutoSize = true;
		this.cbRelative.Location = new Point(10, 42);
		this.cbRelative.Name = "cbRelative";
		this.cbRelative.TabIndex = 2;
		this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		this.btnOK.DialogResult = DialogResult.OK;
		this.btnOK.Location = new Point(318, 72);
		this.btnOK.Name = "btnOK";
		this.btnOK.Size = new Size(75, 23);
		this.btnOK.TabIndex = 3;
		this.btnOK.Text = "OK";
		this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		this.btnCancel.DialogResult = DialogResult.Cancel;
		this.btnCancel.Location = new Point(399, 72);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new Size(75, 23);
		this.btnCancel.TabIndex = 4;
		this.btnCancel.Text = "Cancel";
		this.AcceptButton = this.btnOK;
		this.CancelButton = this.btnCancel;
		this.ClientSize = new Size(484, 105);
		this.Controls.Add(this.tbPath);
		this.Controls.Add(this.btnBrowse);
		this.Controls.Add(this.cbRelative);
		this.Controls.Add(this.btnOK);
		this.Controls.Add(this.btnCancel);
		this.MinimumSize = new Size(300, 144);
		this.Name = "RelativePathDialog";
		this.Text = "Select a directory";
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	private TextBox tbPath;
	private Button btnBrowse;
	private CheckBox cbRelative;
	private Button btnOK;
	private Button btnCancel;
	#endregion
}
