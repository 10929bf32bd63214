using System;
using System.Threading;
using ZalmeZa.Parsing.BuildLog;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// How many errors, warnings and notes a build log holds; counted as the messages complete.
	/// </summary>
	public class BuildMessageCounts
	{
		int _Errors, _Warnings, _Notes;

		public int Errors => _Errors;
		public int Warnings => _Warnings;
		public int Notes => _Notes;

		public void Count(ParsedBuildMessageType type)
		{
			switch (type)
			{
				case ParsedBuildMessageType.Error:
					Interlocked.Increment(ref _Errors);
					break;
				case ParsedBuildMessageType.Warning:
					Interlocked.Increment(ref _Warnings);
					break;
				default:
					Interlocked.Increment(ref _Notes);
					break;
			}
		}

		/// <summary>
		/// The line a finished build shows for itself, e.g. "build succeeded in 2.5 seconds: 0
		/// errors, 3 warnings".
		/// </summary>
		public string FormatSummary(string operation, DateTime startTime, bool success)
		{
			double seconds = (DateTime.Now - startTime).TotalSeconds;
			return string.Format("{0} {1} in {2:0.0} seconds: {3} error{4}, {5} warning{6}", operation, success ? "succeeded" : "failed", seconds, Errors, Errors == 1 ? "" : "s", Warnings, Warnings == 1 ? "" : "s");
		}
	}
}
