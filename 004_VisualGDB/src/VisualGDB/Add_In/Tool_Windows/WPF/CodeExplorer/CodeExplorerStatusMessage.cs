/*
 * A status message for the code explorer, built either from an exception or from text with
 * optional progress, header and footer, and carrying a settable cancel callback.
 */
using System;
using VisualGDB.Common_GUI.WPF;
using Dravidor.GUI.WPF.Basics;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	public class CodeExplorerStatusMessage : BasicStatusMessage
	{
		public CodeExplorerStatusMessage (Exception ex) : base(ex)
		{
		}

		public Action CancelAction { get; set; }

		/// <summary>
		/// A progress of -1 is passed to the base when none is given; header and footer stay null
		/// when omitted.
		/// </summary>
		public CodeExplorerStatusMessage(string text, double progress = -1, string header = null, string footer = null) : base(text, progress)
		{
			Header = header;
			Footer = footer;
		}

		public string Header { get; }
		public string Footer { get; }
	}
}
