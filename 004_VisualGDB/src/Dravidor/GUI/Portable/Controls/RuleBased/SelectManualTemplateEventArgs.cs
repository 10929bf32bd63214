using System;
using System.Windows;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
	/// <summary>
	/// Lets the owner of a rule-based presenter pick the template of an item itself; Template
	/// stays null to leave the choice to the rules.
	/// </summary>
	public class SelectManualTemplateEventArgs : EventArgs
	{
		public readonly object Item;
		public DataTemplate Template { get; set; }

		public SelectManualTemplateEventArgs(object item)
		{
			Item = item;
		}
	}
}
