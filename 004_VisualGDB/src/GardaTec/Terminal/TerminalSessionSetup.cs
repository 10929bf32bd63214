namespace GardaTec.Terminal
{
	/// <summary>
	/// How a started command presents itself: the command as the user gave it and the title that
	/// the terminal shows for it.
	/// </summary>
	public class TerminalSessionSetup
	{
		public readonly TerminalProcessRequest Request;
		public readonly string Title;

		public TerminalSessionSetup(TerminalProcessRequest request, string title)
		{
			Request = request;
			Title = title;
		}
	}
}
