/*
 * Scans the files of a source snapshot for tags found by the registered tag scanners, keeps each
 * document's tags keyed by line, and stores tags and file timestamps in a cache folder. Rescan
 * requests pass through a throttle into StartRescan, which runs ScanFiles as a background task.
 * ScanFiles queues per-file results in m_PendingResults, and the result throttle or
 * OnScanCompleted merges them into TrackedDocument objects before saving state. Open editors hold
 * DocumentHandle objects: edits shift tag lines, and text reports start single-document rescans on
 * a worker. Generation numbers let a document drop scan results older than its last
 * single-document rescan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CppProjectEngine.BackgroundScanner;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

public class ScanManager : ScanServiceBase, IDisposable
{
	private readonly IScanOptions m_Options;
	private UiDispatcher m_Dispatcher;
	private ILogger m_Logger;
	private ScanThrottle m_ResultThrottle;
	private ScanThrottle m_RescanThrottle;
	/// <summary>
	/// Shared counter for full scans and single-document rescans; only AllocateGeneration raises
	/// it, and a full scan just reads its current value.
	/// </summary>
	private int m_ScanGeneration;
	/// <summary>
	/// Non-null while a background scan runs; StartRescan checks it to defer new scans, and
	/// OnScanCompleted clears it.
	/// </summary>
	private IRunningTask m_RunningScan;
	/// <summary>
	/// Set when StartRescan fires during a running scan; ScanFiles reads it at the end, and
	/// OnScanCompleted turns it into a fresh request.
	/// </summary>
	private bool m_RescanRequestedDuringScan;
	/// <summary>
	/// Timestamps of files already scanned; a file whose snapshot timestamp matches its entry is
	/// skipped. Loaded on the first scan.
	/// </summary>
	private Dictionary<DocumentPath, DateTime> m_KnownTimestamps;
	/// <summary>
	/// Copy of m_KnownTimestamps from the last finished scan; SaveState writes it, and new
	/// TrackedDocument objects use it to set HasTags.
	/// </summary>
	private Dictionary<DocumentPath, DateTime> m_LastTimestampsSnapshot;
	private readonly OutlineProvider m_OutlineProvider;
	private const string TimestampListSignature = "XXTIMESTAMPLIST";
	private const int TimestampListVersion = 1;
	/// <summary>
	/// Requests since the last StartRescan; it is exchanged to zero, so several requests within one
	/// throttle period start only one scan.
	/// </summary>
	private int m_PendingRescanRequests;
	/// <summary>
	/// Stays set until StartRescan consumes it, so a forced request is kept when it is merged with
	/// ordinary ones.
	/// </summary>
	private bool m_ForceFullRescan;

	public Configuration2 Outline
	{
		get { return m_OutlineProvider; }
	}

	/// <summary>
	/// Tag entries store an index into this array, and the order of the scanners' Kind values is
	/// saved with the tags; any change to the list makes LoadPersistedState ignore the saved data.
	/// </summary>
	readonly ITagScanner[] m_TagScanners = new ITagScanner[] { new TracepointTagScanner() };
	/// <summary>
	/// Documents are created on demand (handles, scan results) and remove themselves once they have
	/// no handles, no tags and no edits.
	/// </summary>
	Dictionary<CanonicalDocumentPath, TrackedDocument> m_Documents = new Dictionary<CanonicalDocumentPath, TrackedDocument>();
	Lexer2 m_Lexer = new Lexer2(null, null, false);
	OnDemandWorker m_Worker = new OnDemandWorker(null);
	/// <summary>
	/// Filled by scans and drained by ApplyPendingResults; every access locks the list itself.
	/// </summary>
	List<DocumentScanningResult> m_PendingResults = new List<DocumentScanningResult>();
	/// <summary>
	/// Tags of all documents together; tags enter and leave only through UpdateTagSet, which also
	/// disposes removed ones.
	/// </summary>
	private readonly HashSet<TrackedTag> m_AllTags = new HashSet<TrackedTag>();

	public ScanManager(IScanOptions options, UiDispatcher dispatcher, ILogger logger)
	{
		m_Options = options;
		m_Dispatcher = dispatcher;
		m_Logger = logger;
		m_OutlineProvider = new OutlineProvider(dispatcher);
		m_ResultThrottle = new ScanThrottle(dispatcher, 100, 1, OnResultsReady);
		m_RescanThrottle = new ScanThrottle(dispatcher, 1000, 1, StartRescan);
		// Queues the first full scan through the same throttle as later requests.
		RequestRescan();
	}

	/// <summary>
	/// Interlocked.Increment returns the new value, so every call yields a distinct, larger
	/// generation.
	/// </summary>
	private int AllocateGeneration()
	{
		return Interlocked.Increment(ref m_ScanGeneration);
	}

	/// <summary>
	/// Returns the tracked documents that were absent from the snapshot, a copy of the timestamps,
	/// and whether another scan was requested meanwhile. Results are only queued here, not merged.
	/// </summary>
	private ScanCompletionData ScanFiles(UiDispatcher.BackgroundTask progress, ISourceSnapshot snapshot, int generation, HashSet<CanonicalDocumentPath> remainingTrackedFiles, bool forceFullRescan)
	{
		// A forced scan starts from an empty map, so every file is rescanned; otherwise the
		// persisted timestamps (and tags) are loaded once.
		if (forceFullRescan)
			m_KnownTimestamps = new Dictionary<DocumentPath, DateTime>();
		else if (m_KnownTimestamps == null)
			m_KnownTimestamps = LoadPersistedState();

		progress.c_2(new StatusReport("Loading saved state", -1));
		var stopwatch = Stopwatch.StartNew();
		int totalFiles = 0;
		int filesWithTags = 0;

		// A null snapshot scans nothing, which leaves every tracked document in
		// remainingTrackedFiles.
		IEnumerable<ISavedFileRecord> files = snapshot?.a_2() ?? new ISavedFileRecord[0];
		foreach (var file in files)
		{
			try
			{
				totalFiles++;
				var summary = file.d;
				// This runs before the timestamp check, so unchanged files count as present; only
				// documents absent from the snapshot stay in the set.
				remainingTrackedFiles.Remove(CanonicalDocumentPath.Make(summary.d));
				DateTime knownTimestamp;
				if (m_KnownTimestamps.TryGetValue(summary.d, out knownTimestamp) && knownTimestamp == summary.a)
					continue;

				progress.c_2(new StatusReport("Scanning " + summary.d.FileName, -1));
				// Recorded before scanning, so a file whose scan throws below is treated as up to
				// date on the next scan.
				m_KnownTimestamps[summary.d] = summary.a;
				var tokens = file.c();
				var lines = LexerExtensions.SplitLines(m_Lexer, tokens.c, 0, int.MaxValue).ToArray();

				var add = new List<SavedTagCollection.TagEntry>();
				for (int i = 0; i < m_TagScanners.Length; i++)
				{
					// Each tag keeps its scanner's index so MergeScanResults can look up the
					// scanner's Kind.
					var result = m_TagScanners[i].ScanTags(lines);
					if (result.IsNullOrEmpty())
						continue;
					foreach (var tag in result)
						add.Add(new SavedTagCollection.TagEntry(tag, null, i));
				}

				if (add.Count > 0)
					filesWithTags++;
				// A file with no tags is queued too, so the tags it had before are removed.
				lock (m_PendingResults)
					m_PendingResults.Add(new DocumentScanningResult(file.d, add.ToArray(), generation));
				m_ResultThrottle.KickOff(false);
			}
			catch (Exception ex)
			{
				// A failing file is logged and reported, and the loop goes on with the rest.
				m_Logger?.b_2(ex, "failed to scan " + file.d.d.ToString(), ProbeOptions.None);
				progress.c_2(new StatusReport(ex));
			}
		}

		m_Logger?.a_2(string.Format("Scanned {0} files in {1} msec, {2} files contain tags", totalFiles, stopwatch.ElapsedMilliseconds, filesWithTags), Constants.a);
		m_ResultThrottle.KickOff(true);

		// A copy, so the completer can keep and save it while later scans change
		// m_KnownTimestamps.
		var timestampsSnapshot = new Dictionary<DocumentPath, DateTime>(m_KnownTimestamps);
		bool anotherRescanPending = m_RescanRequestedDuringScan;
		// When a rescan was requested during this scan, completion waits one second before
		// OnScanCompleted issues the next request.
		if (anotherRescanPending)
			Thread.Sleep(1000);
		return new ScanCompletionData(anotherRescanPending, remainingTrackedFiles, timestampsSnapshot);
	}

	/// <summary>
	/// Clears the running-scan marker first, so the rescan requested below can start a new scan.
	/// </summary>
	private void OnScanCompleted(UiDispatcher.BackgroundTask progress, ScanCompletionData result, Exception error)
	{
		m_RunningScan = null;
		m_OutlineProvider.e(null, 0);
		if (error != null)
		{
			m_Logger?.b_2(error, "Background scan failed", ProbeOptions.None);
			return;
		}

		m_LastTimestampsSnapshot = result.TimestampsSnapshot;
		bool trackedStatusChanged = false;
		foreach (var kv in m_Documents)
		{
			// HasTags becomes true exactly when the document's file appeared in the snapshot;
			// TrySetHasTags reports a change, which forces a list notification below.
			if (kv.Value.TrySetHasTags(!result.RemainingTrackedFiles.Contains(kv.Key)))
				trackedStatusChanged = true;
		}

		// When another scan is due, queued results stay for the result throttle or a later
		// completion, and nothing is saved yet.
		if (result.AnotherRescanPending)
		{
			m_RescanRequestedDuringScan = false;
			RequestRescan();
			return;
		}

		// trackedStatusChanged forces a notification even with nothing queued, because Tags
		// filters on HasTags.
		ApplyPendingResults(trackedStatusChanged);
		SaveState();
	}

	private string[] GetScannerNames()
	{
		return m_TagScanners.Select(s => s.Kind).ToArray();
	}

	/// <summary>
	/// Order matters: equal names in another order do not match, since stored scanner indexes would
	/// then point to other scanners. Null on either side is a mismatch.
	/// </summary>
	private static bool ScannerListsMatch(string[] left, string[] right)
	{
		if (left == null || right == null || left.Length != right.Length)
			return false;
		for (int i = 0; i < left.Length; i++)
		{
			if (left[i] != right[i])
				return false;
		}
		return true;
	}

	/// <summary>
	/// Fills and returns m_KnownTimestamps. If reading fails, the timestamps read before the
	/// failure are kept and the error is logged.
	/// </summary>
	private Dictionary<DocumentPath, DateTime> LoadPersistedState()
	{
		m_KnownTimestamps = new Dictionary<DocumentPath, DateTime>();
		string folder = m_Options.b_2;
		if (string.IsNullOrEmpty(folder))
			return m_KnownTimestamps;

		try
		{
			string timestampFile = Path.Combine(folder, "timestamps.cache");
			string tagFile = Path.Combine(folder, "Tags.xml");
			SavedTagCollection savedTags = null;
			if (File.Exists(tagFile))
				savedTags = BSPEngine.XmlTools.LoadObject<SavedTagCollection>(tagFile, new Type[0]);

			// A missing Tags.xml gives null scanners and no match, so the timestamp cache is never
			// used without the tags, and every file is rescanned.
			bool scannersMatch = ScannerListsMatch(savedTags?.Scanners, GetScannerNames());
			if (scannersMatch && File.Exists(timestampFile))
			{
				foreach (var kv in DeserializeTimestamps(File.ReadAllBytes(timestampFile)))
					m_KnownTimestamps[kv.Key] = kv.Value;
			}

			if (scannersMatch && savedTags?.Files != null)
			{
				var results = new List<DocumentScanningResult>();
				foreach (var record in savedTags.Files)
				{
					// Saved results get generation 0, which a document that was never reparsed
					// (generation -1) accepts, and the minimum DateTime as timestamp.
					var summary = new DocumentSummary(record.File, tk4.a, DateTime.MinValue);
					results.Add(new DocumentScanningResult(summary, record.Tags, 0));
				}

				if (results.Count > 0)
				{
					lock (m_PendingResults)
						m_PendingResults.AddRange(results);
					m_ResultThrottle.KickOff(false);
				}
			}
		}
		catch (Exception ex)
		{
			m_Logger?.b_2(ex, "Failed to load persisted tags", ProbeOptions.None);
		}

		return m_KnownTimestamps;
	}

	/// <summary>
	/// Records are built on the calling thread; the write is handed to the dispatcher with the
	/// collection and snapshot captured, not the live fields.
	/// </summary>
	private void SaveState()
	{
		string folder = m_Options?.b_2;
		if (string.IsNullOrEmpty(folder))
			return;

		var records = new List<SavedTagCollection.FileRecord>();
		foreach (var kv in m_Documents)
		{
			var record = kv.Value.BuildFileRecord();
			if (record.HasValue)
				records.Add(record.Value);
		}

		var timestamps = m_LastTimestampsSnapshot;
		string[] scanners = GetScannerNames();
		string tagFile = Path.Combine(folder, "Tags.xml");
		// With no tags and no earlier file there is nothing to overwrite; when Tags.xml exists, an
		// empty list is still written so stale tags are cleared.
		if (records.Count == 0 && !File.Exists(tagFile))
			return;

		var coll = new SavedTagCollection();
		coll.Scanners = scanners;
		coll.Files = records.ToArray();

		m_Dispatcher.s(() =>
		{
			try
			{
				Directory.CreateDirectory(folder);
				BSPEngine.XmlTools.SaveObject(coll, tagFile, new Type[0]);
				// Tags.xml is written first; if that throws, the timestamp file is not written.
				File.WriteAllBytes(Path.Combine(folder, "timestamps.cache"), SerializeTimestamps(timestamps));
			}
			catch (Exception ex)
			{
				m_Logger?.b_2(ex, "Failed to save tags", ProbeOptions.None);
			}
		}, null, null);
	}

	/// <summary>
	/// Layout: signature, version, entry count, then per entry the full path, target ID, a
	/// case-sensitivity byte and the timestamp as a Windows file time. DeserializeTimestamps reads
	/// the same fields in the same order.
	/// </summary>
	private byte[] SerializeTimestamps(Dictionary<DocumentPath, DateTime> timestamps)
	{
		using (var stream = new MemoryStream())
		{
			using (var writer = new BinaryTagWriter(stream, false))
			{
				writer.s(TimestampListSignature);
				writer.a(TimestampListVersion);
				writer.a(timestamps.Count);
				foreach (var kv in timestamps)
				{
					writer.r(kv.Key.FullPath);
					writer.r(kv.Key.TargetID);
					// Any value other than false is stored as 1.
					writer.c((byte)(kv.Key.IsCaseSensitive != false ? 1 : 0));
					writer.k(kv.Value.ToFileTime());
				}
			}
			return stream.ToArray();
		}
	}

	/// <summary>
	/// Throws on a wrong signature or version; LoadPersistedState catches that and goes on with an
	/// empty map.
	/// </summary>
	private static KeyValuePair<DocumentPath, DateTime>[] DeserializeTimestamps(byte[] data)
	{
		var reader = new BinaryTagReader(data, 0, null);
		if (reader.v(TimestampListSignature.Length, null) != TimestampListSignature)
			throw new Exception("Invalid signature");
		if (reader.q() != TimestampListVersion)
			throw new Exception("Unsupported format version");

		int count = reader.q();
		var result = new KeyValuePair<DocumentPath, DateTime>[count];
		for (int i = 0; i < count; i++)
		{
			// Empty strings come back as null.
			string fullPath = reader.p(null).NullIfEmpty();
			string targetID = reader.p(null).NullIfEmpty();
			bool caseSensitive = reader.f() != 0;
			long fileTime = reader.t();
			result[i] = new KeyValuePair<DocumentPath, DateTime>(new DocumentPath(fullPath, targetID, caseSensitive), DateTime.FromFileTime(fileTime));
		}
		return result;
	}

	/// <summary>
	/// Scans one document's text on the worker, then posts the merge through the dispatcher. If a
	/// newer Reparse ran meanwhile, MergeScanResults drops this result by generation. Exceptions in
	/// the scan or merge are swallowed.
	/// </summary>
	private void EnqueueRescan(TrackedDocument document, int generation, bool trackLocation, Func<string> textGetter)
	{
		m_Worker.Enqueue(() =>
		{
			var text = textGetter();
			var lines = LexerExtensions.SplitLines(m_Lexer, text, 0, int.MaxValue).ToArray();
			try
			{
				var add = new List<SavedTagCollection.TagEntry>();
				for (int i = 0; i < m_TagScanners.Length; i++)
				{
					var result = m_TagScanners[i].ScanTags(lines);
					if (result.IsNullOrEmpty())
						continue;
					foreach (var tag in result)
						add.Add(new SavedTagCollection.TagEntry(tag, null, i));
				}

				// The merge changes m_Tags and m_AllTags, so it is posted through the dispatcher
				// instead of running on the worker.
				m_Dispatcher.j(() =>
				{
					try
					{
						List<TrackedTag> added = null;
						List<TrackedTag> removed = null;
						document.MergeScanResults(generation, add.ToArray(), trackLocation, ref added, ref removed);
						UpdateTagSet(added, removed, false);
					}
					catch
					{
					}
				}, DispatchPriority.b);
			}
			catch
			{
			}
		});
	}

	/// <summary>
	/// Each call creates a new handle; each must be disposed, or the document is never released.
	/// </summary>
	public IDocumentHandle OpenDocument(DocumentPath path)
	{
		var key = CanonicalDocumentPath.Make(path);
		TrackedDocument document;
		if (!m_Documents.TryGetValue(key, out document))
		{
			document = new TrackedDocument(this, path);
			m_Documents[key] = document;
		}
		return document.CreateHandle();
	}

	/// <summary>
	/// Results are copied out under the lock and merged outside it, so scans queueing results do
	/// not wait on the merge.
	/// </summary>
	private void ApplyPendingResults(bool forceNotify = false)
	{
		DocumentScanningResult[] results;
		lock (m_PendingResults)
		{
			if (m_PendingResults.Count == 0 && !forceNotify)
				return;
			results = m_PendingResults.ToArray();
			m_PendingResults.Clear();
		}

		List<TrackedTag> added = null;
		List<TrackedTag> removed = null;
		foreach (var result in results)
		{
			var key = CanonicalDocumentPath.Make(result.DocumentSummary.d);
			TrackedDocument document;
			if (!m_Documents.TryGetValue(key, out document))
				m_Documents[key] = document = new TrackedDocument(this, result.DocumentSummary.d);
			// Scan and persisted results always track location, so their line numbers go into each
			// tag's saved form.
			document.MergeScanResults(result.Generation, result.TagEntries, true, ref added, ref removed);
		}

		UpdateTagSet(added, removed, forceNotify);
	}

	public void RequestRescan()
	{
		MarkDirty(false);
	}

	/// <summary>
	/// Only records the request; the throttle calls StartRescan later, and several calls before
	/// that start a single scan.
	/// </summary>
	public void MarkDirty(bool forceFullRescan)
	{
		if (forceFullRescan)
			m_ForceFullRescan = true;
		Interlocked.Increment(ref m_PendingRescanRequests);
		m_RescanThrottle.KickOff(false);
	}

	private void StartRescan()
	{
		// Another throttle callback may already have consumed the pending requests.
		if (Interlocked.Exchange(ref m_PendingRescanRequests, 0) == 0)
			return;

		if (m_RunningScan != null)
		{
			// The running scan sees this flag as it ends, and OnScanCompleted issues a new request
			// then.
			m_RescanRequestedDuringScan = true;
			return;
		}

		// Example: the counter is 5, the scan uses 5, a Reparse then takes 6, so this scan's
		// result for that document (5 < 6) is dropped.
		int generation = m_ScanGeneration;
		var snapshot = m_Options.a_2();
		// ScanFiles removes entries from this copy, not from m_Documents.
		var trackedFiles = new HashSet<CanonicalDocumentPath>(m_Documents.Keys);
		bool forceFullRescan = m_ForceFullRescan;
		m_ForceFullRescan = false;

		m_RunningScan = m_Dispatcher.RunBackgroundTaskWithInvokedCompleter<ScanCompletionData>(
			progress => ScanFiles(progress, snapshot, generation, trackedFiles, forceFullRescan),
			new UiDispatcher.Completer<ScanCompletionData>(OnScanCompleted),
			null);
		m_OutlineProvider.e(m_RunningScan, 0);
	}

	public ITagSource[] Tags
	{
		get
		{
			// Lists only tags whose document appeared in the last scan, and only those whose
			// outline object implements ITagSource.
			return m_AllTags.Where(t => t.IsDocumentScanned).Select(t => t.Outline).OfType<ITagSource>().ToArray();
		}
	}

	public override ITagSource[] FoundTracepoints => Tags;

	public override Configuration2 IndexingTaskContainer => Outline;

	public override void RequestRescan(bool force) => MarkDirty(force);

	/// <summary>
	/// A removed tag is disposed only if it was in the set, so it is disposed once; adding a tag
	/// already present is not a change.
	/// </summary>
	private void UpdateTagSet(List<TrackedTag> added, List<TrackedTag> removed, bool forceNotify = false)
	{
		bool changed = forceNotify;
		foreach (var tag in removed ?? new List<TrackedTag>())
		{
			if (m_AllTags.Remove(tag))
			{
				tag.Dispose();
				changed = true;
			}
		}

		foreach (var tag in added ?? new List<TrackedTag>())
		{
			if (m_AllTags.Add(tag))
				changed = true;
		}

		if (changed)
			OnItemListUpdated();
	}

	#region IDisposable Members

	/// <summary>
	/// Stops the worker before disposing tags, then saves what is tracked now.
	/// </summary>
	public void Dispose()
	{
		m_Worker.Dispose();
		foreach (var tag in m_AllTags)
			tag.Dispose();
		SaveState();
	}

	#endregion

	public IDocumentSource2 GetDocumentSource(DocumentPath path)
	{
		var key = CanonicalDocumentPath.Make(path);
		TrackedDocument document;
		if (!m_Documents.TryGetValue(key, out document))
		{
			document = new TrackedDocument(this, path);
			m_Documents[key] = document;
		}
		return document.CreateHandle();
	}

	private void OnResultsReady()
	{
		ApplyPendingResults(false);
	}

	public abstract class TagChangedEventArgs : EventArgs
	{
		protected TagChangedEventArgs()
		{
		}

		public sealed class LineChangedEventArgs : TagChangedEventArgs
		{
		}

		public sealed class SummaryChangedEventArgs : TagChangedEventArgs
		{
		}

		public sealed class StateChangedEventArgs : TagChangedEventArgs
		{
		}

		public sealed class NameChangedEventArgs : TagChangedEventArgs
		{
		}
	}

	private record struct DocumentScanningResult(DocumentSummary DocumentSummary, SavedTagCollection.TagEntry[] TagEntries, int Generation);

	private record struct ScanCompletionData(bool AnotherRescanPending, HashSet<CanonicalDocumentPath> RemainingTrackedFiles, Dictionary<DocumentPath, DateTime> TimestampsSnapshot);

	/// <summary>
	/// One tag on one line of a document. SavedForm is what SaveState writes; a line of -1 keeps a
	/// tag out of the saved file.
	/// </summary>
	private class TrackedTag : ITrackedTag, IDisposable
	{
		private readonly IDocumentSource m_Document;
		private TokenDerivedTag m_Tag;
		public readonly int ScannerIndex;
		public SavedTagCollection.TagEntry SavedForm;
		private readonly IXmlTransformer m_Outline;

		public long AddedTimestamp { get; private set; }

		public string Name { get; private set; }

		public bool IsDocumentScanned
		{
			get { return m_Document.HasTags; }
		}

		public int LineNumber
		{
			get { return m_Tag.ZeroBasedLineNumber; }
			set
			{
				if (m_Tag.ZeroBasedLineNumber != value)
				{
					m_Tag.ZeroBasedLineNumber = value;
					Changed?.Invoke(this, new TagChangedEventArgs.LineChangedEventArgs());
				}
			}
		}

		public TokenDerivedTag Tag
		{
			get { return m_Tag; }
		}

		public DocumentPath Document
		{
			get { return m_Document.Document; }
		}

		public event ArgsEventHandler<ITrackedTag, TagChangedEventArgs> Changed;

		public IXmlTransformer Outline
		{
			get { return m_Outline; }
		}

		public TrackedTag(IDocumentSource document, SavedTagCollection.TagEntry tag, int scannerIndex, IScanOptions options, string scannerID, bool trackLocation)
		{
			m_Document = document;
			m_Tag = tag.Tag;
			ScannerIndex = scannerIndex;
			Name = tag.LastKnownSymbolName;
			// Zero means the entry was never stamped, so the tag gets the current time; saved
			// entries keep their time.
			AddedTimestamp = (tag.AddedTimestamp != 0) ? tag.AddedTimestamp : DateTime.Now.ToFileTime();
			m_Outline = options.c_2(this, tag, scannerID);
			SavedForm = new SavedTagCollection.TagEntry(m_Tag, null, scannerIndex, AddedTimestamp, Name);
			// Tags first found in unsaved text are not persisted until a location-tracking scan
			// rebuilds SavedForm.
			if (!trackLocation)
				SavedForm.Tag.ZeroBasedLineNumber = -1;
		}

		/// <summary>
		/// Raises one Changed event per kind of change. Name is filled here only when empty.
		/// SavedForm is rebuilt only for location-tracking scans, so edits in unsaved text leave
		/// the saved form as it was.
		/// </summary>
		public void UpdateFrom(SavedTagCollection.TagEntry tag, bool trackTagLocation)
		{
			var newTag = tag.Tag;
			if (m_Tag.Summary != newTag.Summary)
			{
				m_Tag.Summary = newTag.Summary;
				Changed?.Invoke(this, new TagChangedEventArgs.SummaryChangedEventArgs());
			}
			if (m_Tag.PrimaryState != newTag.PrimaryState || m_Tag.ExplicitName != newTag.ExplicitName)
			{
				m_Tag.PrimaryState = newTag.PrimaryState;
				m_Tag.ExplicitName = newTag.ExplicitName;
				Changed?.Invoke(this, new TagChangedEventArgs.StateChangedEventArgs());
			}
			if (string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(tag.LastKnownSymbolName))
			{
				Name = tag.LastKnownSymbolName;
				Changed?.Invoke(this, new TagChangedEventArgs.NameChangedEventArgs());
			}
			if (trackTagLocation)
				SavedForm = new SavedTagCollection.TagEntry(m_Tag, Outline?.BuildXmlElement(null), ScannerIndex, AddedTimestamp, Name);
		}

		#region IDisposable Members

		public void Dispose()
		{
			Outline?.Dispose();
		}

		#endregion

		internal void ApplyOutlineName(PresentableSemanticOutlineNode outline)
		{
			// A null node, meaning no enclosing auto-selectable node, leaves the name unchanged.
			if (outline != null && Name != outline.Name)
			{
				Name = outline.Name;
				Changed?.Invoke(this, new TagChangedEventArgs.NameChangedEventArgs());
			}
		}
	}

	/// <summary>
	/// Holds the tags of one file keyed by zero-based line, so there is at most one tag per line.
	/// </summary>
	private class TrackedDocument : IDocumentSource
	{
		private readonly ScanManager m_Manager;
		private readonly DocumentPath m_Document;
		private bool m_IsModified;

		public DocumentPath Document
		{
			get { return m_Document; }
		}

		public bool HasTags { get; private set; }

		public bool TrySetHasTags(bool hasTags)
		{
			if (HasTags == hasTags)
				return false;
			HasTags = hasTags;
			return true;
		}

		/// <summary>
		/// Generation of the last Reparse; -1 until then, so every scan result is accepted.
		/// </summary>
		int m_CurrentScanGeneration = -1;
		private Dictionary<int, TrackedTag> m_Tags = new Dictionary<int, TrackedTag>();
		private HashSet<DocumentHandle> m_Handles = new HashSet<DocumentHandle>();

		public TrackedDocument(ScanManager manager, DocumentPath document)
		{
			m_Manager = manager;
			m_Document = document;
			if (manager.m_LastTimestampsSnapshot != null && manager.m_LastTimestampsSnapshot.ContainsKey(document))
				HasTags = true;
		}

		public DocumentHandle CreateHandle()
		{
			var handle = new DocumentHandle(this);
			m_Handles.Add(handle);
			return handle;
		}

		public void ReleaseHandle(DocumentHandle handle)
		{
			m_Handles.Remove(handle);
			// An edited document stays registered even without handles or tags.
			if (m_Handles.Count == 0 && m_Tags.Count == 0 && !m_IsModified)
				m_Manager.m_Documents.Remove(CanonicalDocumentPath.Make(Document));
		}

		public ITagSource FindTagSource(int zeroBasedLine)
		{
			TrackedTag tag;
			if (m_Tags.TryGetValue(zeroBasedLine, out tag))
				return tag.Outline as ITagSource;
			return null;
		}

		public SavedTagCollection.FileRecord? BuildFileRecord()
		{
			// Returns null when no tag has a location to save; SaveState then writes no record for
			// this file.
			var entries = m_Tags.Values.Where(t => t.SavedForm.Tag.ZeroBasedLineNumber >= 0).Select(t => t.SavedForm).ToArray();
			if (entries.Length == 0)
				return null;

			return new SavedTagCollection.FileRecord(Document, entries);
		}

		/// <summary>
		/// Makes the tag set match the given entries: known lines are updated, new lines create
		/// tags, and lines not listed lose theirs. The lists are created lazily and shared across
		/// documents, so the caller passes them to UpdateTagSet once.
		/// </summary>
		internal void MergeScanResults(int generation, SavedTagCollection.TagEntry[] tags, bool trackTagLocation, ref List<TrackedTag> tagsToAdd, ref List<TrackedTag> tagsToRemove)
		{
			if (generation < m_CurrentScanGeneration)
				return;

			HashSet<int> observedLineIDs = new HashSet<int>();

			// A null array counts as empty, which removes every tag.
			foreach (var tag in tags ?? new SavedTagCollection.TagEntry[0])
			{
				var entry = tag;
				observedLineIDs.Add(entry.Tag.ZeroBasedLineNumber);
				TrackedTag existing;
				// If two entries share a line, the second updates the tag created by the first.
				if (m_Tags.TryGetValue(entry.Tag.ZeroBasedLineNumber, out existing))
				{
					existing.UpdateFrom(entry, trackTagLocation);
				}
				else
				{
					var scannerIndex = entry.ScannerIndex;
					var scannerID = m_Manager.m_TagScanners.TryGet(scannerIndex)?.Kind;
					var tgg = new TrackedTag(this, entry, scannerIndex, m_Manager.m_Options, scannerID, trackTagLocation);
					m_Tags[entry.Tag.ZeroBasedLineNumber] = tgg;
					if (tagsToAdd == null)
						tagsToAdd = new List<TrackedTag>();
					tagsToAdd.Add(tgg);
				}
			}

			{
				List<int> remove = new List<int>();
				foreach (var tag in m_Tags)
				{
					if (!observedLineIDs.Contains(tag.Key))
					{
						if (tagsToRemove == null)
							tagsToRemove = new List<TrackedTag>();
						tagsToRemove.Add(tag.Value);

						remove.Add(tag.Key);
					}
				}
				foreach (var key in remove)
					m_Tags.Remove(key);

				if (m_Handles.Count == 0 && m_Tags.Count == 0 && !m_IsModified)
					m_Manager.m_Documents.Remove(CanonicalDocumentPath.Make(Document));
			}
		}

		/// <summary>
		/// Marks the document modified, which stops ApplyOutline and keeps the document registered.
		/// delta is the change in line count; tags in deleted lines are dropped.
		/// </summary>
		public void ShiftLines(ChangeInfo change, ISourceDocument document)
		{
			m_IsModified = true;
			int firstAffectedLine = change.EndOffset.Line;
			int oldEndLine = change.StartOffset.Line;
			int delta = change.After.Line - oldEndLine;

			// If this line's text up to the end offset passes IsNonTrivial, its tag stays and
			// shifting starts at the next line.
			if (KeyValueSplitter.o(SourceRangeExtensions.GetLineText(document, firstAffectedLine), 0, change.EndOffset.CharOffset).IsNonTrivial())
				firstAffectedLine++;

			if (delta != 0 && m_Tags.Any(kv => kv.Key >= firstAffectedLine))
			{
				var newTags = new Dictionary<int, TrackedTag>();
				List<TrackedTag> removed = null;
				foreach (var kv in m_Tags)
				{
					if (kv.Key < firstAffectedLine)
					{
						newTags[kv.Key] = kv.Value;
					}
					else
					{
						int newLine;
						if (delta > 0)
							newLine = kv.Key + delta;
						else if (kv.Key < firstAffectedLine - delta)
							newLine = -1;
						else
							newLine = kv.Key + delta;

						// When a moved tag lands on a line that is already taken, it is dropped
						// instead.
						if (newLine != -1 && !newTags.ContainsKey(newLine))
						{
							kv.Value.LineNumber = newLine;
							newTags[newLine] = kv.Value;
						}
						else
						{
							if (removed == null)
								removed = new List<TrackedTag>();
							removed.Add(kv.Value);
						}
					}
				}

				m_Tags = newTags;
				if (removed != null)
					m_Manager.UpdateTagSet(null, removed, false);
			}
		}

		/// <summary>
		/// A location-tracking rescan clears the modified flag and the other sets it; the new
		/// generation makes pending results for this document stale.
		/// </summary>
		private void Reparse(bool trackTagLocation, Func<string> textGetter)
		{
			m_IsModified = !trackTagLocation;
			m_CurrentScanGeneration = m_Manager.AllocateGeneration();
			m_Manager.EnqueueRescan(this, m_CurrentScanGeneration, trackTagLocation, textGetter);
		}

		private void ApplyOutline(PresentableSemanticOutlineNode[] nodes)
		{
			// After edits or a text-only rescan, line numbers may no longer match the outline, so
			// names are left alone.
			if (m_IsModified || m_Tags.Count == 0)
				return;

			var sortedTags = m_Tags.Values.OrderBy(t => t.LineNumber).ToArray();
			int index = 0;
			AssignOutlineNames(nodes, sortedTags, ref index, null);
		}

		private static void AssignOutlineNames(IEnumerable<PresentableSemanticOutlineNode> nodes, TrackedTag[] tags, ref int index, PresentableSemanticOutlineNode parent)
		{
			foreach (var node in nodes)
			{
				if (index >= tags.Length)
					return;

				int startLine = node.InnerNode.EntireRange.InclusiveStart.Line;
				int endLine = node.InnerNode.EntireRange.ExclusiveEnd.Line;
				// The end line is compared with <=, so a tag on the ExclusiveEnd line counts as
				// inside.
				if (tags[index].LineNumber <= endLine && tags[index].LineNumber >= startLine)
				{
					bool canAutoSelect = (node.InnerNode.Flags & SemanticOutlineNodeFlags.CanAutoSelectFromRange) != 0;
					bool doNotRecurse = (node.InnerNode.Flags & SemanticOutlineNodeFlags.DoNotRecurse) != 0;
					var owner = canAutoSelect ? node : parent;

					if (!doNotRecurse && node.InnerNode.ChildNodes.HasNodes)
						AssignOutlineNames(node.d, tags, ref index, owner);

					// Child nodes take their tags first; the tags left in range get this node's
					// owner.
					while (index < tags.Length && tags[index].LineNumber >= startLine && tags[index].LineNumber <= endLine)
					{
						tags[index].ApplyOutlineName(owner);
						index++;
					}
				}
			}
		}

		public class DocumentHandle : IDocumentHandle, IDisposable, IDocumentSource2, x72
		{
			private readonly TrackedDocument m_Document;
			private OutlinePresenter m_Presenter;

			public DocumentHandle(TrackedDocument document)
			{
				m_Document = document;
			}

			public void ReportLine(ChangeInfo change, ISourceDocument document)
			{
				m_Document.ShiftLines(change, document);
			}

			/// <summary>
			/// Rescans with location tracking, so results can update the saved form.
			/// </summary>
			public void ReportProgress(Func<string> textGetter)
			{
				m_Document.Reparse(true, textGetter);
			}

			public ITagSource FindTag(int zeroBasedLine)
			{
				return m_Document.FindTagSource(zeroBasedLine);
			}

			public void SetOutlineSubscription(OutlinePresenter presenter)
			{
				// Detaches from the previous presenter first, so only the current one's outline
				// events reach the document.
				m_Presenter?.RowSource.d(new ArgsEventHandler<OutlinePresenter, OutlineNodesEventArgs>(OnOutlineChanged));
				m_Presenter = presenter;
				m_Presenter?.RowSource.a(new ArgsEventHandler<OutlinePresenter, OutlineNodesEventArgs>(OnOutlineChanged), RowItem.d);
			}

			private void OnOutlineChanged(OutlinePresenter sender, OutlineNodesEventArgs args)
			{
				m_Document.ApplyOutline(args.Nodes);
			}

			public void Dispose()
			{
				m_Presenter?.RowSource.d(new ArgsEventHandler<OutlinePresenter, OutlineNodesEventArgs>(OnOutlineChanged));
				// Releasing the last handle can remove the document from the manager.
				m_Document.ReleaseHandle(this);
			}

			public void ReportStatus(string text)
			{
				// Rescans the given text without location tracking, which marks the document
				// modified.
				m_Document.Reparse(false, () => text);
			}
		}
	}

	public interface ITrackedTag
	{
		DocumentPath Document { get; }
		int LineNumber { get; }
		TokenDerivedTag Tag { get; }
		IXmlTransformer Outline { get; }
		string Name { get; }
		long AddedTimestamp { get; }
		event ArgsEventHandler<ITrackedTag, TagChangedEventArgs> Changed;
	}

	public interface IDocumentSource
	{
		DocumentPath Document { get; }
		bool HasTags { get; }
	}
}
