/*
 * Wraps one directory list control in a modal dialog, docked to fill the form above an OK/Cancel
 * bar. Every public property forwards straight to that control, so callers set Items, ListName,
 * Prefix and HostSettings before showing the dialog and read Items back after it closes with OK.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Commands;

public class DirectoryListEditForm : DpiAwareForm
{
    #region Designer
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) { components.Dispose(); }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
            this.lecItems = new DirectoryListEditControl();
            this.SuspendLayout();
            // 
            // lecItems
            // 
            this.lecItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lecItems.EndAddPath = false;
            this.lecItems.Location = new System.Drawing.Point(0, 0);
            this.lecItems.MinimumSize = new System.Drawing.Size(200, 54);
            this.lecItems.Name = "lecItems";
            ((ItemListBase)this.lecItems).NoDriveLetters = true;
            this.lecItems.Padding = new System.Windows.Forms.Padding(10);
            this.lecItems.RelativeToProject = false;
            this.lecItems.Size = new System.Drawing.Size(484, 262);
            this.lecItems.TabIndex = 0;
            // 
            // DirectoryListEditForm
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
            this.MinimumSize = new System.Drawing.Size(242, 152);
            this.Name = "DirectoryListEditForm";
            this.Text = "Edit List";
            this.Controls.SetChildIndex(this.lecItems, 0);
            this.ResumeLayout(false);

    }

    private DirectoryListEditControl lecItems;
    #endregion

    /// <summary>
    /// Either handler may be null and is then left unsubscribed; RelativeToProject is set after
    /// InitializeComponent, so it replaces the designer's false.
    /// </summary>
    public DirectoryListEditForm(ListEditor.ValidatingHandler pathEvaluatedHandler, ListEditor.EntryChangingHandler modifyHandler, bool relativeToProject)
    {
        InitializeComponent();
        if (pathEvaluatedHandler != null) lecItems.PathChanged += pathEvaluatedHandler;
        if (modifyHandler != null) lecItems.PathSelecting += modifyHandler;
        lecItems.RelativeToProject = relativeToProject;
    }

    [Browsable(false)]
    [DefaultValue(null)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RemoteHostSettings HostSettings { get { return lecItems.HostSettings; } set { lecItems.HostSettings = value; } }
    
    /// <summary>
    /// ListName and Prefix map onto the control's DefaultPath and ProjectDirectory.
    /// </summary>
    public string ListName { get { return lecItems.DefaultPath; } set { lecItems.DefaultPath = value; } }
    
    public string[] Items { get { return lecItems.Values; } set { lecItems.Values = value; } }
    
    public string Prefix { get { return lecItems.ProjectDirectory; } set { lecItems.ProjectDirectory = value; } }
}
