partial class EngineInitForm
{
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Timer timer1;
	private System.Windows.Forms.ProgressBar progressBar1;
	private System.Windows.Forms.Label label1;

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.timer1 = new System.Windows.Forms.Timer(this.components);
		this.progressBar1 = new System.Windows.Forms.ProgressBar();
		this.label1 = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// timer1
		// 
		this.timer1.Enabled = true;
		this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
		// 
		// progressBar1
		// 
		this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar1.Location = new System.Drawing.Point(15, 25);
		this.progressBar1.Name = "progressBar1";
		this.progressBar1.Size = new System.Drawing.Size(257, 23);
		this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
		this.progressBar1.TabIndex = 0;
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(140, 13);
		this.label1.TabIndex = 1;
		this.label1.Text = "Debug engine is initializing...";
		// 
		// EngineInitForm
		// 
		this.ClientSize = new System.Drawing.Size(284, 58);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.progressBar1);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		this.Name = "EngineInitForm";
		this.Text = "EngineInitForm";
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
