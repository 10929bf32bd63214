namespace GardaTec
{
	/// <summary>
	/// What the status bar shows beside its text (IStatusBarControl.SetStatusText); no file reads a member of it, so
	/// it declares none.
	/// </summary>
	public interface StatusBarIcon
	{
	}
}
