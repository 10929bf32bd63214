using System;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The message box in the form the Windows Forms-era callers use: an icon of its own enum,
	/// buttons given as Windows Forms DialogResult values (or descriptions), shown with
	/// ShowDialog; PressedButtonResult then holds the DialogResult of the pressed button.
	/// </summary>
	public class AdvancedMessageBox : Dravidor.GUI.Portable.Dialogs.AdvancedMessageBox
	{
		/// <summary>
		/// Each stands for the CommonMessageBoxImageType of the same name.
		/// </summary>
		public enum MessageBoxImageType
		{
			None,
			Info,
			Question,
			Warning,
			Error,
		}

		public AdvancedMessageBox(string text, string title, MessageBoxImageType icon, string checkBoxText, params ButtonDescription[] buttons)
			: base(null, text, title, (CommonMessageBoxImageType)Enum.Parse(typeof(CommonMessageBoxImageType), icon.ToString()), checkBoxText, buttons)
		{
		}
	}
}
