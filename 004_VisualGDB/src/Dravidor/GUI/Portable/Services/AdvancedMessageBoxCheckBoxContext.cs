namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// A check box shown under a message; IsChecked holds the user's choice once the box closes.
	/// </summary>
	public class AdvancedMessageBoxCheckBoxContext
	{
		public readonly string Text;
		public bool IsChecked;

		public AdvancedMessageBoxCheckBoxContext(string text, bool isChecked)
		{
			Text = text;
			IsChecked = isChecked;
		}
	}
}
