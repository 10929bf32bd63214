using System;
using System.Text;
using System.Windows.Forms;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// Shows the output of one console buffer in a terminal, and sends what is typed or pasted into
	/// it to the program of that console. While paused, new output is only stored; it is shown
	/// when the pause ends.
	/// </summary>
	public class ProgramConsoleControl : TerminalEmulator
	{
		ConsoleBuffer _Buffer;
		bool _Paused;

		public ProgramConsoleControl()
		{
			DataSent += (sender, data, args) => _Buffer?.ConnectedProcess?.SendText(Encoding.UTF8.GetString(data));
		}

		public ConsoleBuffer Buffer => _Buffer;

		/// <summary>
		/// Line feeds in the output are shown as line feeds with carriage returns.
		/// </summary>
		public bool TreatLFAsCRLF { get; set; }

		public bool Paused
		{
			get => _Paused;
			set
			{
				if (_Paused == value)
					return;
				_Paused = value;
				if (!value)
					ShowBuffer();
			}
		}

		/// <summary>
		/// Shows another buffer (or none): the text shown so far goes unless keepContents is set, the
		/// buffer's text is shown and its later output follows.
		/// </summary>
		public void SetBufferredConsole(ConsoleBuffer buffer, bool keepContents, bool withTimestamps)
		{
			if (_Buffer != null)
			{
				_Buffer.TextAppended -= OnTextAppended;
				_Buffer.Cleared -= OnCleared;
			}

			_Buffer = buffer;
			ForceLineAttributes = withTimestamps;

			if (_Buffer != null)
			{
				_Buffer.TextAppended += OnTextAppended;
				_Buffer.Cleared += OnCleared;
			}

			if (keepContents)
				AppendOutput(Format(_Buffer?.AllText));
			else
				ShowBuffer();
		}

		void ShowBuffer()
		{
			Emulator.ClearBuffer();
			Emulator.Reset();
			AppendOutput(Format(_Buffer?.AllText));
		}

		string Format(string text)
		{
			if (text == null || !TreatLFAsCRLF)
				return text;
			return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}

		void OnTextAppended(string text)
		{
			if (!_Paused)
				AppendOutput(Format(text));
		}

		void OnCleared(object sender, EventArgs e)
		{
			if (InvokeRequired)
				BeginInvoke(new Action(ShowBuffer));
			else
				ShowBuffer();
		}

		public void CopyAll()
		{
			var text = _Buffer?.AllText;
			if (!string.IsNullOrEmpty(text))
				Clipboard.SetText(text);
		}

		/// <summary>
		/// Sends the text on the clipboard to the console's program.
		/// </summary>
		public void PasteToConnectedProcess()
		{
			var text = Clipboard.GetText();
			if (!string.IsNullOrEmpty(text))
				_Buffer?.ConnectedProcess?.SendText(text);
		}
	}
}
