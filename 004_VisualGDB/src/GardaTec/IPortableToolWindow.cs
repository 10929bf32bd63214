using System;

namespace GardaTec
{
	/// <summary>
	/// The model of a tool window that the IDE package hosts (ToolWindowHost): its title, the
	/// control that shows it, and the focus changes of its window.
	/// </summary>
	public interface IPortableToolWindow
	{
		string Name { get; }

		object Control { get; }

		/// <summary>
		/// Raised when Name changes; the host then retitles the window.
		/// </summary>
		event EventHandler TitleChanged;

		void OnFocusStateChanged(FocusState newState);
	}
}
