/*
 * A file selector that starts collapsed into a read-only path box with a "change" link. Clicking
 * the link activates it, which shows the base selector's controls unless editor mode is on.
 * IsActivated and EditorControl both recompute ControlsVisible from the same two flags, and the
 * path box and link are shown exactly when those controls are hidden.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class FileSelectorControl : FileSelector
{
    bool isActivated, editorControl;
    private IContainer components;
    private LinkLabel changeLinkLabel;
    private TextBox pathTextBox;

    public FileSelectorControl()
    {
        this.InitializeComponent();
        this.ControlsVisible = false;
    }

    public string Path { get { return this.pathTextBox.Text; } set { this.pathTextBox.Text = value; } }

    void Element_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        this.IsActivated = true;
    }

    public bool IsActivated
    {
        get { return this.isActivated; }
        set
        {
            this.isActivated = value;
            this.ControlsVisible = this.isActivated && !this.editorControl;
            pathTextBox.Visible = changeLinkLabel.Visible = !this.ControlsVisible;
            // Raised with null arguments so that listeners re-read the file name after the view
            // switches.
            OnFileNameTextChanged(null, null);
        }
    }

    /// <summary>
    /// Shows the selector's own text while its controls are visible, and the stored path otherwise.
    /// </summary>
    public string DisplayText => this.ControlsVisible ? this.Text : this.Path;

    public bool EditorControl
    {
        get { return this.editorControl; }
        set
        {
            this.editorControl = value;
            this.ControlsVisible = this.isActivated && !this.editorControl;
            pathTextBox.Visible = changeLinkLabel.Visible = !this.ControlsVisible;
            // In editor mode the link is also disabled, so it cannot activate the selector.
            changeLinkLabel.Enabled = !this.editorControl;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.changeLinkLabel = new LinkLabel();
        this.pathTextBox = new TextBox();
        this.SuspendLayout();
        // 
        // changeLinkLabel
        // 
        this.changeLinkLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        this.changeLinkLabel.AutoSize = true;
        this.changeLinkLabel.Location = new Point(104, 4);
        this.changeLinkLabel.Name = "linkLabel1";
        this.changeLinkLabel.Size = new Size(43, 13);
        this.changeLinkLabel.TabIndex = 51;
        this.changeLinkLabel.TabStop = true;
        this.changeLinkLabel.Text = "change";
        this.changeLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.Element_LinkClicked);
        // 
        // pathTextBox
        // 
        this.pathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.pathTextBox.Location = new Point(3, 1);
        this.pathTextBox.Name = "textBox2";
        this.pathTextBox.ReadOnly = true;
        this.pathTextBox.Size = new Size(95, 20);
        this.pathTextBox.TabIndex = 50;
        // 
        // FileSelectorControl
        // 
        this.Controls.Add(this.changeLinkLabel);
        this.Controls.Add(this.pathTextBox);
        this.SelectorName = "ActivatableFileSelector";
        this.Controls.SetChildIndex(this.pathTextBox, 0);
        this.Controls.SetChildIndex(this.changeLinkLabel, 0);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
