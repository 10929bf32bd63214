using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Dialog that edits a filter list: each entry is a mask, and a '-' in front of it makes it an
/// exclusion. The entries are applied in order, so the dialog keeps them in the order given.
/// </summary>
public class ListDialog : DpiAwareForm
{
	public string[] Exclusion { get { return lecItems.Values; } set { lecItems.Values = value; } }

	public ListDialog()
	{
		InitializeComponent();
	}

	#region Designer
	private void InitializeComponent()
	{
		this.lecItems = new StringListControl();
		this.lblHint = new Label();
		this.btnOK = new Button();
		this.btnCancel = new Button();
		this.SuspendLayout();
		this.lecItems.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.lecItems.Location = new Point(10, 10);
		this.lecItems.Name = "lecItems";
		this.lecItems.Size = new Size(464, 185);
		this.lecItems.TabIndex = 0;
		this.lblHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.lblHint.Location = new Point(10, 200);
		this.lblHint.Name = "lblHint";
		this.lblHint.Size = new Size(464, 20);
		this.lblHint.Text = "A '-' in front of an entry makes it an exclusion. The order of the entries matters.";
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
		this.Controls.Add(this.lblHint);
		this.Controls.Add(this.btnOK);
		this.Controls.Add(this.btnCancel);
		this.MinimumSize = new Size(242, 186);
		this.Name = "ListDialog";
		this.Text = "Edit List";
		this.ResumeLayout(false);
	}

	private StringListControl lecItems;
	private Label lblHint;
	private Button btnOK;
	private Button btnCancel;
	#endregion
}
