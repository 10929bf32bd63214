/*
 * Two output sinks that parse prefixed output lines. A '^' line is a result record, a '~' line is
 * console output, and an '@' line is log output. LineProtocolSink collects one command's output
 * and signals doneEvent when the result line arrives. IndexedLineSink handles several commands at
 * once, keeping one CommandOutput per numeric token in a range and signalling only when every
 * token has a result. A caller waits on DoneHandle and then takes the collected output; this
 * clears the buffer, so later lines are ignored.
 */
using System;
using System.Threading;

public partial class ProcessOutputWatcher : OutputWatcherBase, IDisposable
{
	private partial class LineProtocolSink : OutputSink
	{
		/// <summary>
		/// Prepares the sink for reuse: unsignals the event and starts a fresh output buffer.
		/// </summary>
		public void Reset(object context, bool collectPlainLines)
		{
			doneEvent.Reset();
			result = new CommandOutput();
			base.Context = context;
			collectsPlainLines = collectPlainLines;
		}

		public LineProtocolSink(object context, bool collectPlainLines, IStatusReporter reporter)
		{
			doneEvent = new ManualResetEvent(initialState: false);
			result = new CommandOutput();
			base.Context = context;
			collectsPlainLines = collectPlainLines;
			statusReporter = reporter;
		}

		public override void ProcessLine(string line, ref string remainder)
		{
			// After TakeResult the buffer is null, so late lines are dropped.
			if (line.Length < 1 || result == null)
			{
				return;
			}
			if (line[0] == '^')
			{
				result.ResultLine = line;
				doneEvent.Set();
			}
			else if (line[0] == '~')
			{
				string text = line.Substring(1);
				result.OutputLines.Add(MIStringUtilities.Unescape(text));
			}
			else if (line[0] == '@')
			{
				string text2 = line.Substring(1);
				result.LogLines.Add(MIStringUtilities.Unescape(text2));
			}
			else if (collectsPlainLines)
			{
				result.OutputLines.Add(line);
			}
		}

		public override EventWaitHandle DoneHandle => doneEvent;

		public CommandOutput TakeResult()
		{
			CommandOutput taken = result;
			result = null;
			return taken;
		}

		public override string[] Lines => result?.OutputLines?.ToArray();

		public override void Finish()
		{
			statusReporter.Complete();
		}

		public override void ReportStatus(string a)
		{
			statusReporter.ReportStatus(a);
		}

		public override void Signal()
		{
			doneEvent.Set();
		}
	}

	private partial class IndexedLineSink : OutputSink
	{
		public IndexedLineSink(ulong firstIndex, uint count)
		{
			doneEvent = new ManualResetEvent(initialState: false);
			results = new CommandOutput[count];
			for (int i = 0; i < results.Length; i++)
			{
				results[i] = new CommandOutput();
			}
			this.firstIndex = firstIndex;
			expectedCount = count;
			// endIndex is exclusive: firstIndex 10 with count 3 accepts tokens 10, 11 and 12.
			endIndex = firstIndex + count;
		}

		public override void ProcessIndexedLine(string line, ref string remainder)
		{
			string text = "";
			int num;
			// Leading digits form the token, and the remainder starts at the first non-digit; a
			// line of only digits leaves text empty, so the parse below fails and the line is
			// skipped.
			for (num = 0; num < line.Length; num++)
			{
				if (line[num] < '0' || line[num] > '9')
				{
					text = line.Substring(0, num);
					remainder = line.Substring(num);
					break;
				}
			}
			if (results != null && remainder.Length >= 1 && ulong.TryParse(text, out var result) && result >= firstIndex && result < endIndex)
			{
				// Maps the token to its slot, e.g. token 11 with firstIndex 10 gives slot 1.
				uint num2 = (uint)(result - firstIndex);
				if (remainder[0] == '^')
				{
					bool flag = false;
					// Only the first result line for a slot advances completedCount; a repeated
					// result overwrites the line but is not counted again.
					if (results[(int)num2].ResultLine == null)
					{
						flag = (completedCount = completedCount + 1) == expectedCount;
					}
					results[(int)num2].ResultLine = remainder;
					if (flag)
					{
						doneEvent.Set();
					}
				}
				else if (remainder[0] == '~')
				{
					results[(int)num2].OutputLines.Add(MIStringUtilities.Unescape(remainder.Substring(1)));
				}
			}
		}

		public CommandOutput[] TakeResults()
		{
			CommandOutput[] taken = results;
			results = null;
			return taken;
		}

		public override EventWaitHandle DoneHandle => doneEvent;

		public override string[] Lines => null;

		/// <summary>
		/// Finish also releases waiters, even when not every command has produced a result.
		/// </summary>
		public override void Finish()
		{
			doneEvent.Set();
		}

		public override void ReportStatus(string a)
		{
		}

		public override void Signal()
		{
			doneEvent.Set();
		}
	}
}
