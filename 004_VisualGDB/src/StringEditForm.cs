/*
 * A small dialog for entering one line of text. OK is disabled until the box holds text, and Enter
 * and Escape act as OK and Cancel.
 */
using ZalmeZa;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class StringEditForm : DpiAwareForm
{
	private IContainer components;

	private Button bCancel;

	private Button bOK;

	private TextBox txtValue;

	public string EnteredValue
	{
		get
		{
			return this.txtValue.Text;
		}
		set
		{
			// Null is stored as an empty string, so reading the value never returns null.
			if (value == null)
			{
				this.txtValue.Text = "";
			}
			else
			{
				this.txtValue.Text = value;
			}
		}
	}

	public StringEditForm()
	{
		this.InitializeComponent();
		// The box starts empty. Setting a non-empty EnteredValue raises TextChanged, which enables
		// OK.
		this.bOK.Enabled = false;
	}

	private void txtValue_TextChanged(object sender, EventArgs e)
	{
		this.bOK.Enabled = !(this.txtValue.Text == "");
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.bCancel = new Button();
		this.bOK = new Button();
		this.txtValue = new TextBox();
		base.SuspendLayout();
		this.bCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
		this.bCancel.DialogResult = DialogResult.Cancel;
		this.bCancel.Location = new Point(283, 38);
		this.bCancel.Name = "bCancel";
		this.bCancel.Size = new Size(75, 23);
		this.bCancel.TabIndex = 3;
		this.bCancel.Text = "Cancel";
		this.bCancel.UseVisualStyleBackColor = true;
		this.bOK.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
		this.bOK.DialogResult = DialogResult.OK;
		this.bOK.Location = new Point(202, 38);
		this.bOK.Name = "bOK";
		this.bOK.Size = new Size(75, 23);
		this.bOK.TabIndex = 2;
		this.bOK.Text = "OK";
		this.bOK.UseVisualStyleBackColor = true;
		this.txtValue.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
		this.txtValue.Location = new Point(12, 12);
		this.txtValue.Name = "txtValue";
		this.txtValue.Size = new Size(346, 20);
		this.txtValue.TabIndex = 1;
		this.txtValue.TextChanged += new EventHandler(this.txtValue_TextChanged);
		this.AcceptButton = this.bOK;
		base.AutoScaleDimensions = new SizeF(6f, 13f);
		this.CancelButton = this.bCancel;
		base.ClientSize = new Size(370, 73);
		base.Controls.Add(this.bCancel);
		base.Controls.Add(this.bOK);
		base.Controls.Add(this.txtValue);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		base.Name = "StringEditForm";
		this.Text = "Edit String";
		base.ResumeLayout(false);
		base.PerformLayout();
	}
}
