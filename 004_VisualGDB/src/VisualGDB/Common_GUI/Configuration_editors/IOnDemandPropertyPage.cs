using System;
using System.Windows;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	/// <summary>
	/// One entry of the project properties page list: shown by its caption and icon, its page is
	/// created only when it is first opened (WPFControl stays null until then).
	/// </summary>
	public interface IOnDemandPropertyPage
	{
		string Text { get; }
		Enum Icon { get; }
		UIElement WPFControl { get; }
		bool HideScrollBars { get; }
	}
}
