/*
 * Runs a modal dialog that polls a TranslationUnitLocator every 200 ms and shows its stage and
 * progress until the search completes or is cancelled. Show creates the form, which displays the
 * file name and keeps the locator. On each timer tick the form reads Progress, updates the label
 * and bar, and sets DialogResult to OK once the stage is Completed. The Cancel button and the
 * Escape key both run button1_Click, which waits briefly on the locator. Any exception while
 * polling or cancelling closes the dialog with Cancel.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Shows the progress of searching for the source file that includes a header file.
/// </summary>
public class HeaderLookupProgressForm : BaseDialog
{
    /// <summary>
    /// The locator being polled; the form only reads it and never disposes it.
    /// </summary>
    TranslationUnitLocator lookup;
    /// <summary>
    /// Owns timer1, so disposing the form also releases the timer.
    /// </summary>
    System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button button1;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label lblFN;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.ProgressBar progressBar1;
    private Label lblProgress;
    private System.Windows.Forms.Timer timer1;

    /// <summary>
    /// Private, so the form is created only through Show; InitializeComponent must run before lblFN
    /// is written, because the label does not exist until then.
    /// </summary>
    HeaderLookupProgressForm(string fileName, TranslationUnitLocator lookup)
    {
        InitializeComponent();
        lblFN.Text = fileName;
        this.lookup = lookup;
    }

    /// <summary>
    /// The Cancel button is both the form's CancelButton and carries DialogResult Cancel, so a
    /// click and the Escape key both close the dialog as cancelled after button1_Click runs.
    /// </summary>
    void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.button1 = new System.Windows.Forms.Button();
        this.label1 = new System.Windows.Forms.Label();
        this.lblFN = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
        this.lblProgress = new System.Windows.Forms.Label();
        this.timer1 = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        // 
        // button1
        // 
        this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
        this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.button1.Location = new System.Drawing.Point(411, 162);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(75, 23);
        this.button1.TabIndex = 0;
        this.button1.Text = "Cancel";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Click += new System.EventHandler(this.button1_Click);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(451, 13);
        this.label1.TabIndex = 1;
        this.label1.Text = "The C++ code completion engine is searching for the source file that includes the" +
" following file:";
        // 
        // lblFN
        // 
        this.lblFN.AutoSize = true;
        this.lblFN.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblFN.Location = new System.Drawing.Point(12, 34);
        this.lblFN.Name = "lblFN";
        this.lblFN.Size = new System.Drawing.Size(60, 13);
        this.lblFN.TabIndex = 2;
        this.lblFN.Text = "Unknown";
        // 
        // label3
        // 
        this.label3.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
        | AnchorStyles.Right)));
        this.label3.Location = new System.Drawing.Point(12, 62);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(474, 33);
        this.label3.TabIndex = 1;
        this.label3.Text = "Locating the source file will significantly improve the code completion result qual" +
"ity. \r\nYou can cancel the search to open the file \"as is\".";
        // 
        // progressBar1
        // 
        this.progressBar1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
        | AnchorStyles.Right)));
        this.progressBar1.Location = new System.Drawing.Point(15, 98);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new System.Drawing.Size(471, 23);
        this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        this.progressBar1.TabIndex = 3;
        // 
        // lblProgress
        // 
        this.lblProgress.AutoSize = true;
        this.lblProgress.Location = new System.Drawing.Point(15, 133);
        this.lblProgress.Name = "lblProgress";
        this.lblProgress.Size = new System.Drawing.Size(61, 13);
        this.lblProgress.TabIndex = 4;
        this.lblProgress.Text = "Initializing...";
        // 
        // timer1
        // 
        this.timer1.Enabled = true;
        this.timer1.Interval = 200;
        this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
        // 
        // HeaderLookupProgressForm
        // 
        this.CancelButton = this.button1;
        this.ClientSize = new System.Drawing.Size(498, 197);
        this.Controls.Add(this.lblProgress);
        this.Controls.Add(this.progressBar1);
        this.Controls.Add(this.lblFN);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.button1);
        this.MinimumSize = new System.Drawing.Size(514, 235);
        this.Name = "HeaderLookupProgressForm";
        this.Text = "Searching for a matching source file";
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    /// <summary>
    /// Runs on the UI thread every 200 ms for as long as the dialog is open; a stage with no case
    /// of its own falls to the default "Initializing..." text.
    /// </summary>
    private void timer1_Tick(object sender, EventArgs e)
    {
        try
        {
            var progressData = lookup.Progress;
            switch (progressData.Stage)
            {
                case TranslationUnitLocator.SearchStage.Starting:
                    // An empty or null Path means there is no current file yet, so a generic text
                    // is shown instead of a file name.
                    if (string.IsNullOrEmpty(progressData.Path))
                        lblProgress.Text = "Caching included file tree...";
                    else
                        lblProgress.Text = "Caching files included from " + System.IO.Path.GetFileName(progressData.Path) + "...";
                    break;
                case TranslationUnitLocator.SearchStage.QueryingFileTable:
                    lblProgress.Text = "Creating list of matching files...";
                    break;
                case TranslationUnitLocator.SearchStage.CheckingFile:
                    if (string.IsNullOrEmpty(progressData.Path))
                        lblProgress.Text = "Checking matching files...";
                    else
                        lblProgress.Text = "Checking " + System.IO.Path.GetFileName(progressData.Path) + "...";
                    break;
                case TranslationUnitLocator.SearchStage.Completed:
                    // Setting DialogResult closes the modal dialog as soon as the search finishes.
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    break;
                default:
                    lblProgress.Text = "Initializing...";
                    break;
            }

            // The bar shows a fraction only when the total is known and the current value has not
            // exceeded it. Otherwise it switches to marquee.
            if (progressData.Total > 0 && progressData.Index <= progressData.Total)
            {
                // The multiplication is done in long so that large effort counts cannot overflow.
                // Example: 3 of 4 with Maximum 100 gives 75.
                progressBar1.Value = (int)((long)progressData.Index * progressBar1.Maximum / progressData.Total);
                progressBar1.Style = ProgressBarStyle.Continuous;
            }
            else
                progressBar1.Style = ProgressBarStyle.Marquee;
        }
        catch
        {
            // Any failure while polling closes the dialog as cancelled, so the file is opened as
            // is.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }
    }

    private void button1_Click(object sender, EventArgs e)
    {
        try
        {
            // Waits up to 500 ms on the lookup before the button's Cancel result closes the
            // dialog.
            lookup.TryGetResult(500, out _, out _);
        }
        catch
        {
            // If waiting on the lookup throws, the dialog still closes as cancelled.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }


    /// <summary>
    /// Shows the "search in progress" dialog.
    /// </summary>
    public static void Show(string fileName, TranslationUnitLocator lookup)
    {
        // The dialog blocks until the search finishes or is cancelled, and it is disposed
        // afterwards.
        using (var dlg = new HeaderLookupProgressForm(fileName, lookup))
            dlg.ShowModal();
    }
}
