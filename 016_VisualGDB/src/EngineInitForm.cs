using Microsoft.VisualStudio.Shell;
using System;
using System.Windows.Forms;
using System.Windows.Threading;

public partial class EngineInitForm : DpiAwareForm
{
	int timeToLeft;

	public EngineInitForm(int delayMs)
	{
		InitializeComponent();
		timeToLeft = delayMs;
	}

	void timer1_Tick(object sender, EventArgs e)
	{
		// Ticks are counted as 100 ms each, so the form closes on the tick after the delay has run
		// out.
		if (timeToLeft < 0)
			Close();
		timeToLeft -= 100;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
}
