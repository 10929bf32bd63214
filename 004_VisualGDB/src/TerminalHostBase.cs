using System.Windows.Forms;

/// <summary>
/// The base of the controls that a tool window hosts around a running session (the logcat window,
/// the SSH console): the package's tool window control (its Text is the window's title) that the
/// window can tell to drop its process filter.
/// </summary>
public class TerminalHostBase : ToolWindowModel
{
	/// <summary>
	/// Shows output of every process again; the base control filters nothing.
	/// </summary>
	public virtual void ResetPidFilter()
	{
	}

	/// <summary>
	/// The window that hosts the control is closing: a control that holds a session releases it
	/// here; the base control holds none.
	/// </summary>
	public virtual void OnHostClosing()
	{
	}

	/// <summary>
	/// The IDE's command window font changed (or the control was created): a control with a
	/// terminal shows its text in it; the base control has none.
	/// </summary>
	protected virtual void ApplyTerminalAppearance(TerminalAppearance appearance)
	{
	}

	public override void OnToolWindowClosed()
	{
		base.OnToolWindowClosed();
		OnHostClosing();
	}
}
