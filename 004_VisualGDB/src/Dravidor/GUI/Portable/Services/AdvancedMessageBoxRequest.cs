using Dravidor.GUI.Portable.Dialogs;

namespace Dravidor.GUI.Portable.Services
{
	/// <summary>
	/// A message box to show: its text, buttons, icon and an optional title (null shows the
	/// product name).
	/// </summary>
	public class AdvancedMessageBoxRequest
	{
		public readonly string Message;
		public readonly CommonMessageBoxButtons Buttons;
		public readonly CommonMessageBoxImageType Icon;
		public string Title;

		public AdvancedMessageBoxRequest(string message, CommonMessageBoxButtons buttons, CommonMessageBoxImageType icon, string title = null)
		{
			Message = message;
			Buttons = buttons;
			Icon = icon;
			Title = title;
		}
	}
}
