namespace GardaTec
{
	/// <summary>
	/// The IDE's status bar as the package hands it to the portable windows (AddIn.GuiHostImpl.StatusBar):
	/// a text, with what is shown beside it (su4; null: nothing).
	/// </summary>
	public interface s05
	{
		void SetStatusText(string text, su4 progress = null);
	}
}
