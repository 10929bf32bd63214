/*
 * Bundles prompt text, link text and an action for resetting a filter; all three are fixed at
 * construction.
 */
using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public class ResetFilterCommand
	{
		public readonly Action Action;
		public string Prompt { get; }
		public string LinkText { get; }

		public ResetFilterCommand(string prompt, string linkText, Action action)
		{
			Prompt = prompt;
			LinkText = linkText;
			Action = action;
		}
	}
}
