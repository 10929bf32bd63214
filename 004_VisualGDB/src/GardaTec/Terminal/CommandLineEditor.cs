namespace GardaTec.Terminal
{
	/// <summary>
	/// The editor of a terminal's command line, which shows the completion popups of its session.
	/// </summary>
	public interface CommandLineEditor
	{
		void ShowCompletionPopup(CompletionPopupRequest request);
	}
}
