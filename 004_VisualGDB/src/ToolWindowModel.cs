using System;
using System.Windows.Forms;
using GalleRio.GUI;

/// <summary>
/// A Windows Forms control shown in a tool window of the package. Its Text is the window's title;
/// the lifecycle callbacks do nothing unless a window overrides them.
/// </summary>
public class ToolWindowModel : UserControl, IToolWindowBase
{
	public event EventHandler<TitleChangedEventArgs> TitleChanged;

	bool IToolWindowBase.IsEnabled => Enabled;

	protected override void OnTextChanged(EventArgs e)
	{
		base.OnTextChanged(e);
		TitleChanged?.Invoke(this, new TitleChangedEventArgs { NewText = Text });
	}

	public virtual void OnToolWindowActivating()
	{
	}

	public virtual void OnWindowDisablingFromArbitraryThread()
	{
	}

	public virtual void OnShownViaMenuCommand()
	{
	}

	public virtual void OnToolWindowClosed()
	{
	}

	public virtual void OnToolWindowVisibilityChanged(bool isVisible)
	{
	}

	/// <summary>
	/// The wait cursor shows while the content is loading.
	/// </summary>
	public virtual void SetLoadInProgressStatus(bool loadInProgress)
	{
		UseWaitCursor = loadInProgress;
	}
}
