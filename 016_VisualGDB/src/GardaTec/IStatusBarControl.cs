namespace GardaTec
{
	/// <summary>
	/// The IDE's status bar as the package hands it to the portable windows (AddIn.GuiHostImpl.StatusBar):
	/// a text, with what is shown beside it (StatusBarIcon; null: nothing).
	/// </summary>
	public interface IStatusBarControl
	{
		void SetStatusText(string text, StatusBarIcon icon = null);
	}
}
