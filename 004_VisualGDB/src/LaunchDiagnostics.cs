using System;
using System.Collections.Generic;

/// <summary>
/// What an Android debug launch collects for the error report shown when it fails
/// (StartupErrorDialog).
/// </summary>
internal static class LaunchDiagnostics
{
	public class Report
	{
		/// <summary>
		/// The launcher's log: adb commands and their output.
		/// </summary>
		public readonly List<string> Output = new List<string>();

		/// <summary>
		/// Errors met while gdbserver was started and waited for.
		/// </summary>
		public readonly List<string> Errors = new List<string>();

		/// <summary>
		/// What gdb printed while it connected to gdbserver.
		/// </summary>
		public readonly List<string> GdbLog = new List<string>();

		/// <summary>
		/// The app (or executable) as the launcher prepared it; null when it failed before.
		/// </summary>
		public AndroidLauncher.LaunchResult Result;

		/// <summary>
		/// The exception that ended the launch.
		/// </summary>
		public Exception Error;
	}
}
