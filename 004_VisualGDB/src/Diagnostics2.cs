using System;
using System.Diagnostics;

/// <summary>
/// The program's internal diagnostic log. Its lines go to the trace listeners, and to the console
/// when diagnostic output is on (/diag, <see cref="Diagnostics4.ShowDiagnosticOutput"/>).
/// </summary>
internal static class Diagnostics2
{
	public static readonly DiagnosticLog Log = new DiagnosticLog();

	/// <summary>
	/// The log of the detailed traces (each line the gdbserver launcher client reads): null when
	/// diagnostic output is off, so that they cost nothing then.
	/// </summary>
	public static DiagnosticLog DebugLog => Diagnostics4.ShowDiagnosticOutput ? Log : null;

	/// <summary>
	/// Runs the action on the GUI thread of the application and waits for it; at once where there
	/// is no application or the caller is on that thread.
	/// </summary>
	public static void InvokeOnDefaultGUIThread(Action action)
	{
		var dispatcher = System.Windows.Application.Current?.Dispatcher;
		if (dispatcher == null || dispatcher.CheckAccess())
			action();
		else
			dispatcher.Invoke(action);
	}

	/// <summary>
	/// The text encoding of the programs that the program starts and reads the output of.
	/// </summary>
	public static class CommandLineEncoding
	{
		/// <summary>
		/// Makes a Python program started by the action write its output in the given encoding
		/// (UTF-8 when none is given), the one its output is read in, whatever the console's code
		/// page is.
		/// </summary>
		public static void FixCommandLineActionEncoding(ZalmeZa.Commands.CommandLineAction action, System.Text.Encoding encoding)
		{
			if (action == null)
				return;
			if (action.Environment == null)
				action.Environment = new ZalmeZa.Commands.ModifiedEnvirionment();
			action.Environment.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("PYTHONIOENCODING", (encoding ?? System.Text.Encoding.UTF8).WebName));
		}
	}

	/// <summary>
	/// The log is also the ILogger of the components that log into the program's own log (the
	/// CMake clients and their reply loader): a message's flags are not kept, an exception is
	/// written as an error, an operation as a measured scope.
	/// </summary>
	public class DiagnosticLog : ILogger
	{
		public bool IsActive => true;

		void ILogger.Log(string text, Constants flags) => Info(text);

		void ILogger.LogException(Exception exception, string text, ProbeOptions options) => Error(exception, text ?? "error");

		IOperationScope ILogger.BeginOperation(string name, int id, ScopeOptions options) => (IOperationScope)Measure(name, -1);

		void Write(string kind, string text)
		{
			string line = string.Format("[{0:HH:mm:ss.fff}] {1}{2}", DateTime.Now, kind, text);
			Trace.WriteLine(line);
			if (Diagnostics4.ShowDiagnosticOutput)
				Console.Error.WriteLine(line);
		}

		public void Info(string text)
		{
			Write("", text);
		}

		/// <summary>
		/// The message says what failed ("failed to load X"); the exception's message follows it.
		/// </summary>
		public void Error(Exception ex, string message)
		{
			Write("error: ", ex == null ? message : message + ": " + ex.Message);
		}

		public void Warning(string text)
		{
			Write("warning: ", text);
		}

		/// <summary>
		/// Logs the start of an operation and, on disposal, how long it took; an operation that
		/// took less than <paramref name="minimumMilliseconds"/> is not reported (-1 reports all).
		/// </summary>
		public IDisposable Measure(string operation, int minimumMilliseconds)
		{
			Write("", operation + "...");
			return new MeasuredScope(this, operation, minimumMilliseconds);
		}

		sealed class MeasuredScope : IOperationScope
		{
			readonly DiagnosticLog _Log;
			readonly string _Operation;
			readonly int _Minimum;
			readonly Stopwatch _Watch = Stopwatch.StartNew();
			bool _Done;

			public MeasuredScope(DiagnosticLog log, string operation, int minimum)
			{
				_Log = log;
				_Operation = operation;
				_Minimum = minimum;
			}

			public void Dispose()
			{
				if (_Done)
					return;
				_Done = true;
				if (_Watch.ElapsedMilliseconds >= _Minimum)
					_Log.Write("", string.Format("{0} took {1} msec", _Operation, _Watch.ElapsedMilliseconds));
			}
		}
	}
}
