/*
 * Runs the build-log parser over each saved test log and writes what it recognised back next to
 * the log. For every subdirectory of a fixed relative test folder, each line of log.txt goes
 * through a fresh BuildLogParser whose events go to a TestBuildListener. That listener keeps the
 * data of every stored log line, and every message completed through a PendingMessage it handed
 * out. After the whole file is parsed, both lists become a ParsedLogReport whose text is saved as
 * ParsedLog.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ZalmeZa.Building;
using VisualGDBExtensibility;

static class BuildMessageRegexTester
{
	public static void ParseBuildLogs(string testName = null)
	{
		var rootDir = @"..\..\..\InternalTests\BuildMessageRegexes";
		var testDirs = Directory.GetDirectories(rootDir);
		foreach (var testDir in testDirs)
		{
			// A null testName processes every directory; otherwise only the one whose name
			// matches, ignoring case.
			if (testName != null && Path.GetFileName(testDir).ToLower() != testName.ToLower())
				continue;
			// A new listener and parser per directory keeps messages from one test out of the
			// next.
			var listener = new TestBuildListener();
			var parser = new BuildLogParser(null, default(BuildLogContext), null, listener);
			foreach (var line in File.ReadAllLines(Path.Combine(testDir, "log.txt")))
				parser.ParseAndFormatBuildLogLine(line, OutputLineType.Raw, null);
			// One empty raw line is fed after the file's last line, before the report is taken.
			parser.ParseAndFormatBuildLogLine("", OutputLineType.Raw, null);
			// Completed messages fill MessageBoxes and stored line data fills WebLinks.
			var report = new ParsedLogReport
			{
				MessageBoxes = listener.CompletedMessages, WebLinks = listener.ParsedMessages,
			};
			var text = report.GetParsedLogLines();
			File.WriteAllText(Path.Combine(testDir, "ParsedLog.txt"), text);
		}
	}


	/// <summary>
	/// Only holds the Lifetime value given to it; Dispose does nothing.
	/// </summary>
	private class BuildScope : ILifetimeHandle, IDisposable
	{
		private IDisposable lifetime;

		public IDisposable Lifetime
		{
			get { return lifetime; }
			set { lifetime = value; }
		}

		public void Dispose()
		{
		}
	}

	private class PendingMessage : IPendingMessage
	{
		public PendingMessage(TestBuildListener listener)
		{
			this.listener = listener;
		}

		public void Cancel()
		{
		}

		/// <summary>
		/// The status is ignored; the message is appended to the owning listener's
		/// CompletedMessages.
		/// </summary>
		public void Complete(BuildMessage message, int status)
		{
			listener.CompletedMessages.Add(message);
		}

		private TestBuildListener listener;
	}

	private class TestBuildListener : IBuildEvents
	{
		public IPendingMessage CreatePendingMessage(ILifetimeHandle scope)
		{
			return new PendingMessage(this);
		}

		public ILifetimeHandle CreateBuildScope(LinkerCommand command)
		{
			return new BuildScope();
		}

		public void Reset()
		{
		}

		public void OnBuildCompleted(VirtualProjectBuildType buildType, bool succeeded)
		{
		}

		/// <summary>
		/// Only the line's Data is kept.
		/// </summary>
		public void StoreLogLine(LogLine line)
		{
			ParsedMessages.Add(line.Data);
		}
		public List<LogLineData> ParsedMessages = new List<LogLineData>();
		public List<BuildMessage> CompletedMessages = new List<BuildMessage>();
	}
}
