/*
 * A WinForms control that edits two settings, whether VM reverting is on and the path of a VMX
 * file, and raises SettingsChanged when either changes. Toggling the checkbox first enables or
 * disables the path label and selector to match it. A separate helper finds the nearest enclosing
 * SettingsHost.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

public class VmSettingsEditor : EditorControlBase
{
    private IContainer components = null;
    private Label lblVMIntro;
    private Label lblVMXPath;
    private CheckBox chbRevertVM;
    private FileSelector fsVMX;

    public event EventHandler SettingsChanged;

    public bool RevertEnabled { get { return chbRevertVM.Checked; } set { chbRevertVM.Checked = value; } }

    /// <summary>
    /// A null value is stored as an empty string, so the getter never returns null.
    /// </summary>
    public string VmxPath { get { return fsVMX.Text; } set { fsVMX.Text = value == null ? "" : value; } } 

    public VmSettingsEditor()
    {
        InitializeComponent();
    }

    private void RaiseChangedEvent(object sender, EventArgs e)
    {
        if (SettingsChanged != null)
            SettingsChanged(this, null);
    }

    private void RefreshState(object send, EventArgs ea)
    {
        // Unchecking greys out both the label and the selector.
        lblVMXPath.Enabled = fsVMX.Enabled = chbRevertVM.Checked;
        RaiseChangedEvent(send, ea);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(VmSettingsEditor));
        this.lblVMIntro = new Label();
        this.lblVMXPath = new Label();
        this.chbRevertVM = new CheckBox();
        this.fsVMX = new FileSelector();
        this.SuspendLayout();
        // 
        // lblVMIntro
        // 
        this.lblVMIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblVMIntro.Location = new Point(3, 0);
        this.lblVMIntro.Name = "lblVMIntro";
        this.lblVMIntro.Size = new Size(394, 44);
        this.lblVMIntro.TabIndex = 4;
        this.lblVMIntro.Text = resources.GetString("lblVMIntro.Text");
        // 
        // lblVMXPath
        // 
        this.lblVMXPath.AutoSize = true;
        this.lblVMXPath.Location = new Point(3, 75);
        this.lblVMXPath.Name = "lblVMXPath";
        this.lblVMXPath.Size = new Size(104, 13);
        this.lblVMXPath.TabIndex = 7;
        this.lblVMXPath.Text = "Full path of VMX file:";
        // 
        // chbRevertVM
        // 
        this.chbRevertVM.AutoSize = true;
        this.chbRevertVM.Checked = true;
        this.chbRevertVM.CheckState = CheckState.Checked;
        this.chbRevertVM.Location = new Point(6, 47);
        this.chbRevertVM.Name = "chbRevertVM";
        this.chbRevertVM.Size = new Size(250, 17);
        this.chbRevertVM.TabIndex = 5;
        this.chbRevertVM.Text = "Enable VM reverting from GDB Session window";
        this.chbRevertVM.UseVisualStyleBackColor = true;
        this.chbRevertVM.CheckedChanged += new EventHandler(this.RefreshState);
        // 
        // fsVMX
        // 
        this.fsVMX.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.fsVMX.Filter = "VMWare Virtual Machines|*.vmx|All files|*.*";
        this.fsVMX.Location = new Point(113, 70);
        this.fsVMX.MinimumSize = new Size(100, 20);
        this.fsVMX.SelectorName = "fsVMX";
        this.fsVMX.Size = new Size(284, 24);
        this.fsVMX.TabIndex = 6;
        this.fsVMX.FileNameChanged += new EventHandler(this.RaiseChangedEvent);
        // 
        // VmSettingsEditor
        // 
        this.Controls.Add(this.lblVMIntro);
        this.Controls.Add(this.lblVMXPath);
        this.Controls.Add(this.chbRevertVM);
        this.Controls.Add(this.fsVMX);
        this.MinimumSize = new Size(400, 100);
        this.Name = "VMSettingsEditor";
        this.Size = new Size(400, 360);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}

class HostLocator
{
    public static SettingsHost FindHostEditor(Control ctl)
    {
        // The search starts at the parent, so ctl itself is never returned; null means no ancestor
        // is a SettingsHost.
        for (Control current = ctl.Parent; current != null; current = current.Parent)
        {
            SettingsHost result = current as SettingsHost;
            if (result != null)
                return result;
        }

        return null;
    }
}
