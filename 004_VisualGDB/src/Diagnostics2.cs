using System;
using System.Diagnostics;

/// <summary>
/// The program's internal diagnostic log. Its lines go to the trace listeners, and to the console
/// when diagnostic output is on (/diag, <see cref="Diagnostics4.ShowDiagnosticOutput"/>).
/// </summary>
internal static class Diagnostics2
{
	public static readonly DiagnosticLog Log = new DiagnosticLog();

	public class DiagnosticLog
	{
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
			Write("error: ", message + ": " + ex?.Message);
		}
	}
}
