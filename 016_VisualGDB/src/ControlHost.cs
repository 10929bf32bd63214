using System;
using System.Windows.Forms;

/// <summary>
/// Tool window control that fills itself with a newly created control of the given type and takes its
/// title from that control.
/// </summary>
public class ControlHost<_ControlTy> : ToolWindowModel where _ControlTy : UserControl, new()
{
	private readonly _ControlTy control;

	public _ControlTy HostedControl
	{
		get
		{
			return this.control;
		}
	}

	public ControlHost()
	{
		this.control = Activator.CreateInstance<_ControlTy>();
		this.HostedControl.Parent = this;
		this.HostedControl.Dock = DockStyle.Fill;
		this.HostedControl.Visible = true;
		base.Text = this.HostedControl.Text;
	}

	protected override void Dispose(bool disposing)
	{
		// The hosted control is disposed explicitly after the base class has been disposed.
		base.Dispose(disposing);
		if (disposing)
		{
			this.HostedControl.Dispose();
		}
	}
}
