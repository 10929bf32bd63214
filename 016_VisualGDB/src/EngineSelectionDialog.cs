/*
 * A dialog that asks which IntelliSense engine to use. The constructor puts the product name in
 * place of "{ProductName}" in the text of the top-level controls, OnShown clears both choices and
 * disables Continue until one is picked, and callers read UseClangEngine after it closes.
 */
using System;
using System.Windows.Forms;
using VisualGDB;

public class EngineSelectionDialog : DpiAwareForm
{
    private System.ComponentModel.IContainer components;
    private Button button1;
    private Label label1;
    private Label label2;
    private RadioButton rbClang;
    private RadioButton rbVax;
    private Label label3;

     public EngineSelectionDialog(string productName)
    {
        InitializeComponent();
        foreach (Control c in Controls)
            c.Text = c.Text.Replace("{ProductName}", productName);
    }

     protected override void OnShown(EventArgs e)
     {
         base.OnShown(e);
         // Runs after the dialog appears, so a value set through UseClangEngine before showing is
         // cleared and the user must choose.
         rbClang.Checked = rbVax.Checked = false;
         button1.Enabled = false;
     }

     public bool UseClangEngine { get { return rbClang.Checked; } set { rbClang.Checked = value; } }

     private void rbClang_CheckedChanged(object sender, EventArgs e)
     {
         // Both radio buttons are wired to this handler, so checking either one enables Continue.
         button1.Enabled = rbClang.Checked || rbVax.Checked;
     }

     protected override void Dispose(bool disposing)
     {
         if (disposing && components != null)
             components.Dispose();
         base.Dispose(disposing);
     }

     private void InitializeComponent()
     {
         this.button1 = new System.Windows.Forms.Button();
         this.label1 = new System.Windows.Forms.Label();
         this.label2 = new System.Windows.Forms.Label();
         this.rbClang = new System.Windows.Forms.RadioButton();
         this.rbVax = new System.Windows.Forms.RadioButton();
         this.label3 = new System.Windows.Forms.Label();
         this.SuspendLayout();
         // 
         // button1
         // 
         this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
         this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
         this.button1.Location = new System.Drawing.Point(514, 158);
         this.button1.Name = "button1";
         this.button1.Size = new System.Drawing.Size(75, 23);
         this.button1.TabIndex = 0;
         this.button1.Text = "Continue";
         this.button1.UseVisualStyleBackColor = true;
         // 
         // label1
         // 
         this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.label1.Location = new System.Drawing.Point(12, 9);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(577, 25);
         this.label1.TabIndex = 2;
         this.label1.Text = "Visual Assist X Detected";
         this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
         // 
         // label2
         // 
         this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.label2.Location = new System.Drawing.Point(14, 43);
         this.label2.Name = "label2";
         this.label2.Size = new System.Drawing.Size(575, 37);
         this.label2.TabIndex = 3;
         this.label2.Text = "{ProductName} has detected that you are using Visual Assist X. Please select which engine to use for {ProductName} projects:";
         // 
         // rbClang
         // 
         this.rbClang.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.rbClang.AutoSize = true;
         this.rbClang.Location = new System.Drawing.Point(29, 83);
         this.rbClang.Name = "rbClang";
         this.rbClang.Size = new System.Drawing.Size(562, 17);
         this.rbClang.TabIndex = 4;
         this.rbClang.TabStop = true;
         this.rbClang.Text = "Use {ProductName} Clang advanced IntelliSense + refactoring. Visual Assist X will ignore {ProductName} projects.";
         this.rbClang.UseVisualStyleBackColor = true;
         this.rbClang.CheckedChanged += new System.EventHandler(this.rbClang_CheckedChanged);
         // 
         // rbVax
         // 
         this.rbVax.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.rbVax.AutoSize = true;
         this.rbVax.Location = new System.Drawing.Point(29, 106);
         this.rbVax.Name = "rbVax";
         this.rbVax.Size = new System.Drawing.Size(443, 17);
         this.rbVax.TabIndex = 4;
         this.rbVax.TabStop = true;
         this.rbVax.Text = "Use Visual Assist X + native VS engine. GCC-specific code may produce error messages.";
         this.rbVax.UseVisualStyleBackColor = true;
         this.rbVax.CheckedChanged += new System.EventHandler(this.rbClang_CheckedChanged);
         // 
         // label3
         // 
         this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
         | System.Windows.Forms.AnchorStyles.Right)));
         this.label3.Location = new System.Drawing.Point(12, 134);
         this.label3.Name = "label3";
         this.label3.Size = new System.Drawing.Size(575, 19);
         this.label3.TabIndex = 3;
         this.label3.Text = "You can change this setting for each project via {ProductName} Project Properties -> IntelliSense Settings.";
         // 
         // EngineSelectionDialog
         // 
         this.AcceptButton = this.button1;
         this.ClientSize = new System.Drawing.Size(601, 193);
         this.Controls.Add(this.rbVax);
         this.Controls.Add(this.rbClang);
         this.Controls.Add(this.label3);
         this.Controls.Add(this.label2);
         this.Controls.Add(this.label1);
         this.Controls.Add(this.button1);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
         this.Name = "VAXDialog";
         this.Text = "Visual Assist X Detected";
         this.ResumeLayout(false);
         this.PerformLayout();
     }
}
