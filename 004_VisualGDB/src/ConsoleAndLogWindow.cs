/*
 * Collects GDB console records and shows them, filtered by the current view mode, in a LogDocument
 * that can also draw timing blocks. ParseRecord turns one raw GDB line into one or more entries
 * and hands them to an IConsoleSink such as this model. AddEntry queues records under a lock. A
 * throttler tick, GetItems or a view change drains that queue into _AllRecords and adds the
 * visible ones to the document. Changing the view mode or clearing the log replaces the document
 * and rebuilds it from _AllRecords.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Theming;
using static GardaTec.Build.AdvancedBuildLogPresenter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDB.GUI.Portable.Debugging.Models;

public class GdbConsoleModel : ObservableBase, IConsoleSink, IDisposable, IItemListProvider
{
	readonly ScanThrottle _Throttler;
	LogDocument _Document;
	readonly IEnumColorManager2 _TokenColors;
	readonly DocumentHost _Host;
	readonly UiDispatcher _Dispatcher;
	private GDBConsoleViewFilter _ViewMode = GDBConsoleViewFilter.UserCommandsAndErrors;
	public LogDocument Document => _Document;

	public IEnumColorManager2 TokenColors => _TokenColors;

	/// <summary>
	/// Pending records, guarded by locking this list itself; _AllRecords keeps every drained record
	/// regardless of filter so the document can be rebuilt for another view mode.
	/// </summary>
	List<LogEntry2> _QueuedRecords = new List<LogEntry2>();
	List<LogEntry2> _AllRecords = new List<LogEntry2>();
	public GdbConsoleModel(DocumentHost host, UiDispatcher dispatcher, IEnumColorManager2 tokenColors = null)
	{
		_TokenColors = tokenColors ?? AppHost.GUIService.ThemingEngine.CommonColors;
		_Document = new LogDocument(host, _ViewMode);
		_Throttler = new ScanThrottle(dispatcher, 100, 3, OnConsoleThrottlerTick);
		_Host = host;
		_Dispatcher = dispatcher;
	}

	public GDBConsoleViewFilter ViewMode
	{
		get => _ViewMode;
		set
		{
			if (value == _ViewMode)
				return;
			_ViewMode = value;
			OnViewModeChanged();
		}
	}

	public void ClearLog()
	{
		// The queue is emptied under its lock before _AllRecords, so pending records are not
		// flushed into the log after it is cleared.
		lock (_QueuedRecords)
			_QueuedRecords.Clear();
		_AllRecords.Clear();
		OnViewModeChanged();
	}

	void OnViewModeChanged()
	{
		// Drains the queue first so records added before the switch are in _AllRecords when the
		// new document is filled.
		OnConsoleThrottlerTick();
		// The new document is swapped in and announced before the old one is disposed, so
		// listeners move off it first.
		var old = Interlocked.Exchange(ref _Document, new LogDocument(_Host, _ViewMode));
		OnPropertyChanged(nameof(Document));
		old?.Dispose();
		Document.AddLines(_AllRecords.ArrayWhere(IsRecordVisible));
	}

	void OnConsoleThrottlerTick()
	{
		LogEntry2[] records;
		lock (_QueuedRecords)
		{
			// Snapshot and clear under the lock, so AddEntry callers are not blocked while the
			// document is updated.
			records = _QueuedRecords.ToArray();
			_QueuedRecords.Clear();
		}
		_AllRecords.AddRange(records);
		Document.AddLines(records.ArrayWhere(DocumentRecordPredicate));
	}

	/// <summary>
	/// Quoted console or target output and ^error messages are unescaped and split on newlines,
	/// with CR trimmed; if unescaping throws, the raw text is used as a single entry.
	/// </summary>
	internal static void ParseRecord(GdbStreamKind status, GdbEventTarget tag, string txt, object requestedTag, object expectedTag, IConsoleSink forwarder, DateTime timestamp)
	{
		List<string> splitLines = null;
		bool forceValueCommand = false;
		if (status == GdbStreamKind.Console || status == GdbStreamKind.TargetOutput)
		{
			bool starred = txt.StartsWith("~\"") && txt.EndsWith("\"");
			if ((starred || txt.StartsWith("@\"")) && txt.EndsWith("\""))
			{
				try
				{
					splitLines = new List<string>();
					// Substring(1) drops the stream marker but keeps the opening quote for
					// Unescape.
					foreach (string line in KeyValueSplitter.Unescape(txt.Substring(1)).Trim('\n').Split('\n'))
					{
						splitLines.Add(line.Trim('\r'));
					}
				}
				catch
				{
					splitLines = null;
				}
			}
		}
		else if (status == GdbStreamKind.Result)
		{
			string prefix = "^error,msg=\"";
			if (txt.StartsWith(prefix) && txt.EndsWith("\""))
			{
				try
				{
					splitLines = new List<string>();
					// Length - 1 keeps the quote that opens the msg value.
					foreach (string line in KeyValueSplitter.Unescape(txt.Substring(prefix.Length - 1)).Trim('\n').Split('\n'))
					{
						splitLines.Add(line.Trim('\r'));
					}
					// An error for the expected tag becomes a Warning; otherwise it becomes a
					// LogMessage.
					if (requestedTag == expectedTag)
						status = GdbStreamKind.Warning;
					else
						status = GdbStreamKind.LogMessage;
				}
				catch
				{
					splitLines = null;
				}
			}
			else if (txt == "^done")
			{
				status = GdbStreamKind.Done;
				splitLines = new List<string>(new[] { "OK" });
			}
		}
		else if (status == GdbStreamKind.Internal)
		{
			// This exact command gets a null display text below.
			if (txt == "000-data-evaluate-expression 0")
				forceValueCommand = true;
		}

		bool isUtility = requestedTag != expectedTag;

		// A single line is compacted into one entry carrying both the raw and the parsed text.
		if (splitLines != null && splitLines.Count == 1)	//Compacting
		{
			forwarder.AddEntry(status, tag, txt, splitLines[0], isUtility, timestamp);
			return;
		}
		else if (splitLines == null)
		{
			forwarder.AddEntry(status, tag, txt, forceValueCommand ? null : txt, isUtility, timestamp);
			return;
		}
		// Several lines yield a parent entry with null text, then one child per line with null raw
		// text; a two-line error yields three entries.
		forwarder.AddEntry(status, tag, txt, null, isUtility, timestamp);	//Publish the original text as the parent node.
		foreach (var s in splitLines)
			forwarder.AddEntry(status, tag, null, s, isUtility, timestamp);
	}

	public void AddEntry(GdbStreamKind status, GdbEventTarget tag, string gdbCommand, string text, bool isUtility, DateTime timestamp)
	{
		// Debug-stream records are dropped entirely.
		if (status == GdbStreamKind.Debug)
			return;

		lock (_QueuedRecords)
		{
			var newRecord = new LogEntry2 { kind = status, source = tag, rawText = gdbCommand, text = text, isUserCommand = isUtility, timestamp = timestamp };
			_QueuedRecords.Add(newRecord);
			// Invisible records are still queued for later view switches, but they do not start
			// the throttler.
			if (newRecord.GetTextForView(_ViewMode) == null)
				return;
		}
		_Throttler.KickOff(false);
	}

	public void Dispose()
	{
		ActionDisposable.DisposeAndClear(ref _Document);
	}

	public List<LogEntry2> GetItems()
	{
		OnConsoleThrottlerTick();
		return _AllRecords.ToList();
	}

	public void Repaint()
	{
		_Document?.ScrollToEnd();
	}

	/// <summary>
	/// DocumentRecordPredicate below applies the same test.
	/// </summary>
	bool IsRecordVisible(LogEntry2 rec) => rec.GetTextForView(_ViewMode) != null;

	bool DocumentRecordPredicate(LogEntry2 record) => record.GetTextForView(_ViewMode) != null;

	public class LogDocument : LineSourceBase<LogEntry2>, IDocumentWithTimingBlocks
	{
		/// <summary>
		/// Thresholds that sort durations into the Fast, Medium and Slow timing types.
		/// </summary>
		const int FastTimingMilliseconds = 300;
		const int MediumTimingMilliseconds = 5 * 1000;
		readonly GDBConsoleViewFilter _FilterMode;
		public LogDocument(DocumentHost host, GDBConsoleViewFilter filterMode) : base(host, null)
		{
			_FilterMode = filterMode;
		}

		protected override LogEntry ToLogLine(LogEntry2 record)
			=> new LogEntry(new LogLineData(record.GetTextForView(_FilterMode) ?? "", record.GetStyle(), default(LogSource)), null, null, null, null, -1);

		protected override string GetText(LogEntry2 record)
		   => record.GetTextForView(_FilterMode) ?? "";

		/// <summary>
		/// Pairs a Log record with the next IsFinal record and returns one block per pair among the
		/// visible lines, with vertical baselines in text-area coordinates.
		/// </summary>
		public TimingBlock[] ComputeTimingBlocks(ILineLayoutSummary[] visibleLines)
		{
			if (visibleLines.IsNullOrEmpty())
				return null;

			var lastLine = visibleLines[visibleLines.Length - 1].Line;

			var results = new List<TimingBlock>();
			ILineLayoutSummary startLine = null;
			DateTime startTimestamp = DateTime.MinValue;
			bool onFirstLine = true;
			bool startsAboveViewport = false;

			foreach (var line in visibleLines)
			{
				int recordIndex = (line.Line as DocumentLine)?.FragmentIndex ?? -1;
				var rec = Items.TryGet(recordIndex);

				// Records without a timestamp neither start nor end a block.
				if (rec.timestamp == DateTime.MinValue)
					continue;

				if (startLine == null)
				{
					if (onFirstLine)
					{
						onFirstLine = false;

						// For the first timestamped line, a backward scan finds a Log record that
						// may lie above the viewport and starts the block there.
						for (int i = recordIndex; i >= 0; i--)
						{
							if (Items[i].kind == GdbStreamKind.Log)
							{
								startLine = line;
								startTimestamp = Items[i].timestamp;
								startsAboveViewport = i < recordIndex;
								break;
							}
						}
					}
					else
					{
						if (rec.kind == GdbStreamKind.Log)
						{
							startLine = line;
							startTimestamp = rec.timestamp;
							startsAboveViewport = false;
						}
					}
				}

				if (startLine != null)
					if (rec.IsFinal || line.Line == lastLine)
					{
						var endTimestamp = rec.timestamp;
						bool endsBelowViewport = false;
						if (!rec.IsFinal)
						{
							//Attempt to discover the timestamp of the next record
							for (int i = recordIndex; i < Items.Count; i++)
								if (Items[i].IsFinal)
								{
									endTimestamp = Items[i].timestamp;
									break;
								}
							endsBelowViewport = true;
						}

						var delta = endTimestamp - startTimestamp;
						var durationMsec = (int)delta.TotalMilliseconds;

						string timingString;
						// For example, 2500 ms gives "2500 ms" and Medium; 45000 gives "45 sec"
						// and Slow; 1200000 gives "20 min".
						if (durationMsec < 10 * 1000)
							timingString = $"{durationMsec} ms";
						else if (durationMsec < 999 * 1000)
							timingString = $"{durationMsec / 1000} sec";
						else
							timingString = $"{durationMsec / 60000} min";

						TimingBlockType timingType;
						if (durationMsec < FastTimingMilliseconds)
							timingType = TimingBlockType.Fast;
						else if (durationMsec < MediumTimingMilliseconds)
							timingType = TimingBlockType.Medium;
						else
							timingType = TimingBlockType.Slow;

						// A start above the viewport is drawn from the line's top edge, otherwise
						// from its vertical middle.
						double startBaseline = startsAboveViewport ? startLine.InlineRectangleRelativeToTextArea.Top : startLine.InlineRectangleRelativeToTextArea.Top + startLine.InlineRectangleRelativeToTextArea.Height / 2;
						double endBaseline = endsBelowViewport ? line.InlineRectangleRelativeToTextArea.Bottom : line.InlineRectangleRelativeToTextArea.Top + line.InlineRectangleRelativeToTextArea.Height / 2;

						results.Add(new TimingBlock(startBaseline, endBaseline, timingType, timingString));
						// Resetting lets a later Log record open a new block.
						startLine = null;
					}
			}
			return results.ToArray();
		}
	}


}
