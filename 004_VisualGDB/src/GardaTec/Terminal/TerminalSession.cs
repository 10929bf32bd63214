using System;
using System.Collections.Generic;
using System.Windows.Threading;
using ZalmeZa.Editor.Coordinates;

namespace GardaTec.Terminal
{
	/// <summary>
	/// The backend of a terminal view (TerminalPresenter.Session): the text that a program prints,
	/// or that its owner posts, kept as a document with the time each line was received. Text from
	/// any thread is added on the thread that made the session, in the order it came, and the end of
	/// the program (or a detach) is reported there too.
	/// </summary>
	public class TerminalSession : ITestSession
	{
		readonly TextBuffer _Buffer = new TextBuffer("");
		readonly List<DateTime> _LineTimes = new List<DateTime>();
		readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;
		CommandArgs2 _Program;
		bool _TerminateOnDetach;

		/// <summary>
		/// Raised when the attached program ended (with its exit code when known) or was detached
		/// (null).
		/// </summary>
		public event Action<int?> OnExitOrDetach;

		/// <summary>
		/// Raised after text was added.
		/// </summary>
		public event EventHandler TextAdded;

		/// <summary>
		/// The text as a document (one line per line of output).
		/// </summary>
		public TextBuffer Buffer => _Buffer;

		public string AllText => _Buffer.Text;

		public bool IsAttached => _Program != null;

		/// <summary>
		/// When the line was received; default for a line past the end.
		/// </summary>
		public DateTime GetLineReceiveTime(int line)
		{
			lock (_LineTimes)
				return line >= 0 && line < _LineTimes.Count ? _LineTimes[line] : default(DateTime);
		}

		/// <summary>
		/// Adds the text at the end of the document. Can be called from any thread.
		/// </summary>
		public void PostEventFromAnyThread(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;
			var received = DateTime.Now;
			RunOnSessionThread(() => Append(text, received));
		}

		void Append(string text, DateTime received)
		{
			_Buffer.SetContent(null, new[] { new DocumentRun(SourceRange.MakeEmpty(new SourceCoordinates(int.MaxValue, int.MaxValue)), text, ContentFormat.PlainText) });
			int lines = _Buffer.NumberOfLines;
			// A line gets the time its first text came; text that completes a line keeps it.
			lock (_LineTimes)
				while (_LineTimes.Count < lines)
					_LineTimes.Add(received);
			TextAdded?.Invoke(this, EventArgs.Empty);
		}

		void RunOnSessionThread(Action action)
		{
			if (_Dispatcher.CheckAccess())
				action();
			else
				_Dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
		}

		/// <summary>
		/// Shows the program's output: what it printed so far, then what it prints from now on,
		/// until it ends or the session is detached. With terminateOnDetach, detaching stops the
		/// program. The banner (null: none) is a line shown before the output.
		/// </summary>
		public void AttachToProgram(CommandArgs2 program, bool terminateOnDetach, string banner)
		{
			if (program == null)
				throw new ArgumentNullException(nameof(program));
			Detach();

			_Program = program;
			_TerminateOnDetach = terminateOnDetach;
			if (banner != null)
				PostEventFromAnyThread(banner + Environment.NewLine);
			PostEventFromAnyThread(program.AllText);
			program.AddListener(this);
			// A program that ended before the listener was added reports nothing more.
			if (!program.IsRunning)
				OnTimeoutChanged(program, null);
		}

		/// <summary>
		/// Stops showing the program's output (stopping the program when it was attached so).
		/// </summary>
		public void Detach()
		{
			var program = _Program;
			if (program == null)
				return;
			_Program = null;
			program.RemoveListener(this);
			if (_TerminateOnDetach && program.IsRunning)
				program.TerminateProgram();
			RunOnSessionThread(() => OnExitOrDetach?.Invoke(null));
		}

		/// <summary>
		/// Sends typed text to the attached program; false when none is attached or it has ended.
		/// </summary>
		public bool SendText(string text)
		{
			var program = _Program;
			if (program == null || !program.IsRunning)
				return false;
			program.SendText(text);
			return true;
		}

		void ITestSession.LogMessage(object sender, string message)
		{
			if (sender == null || sender == _Program)
				PostEventFromAnyThread(message);
		}

		/// <summary>
		/// The program ended: the session lets it go and reports its exit code.
		/// </summary>
		public void OnTimeoutChanged(object sender, int? resultCode)
		{
			var program = _Program;
			if (program == null || (sender != null && sender != program))
				return;
			_Program = null;
			program.RemoveListener(this);
			RunOnSessionThread(() => OnExitOrDetach?.Invoke(resultCode));
		}
	}
}
