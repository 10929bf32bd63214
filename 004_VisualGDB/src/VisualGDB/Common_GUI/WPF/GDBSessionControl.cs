using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.WPF.Controls.Specialized;
using Dravidor.GUI.WPF.Text;

namespace VisualGDB.Common_GUI.WPF
{
	public delegate void LineSentHandler(GDBSessionControl console, string line);

	/// <summary>
	/// The console of a debugger session (GDB, XSCT): the lines exchanged with the tool, coloured by
	/// kind, with the commands that the program sent on its own dimmed, and a box below where the
	/// user types a command; Enter hands it on through <see cref="LineSent"/>. Lines are added and
	/// the contents cleared from any thread.
	/// </summary>
	public class GDBSessionControl : UserControl
	{
		/// <summary>
		/// One line as it was received: <see cref="Text"/> is shown, <see cref="RawLine"/> is what
		/// the tool printed or was sent.
		/// </summary>
		public class ConsoleLine
		{
			public XsctLineType Type;
			public XsctDirection Direction;
			public string Text;
			public string RawLine;
			public bool IsInternalCommand;
			public DateTime Timestamp;
		}

		readonly FastLogTextBox _Output;
		readonly TextBox _Input;
		readonly List<ConsoleLine> _Lines = new List<ConsoleLine>();
		FastColorizedLog _Log = new FastColorizedLog();

		public event LineSentHandler LineSent;

		public GDBSessionControl()
		{
			_Output = new FastLogTextBox { IsReadOnly = true, DataContext = _Log };
			_Input = new TextBox();
			_Input.KeyDown += Input_KeyDown;

			var panel = new DockPanel();
			DockPanel.SetDock(_Input, Dock.Bottom);
			panel.Children.Add(_Input);
			panel.Children.Add(_Output);
			Content = panel;
		}

		/// <summary>
		/// Shows only the command box, for a window that shows the session's lines elsewhere (the
		/// GDB session window's log).
		/// </summary>
		public bool InputOnly
		{
			get => _Output.Visibility != Visibility.Visible;
			set => _Output.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
		}

		private void Input_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;
			e.Handled = true;
			string line = _Input.Text;
			_Input.Text = "";
			LineSent?.Invoke(this, line);
		}

		public void AppendLineFromWorkerThread(XsctLineType type, XsctDirection direction, string text, string rawLine, bool isInternalCommand, DateTime timestamp)
		{
			FastColorizedLog log;
			lock (_Lines)
			{
				_Lines.Add(new ConsoleLine { Type = type, Direction = direction, Text = text, RawLine = rawLine, IsInternalCommand = isInternalCommand, Timestamp = timestamp });
				log = _Log;
			}
			log.AppendLine(text, GetColor(type, isInternalCommand));
		}

		static Color GetColor(XsctLineType type, bool isInternalCommand)
		{
			if (isInternalCommand)
				return Colors.Gray;
			switch (type)
			{
				case XsctLineType.Command:
					return Colors.RoyalBlue;
				case XsctLineType.Error:
					return Colors.Red;
				default:
					return default(Color);
			}
		}

		/// <summary>
		/// The shown text restarts with a new log, so that the box reads the lines added from now
		/// on from their start.
		/// </summary>
		public void ResetContentFromWorkerThread()
		{
			FastColorizedLog log;
			lock (_Lines)
			{
				_Lines.Clear();
				log = _Log = new FastColorizedLog();
			}
			Dispatcher.BeginInvoke(new Action(() => _Output.DataContext = log));
		}

		public ConsoleLine[] ExportContents()
		{
			lock (_Lines)
				return _Lines.ToArray();
		}
	}
}
