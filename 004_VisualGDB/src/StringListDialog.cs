using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Dialog that edits a list of text lines, one entry each; the list editor's handlers see each
/// entry before and after it is edited.
/// </summary>
public class StringListDialog : DpiAwareForm
{
	public string[] Lines { get { return lecItems.Values; } set { lecItems.Values = value; } }

	public StringListDialog(ListEditor.ValidatingHandler validating, ListEditor.EntryChangingHandler entryChanging)
	{
		InitializeComponent();
		if (validating != null) lecItems.Validating += validating;
		if (entryChanging != null) lecItems.EntryChanging += entryChanging;
	}

	#region Designer
	private void InitializeComponent()
	{
		this.lecItems = new StringListControl();
		this.btnOK = new Button();
		this.btnCancel = new Button();
		this.SuspendLayout();
		this.lecItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.lecItems.Location = new Point(10, 10);
		this.lecItems.Name = "lecItems";
		this.lecItems.Size = new Size(464, 205);
		this.lecItems.TabIndex = 0;
		this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		this.btnOK.DialogResult = DialogResult.OK;
		this.btnOK.Location = new Point(318, 227);
		this.btnOK.Name = "btnOK";
		this.btnOK.Size = new Size(75, 23);
		this.btnOK.TabIndex = 1;
		this.btnOK.Text = "OK";
		this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		this.btnCancel.DialogResult = DialogResult.Cancel;
		this.btnCancel.Location = new Point(399, 227);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new Size(75, 23);
		this.btnCancel.TabIndex = 2;
		this.btnCancel.Text = "Cancel";
		this.AcceptButton = this.btnOK;
		this.CancelButton = this.btnCancel;
		this.ClientSize = new Size(484, 262);
		this.Controls.Add(this.lecItems);
		this.Controls.Add(this.btnOK);
		this.Controls.Add(this.btnCancel);
		this.MinimumSize = new Size(242, 186);
		this.Name = "StringListDialog";
		this.Text = "Edit List";
		this.ResumeLayout(false);
	}

	private StringListControl lecItems;
	private Button btnOK;
	private Button btnCancel;
	#endregion
}
