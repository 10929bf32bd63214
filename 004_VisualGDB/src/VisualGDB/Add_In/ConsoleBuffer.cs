using System;
using System.Collections.Generic;
using System.Text;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// The output of one console (a program, GDB, a gdbserver) as the output windows show it: the
	/// text kept line by line up to MaximumLines (the oldest lines go first), and the process that
	/// text typed into the console goes to.
	/// </summary>
	public class ConsoleBuffer
	{
		readonly List<string> _Lines = new List<string>();
		readonly StringBuilder _LastLine = new StringBuilder();
		long _MemoryUse;
		bool _Tracking = true;
		int _MaximumLines = 10000;

		/// <summary>
		/// Raised with each piece of text that was added.
		/// </summary>
		public event Action<string> TextAppended;

		/// <summary>
		/// Raised when the stored text was deleted.
		/// </summary>
		public event EventHandler Cleared;

		/// <summary>
		/// The program whose output this is; it takes what is typed or pasted into the console.
		/// </summary>
		public CommandArgs2 ConnectedProcess { get; set; }

		public int MaximumLines
		{
			get => _MaximumLines;
			set
			{
				lock (_Lines)
				{
					_MaximumLines = value;
					TrimLines();
				}
			}
		}

		/// <summary>
		/// Adds text as the program printed it; nothing is kept once the console stopped tracking.
		/// </summary>
		public void Append(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;

			lock (_Lines)
			{
				if (!_Tracking)
					return;

				foreach (char c in text)
				{
					_LastLine.Append(c);
					if (c == '\n')
					{
						_Lines.Add(_LastLine.ToString());
						_MemoryUse += _LastLine.Length * sizeof(char);
						_LastLine.Clear();
					}
				}
				TrimLines();
			}

			TextAppended?.Invoke(text);
		}

		void TrimLines()
		{
			int extra = _Lines.Count - Math.Max(_MaximumLines, 1);
			if (extra <= 0)
				return;
			for (int i = 0; i < extra; i++)
				_MemoryUse -= _Lines[i].Length * sizeof(char);
			_Lines.RemoveRange(0, extra);
		}

		public string AllText
		{
			get
			{
				lock (_Lines)
					return string.Concat(_Lines) + _LastLine;
			}
		}

		/// <summary>
		/// The memory that the stored text takes, in bytes.
		/// </summary>
		public long MemoryUse
		{
			get
			{
				lock (_Lines)
					return _MemoryUse + _LastLine.Length * sizeof(char);
			}
		}

		/// <summary>
		/// Deletes the stored text; later output is kept again.
		/// </summary>
		public void DeleteBufferAndBackup()
		{
			lock (_Lines)
			{
				_Lines.Clear();
				_LastLine.Clear();
				_MemoryUse = 0;
			}
			Cleared?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Deletes the stored text and keeps no more of this console's output (for a console whose
		/// output takes too much memory).
		/// </summary>
		public void DeleteAndStopTracking()
		{
			lock (_Lines)
				_Tracking = false;
			DeleteBufferAndBackup();
		}
	}
}
