/*
 * Shows a variable list control filling the form above an OK/Cancel bar; callers set Items and
 * Variables before showing it and read them back after OK.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VisualGDBProjectHelpers;

public class VariableListEditForm : DpiAwareForm
{
    public string[] Items { get { return lecItems.Values; } set { lecItems.Values = value; } }
    /// <summary>
    /// The designer sets VariableBindings to an empty array, so the control starts with no
    /// bindings.
    /// </summary>
    public BuildVariable[] Variables { get { return lecItems.VariableBindings; } set { lecItems.VariableBindings = value; } }

    public VariableListEditForm()
    {
        InitializeComponent();
    }

    #region Designer
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.lecItems = new VariableListControl();
        this.SuspendLayout();
        // 
        // lecItems
        // 
        this.lecItems.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lecItems.EndAddPath = false;
        this.lecItems.VariableBindings = new VisualGDBProjectHelpers.BuildVariable[0];
        this.lecItems.Location = new System.Drawing.Point(0, 0);
        this.lecItems.MinimumSize = new System.Drawing.Size(200, 54);
        this.lecItems.Name = "lecItems";
        this.lecItems.NoDriveLetters = true;
        this.lecItems.Padding = new System.Windows.Forms.Padding(10);
        this.lecItems.Size = new System.Drawing.Size(484, 225);
        this.lecItems.TabIndex = 0;
        // 
        // VariableListEditForm
        // 
        this.ClientSize = new System.Drawing.Size(484, 262);
        this.Controls.Add(this.lecItems);
            // The OK/Cancel bar docks at the bottom; the list, first in the z-order, fills the rest.
            var bar = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 33, Padding = new System.Windows.Forms.Padding(5) };
            var btnCancel = new System.Windows.Forms.Button { Text = "Cancel", DialogResult = System.Windows.Forms.DialogResult.Cancel };
            var btnOK = new System.Windows.Forms.Button { Text = "OK", DialogResult = System.Windows.Forms.DialogResult.OK };
            bar.Controls.Add(btnCancel);
            bar.Controls.Add(btnOK);
            this.Controls.Add(bar);
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        this.MinimumSize = new System.Drawing.Size(242, 186);
        this.Name = "VariableListEditForm";
        this.Text = "Edit List";
        this.Controls.SetChildIndex(this.lecItems, 0);
        this.ResumeLayout(false);
    }

    private VariableListControl lecItems;
    #endregion
}
