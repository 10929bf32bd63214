/*
 * Keeps track of Visual Studio documents that have a text buffer and at least one open window, and
 * raises events when their windows are shown or hidden, when they are saved, and when they first
 * become visible. Initialize creates a DocumentTableListener. That listener subscribes to running
 * document table events and owns a DocumentRegistry, which maps cookies and text buffers to
 * TrackedDocument instances. Show and hide callbacks update each document's set of window frames.
 * A document is added on its first show and is removed and closed once its last frame hides.
 * OpenDocument2 wraps the buffer for reading, editing, dirty checks and language service
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.VSPackage;
using ZalmeZa.Editor.Interfaces;

public class DocumentTracker : DocumentSourceBase, IDisposable
{
	readonly VisualGDBPackageCommon _package;
	/// <summary>
	/// Stays null until Initialize runs. Every accessor goes through ?. so that, before
	/// initialization, lookups return null and OpenDocuments returns an empty array.
	/// </summary>
	DocumentTableListener _cookies;

	public event EventHandler<NotificationEventArgs> LifecycleChanged;
	public event EventHandler<WindowFrameNotification> DocumentWindowShown;
	public event EventHandler<WindowFrameNotification> DocumentWindowHidden;
	public event EventHandler<DocumentEventArgs> DocumentSaved;
	public event EventHandler<DocumentEventArgs> DocumentActivated;

	/// <summary>
	/// Keyed by the GUID of each service's runtime type, which is then compared with the language
	/// service ID that a text buffer reports.
	/// </summary>
	Dictionary<Guid, ILanguageServiceExtensions> _languageServices = new Dictionary<Guid, ILanguageServiceExtensions>();

	public DocumentTracker(VisualGDBPackageCommon package)
	{
		_package = package;
	}

	private void OnDocumentWindowShown(uint docCookie, TrackedDocument doc, IVsWindowFrame pFrame)
	{
		DocumentWindowShown?.Invoke(this, new WindowFrameNotification(doc, docCookie, pFrame));
	}

	private void OnDocumentWindowHidden(uint docCookie, TrackedDocument doc, IVsWindowFrame pFrame)
	{
		DocumentWindowHidden?.Invoke(this, new WindowFrameNotification(doc, docCookie, pFrame));
	}

	private void OnDocumentSaved(TrackedDocument doc)
	{
		DocumentSaved?.Invoke(this, new DocumentEventArgs(doc));
	}

	/// <summary>
	/// Every notification reaches LifecycleChanged. DocumentActivated fires only for detailed
	/// notifications, which the listener sends when a document goes from no visible frames to one.
	/// </summary>
	private void OnLifecycleChanged(NotificationEventArgs args)
	{
		LifecycleChanged?.Invoke(this, args);
		var detailed = args as NotificationEventArgs.DetailedNotificationEventArgs;
		if (detailed != null)
			DocumentActivated?.Invoke(this, new DocumentEventArgs(detailed.Payload));
	}

	public void Initialize()
	{
		// Repeated calls keep the existing listener, so the running document table is subscribed
		// to only once.
		if (_cookies != null)
			return;

		_cookies = new DocumentTableListener(this);
	}

	public void RegisterLanguageService(ILanguageServiceExtensions service)
	{
		// Registering a second instance of the same class replaces the first, because the key
		// comes from the type and not the instance.
		Guid guid = service.GetType().GUID;
		_languageServices[guid] = service;
	}

	public OpenDocument2 FindByTextLines(IVsTextLines buffer)
	{
		return _cookies?.FindDocument(buffer);
	}

	public OpenDocument2 FindByCookie(uint cookie)
	{
		return _cookies?.FindDocumentByCookie(cookie);
	}

	IEnumerable<DocumentBase> DocumentSourceBase.Documents => OpenDocuments;

	/// <summary>
	/// Each read returns a new array copied under the registry lock, so callers can iterate it
	/// while documents open or close.
	/// </summary>
	public OpenDocument2[] OpenDocuments => _cookies?.Documents ?? new OpenDocument2[0];

	/// <summary>
	/// This is the document whose window was shown most recently. It becomes null after that window
	/// hides.
	/// </summary>
	public OpenDocument2 CurrentDocument => _cookies?.CurrentDocument;

	public IVsWindowFrame ActiveWindowFrame => _cookies?.ActiveFrame;

	public void Dispose()
	{
		ActionDisposable.DisposeAndClear(ref _cookies);
	}

	public struct DocumentInfo
	{
		public readonly string Moniker;
		public readonly uint Cookie;
		public readonly object DocData;
		public readonly IVsHierarchy Hierarchy;
		public readonly uint ItemId;

		public DocumentInfo(string moniker, uint cookie, object docData, IVsHierarchy hierarchy, uint itemId)
		{
			Moniker = moniker;
			Cookie = cookie;
			DocData = docData;
			Hierarchy = hierarchy;
			ItemId = itemId;
		}

		/// <summary>
		/// The document data is either the buffer itself or an IVsTextBufferProvider that supplies
		/// one. When it is neither, the result is null and the registry does not keep the document.
		/// </summary>
		public IVsTextLines TextLines
		{
			get
			{
				IVsTextLines lines = DocData as IVsTextLines;
				if (lines == null)
				{
					var provider = DocData as Microsoft.VisualStudio.Shell.Interop.IVsTextBufferProvider;
					if (provider != null)
						provider.GetTextBuffer(out lines);
				}
				return lines;
			}
		}
	}

	/// <summary>
	/// Receives running document table callbacks, turns them into registry updates and owner
	/// events, and records which cookie and frame were shown last.
	/// </summary>
	private class DocumentTableListener : IVsRunningDocTableEvents, IDisposable
	{
		public readonly DocumentTracker Owner;
		readonly IVsRunningDocumentTable _table;
		readonly IVsSolution _solution;
		readonly DocumentRegistry _mapper;
		IVsWindowFrame _currentFrame;

		public string SolutionFile
		{
			get
			{
				// The second out value of GetSolutionInfo is the solution file path. The directory
				// and options values are discarded.
				_solution.GetSolutionInfo(out var location, out var solution, out var options);
				return solution;
			}
		}

		/// <summary>
		/// The subscription cookie that Dispose needs in order to unsubscribe. For OpenCookie,
		/// uint.MaxValue means no window is current.
		/// </summary>
		readonly uint _cookie = uint.MaxValue;
		uint OpenCookie = uint.MaxValue;

		public DocumentTableListener(DocumentTracker owner)
		{
			Owner = owner;
			_table = Owner._package.GetService<SVsRunningDocumentTable, IVsRunningDocumentTable>();
			_solution = Owner._package.GetService<SVsSolution, IVsSolution>();
			// Building the registry after subscribing seeds it with documents and frames that were
			// already open before the listener existed.
			_table.AdviseRunningDocTableEvents(this, out _cookie);
			_mapper = new DocumentRegistry(owner, _table);
		}

		public TrackedDocument[] Documents => _mapper.GetAllDocuments();

		int IVsRunningDocTableEvents.OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining,
			uint dwEditLocksRemaining)
		{
			return VSConstants.S_OK;
		}

		int IVsRunningDocTableEvents.OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining,
			uint dwEditLocksRemaining)
		{
			return VSConstants.S_OK;
		}

		int IVsRunningDocTableEvents.OnAfterSave(uint docCookie)
		{
			// Saves of untracked documents yield null here, and DocumentSaved is still raised with
			// that null, so handlers must accept a null document.
			TrackedDocument doc = _mapper.GetDocument(docCookie, false);
			doc?.OnSaved();
			Owner.OnDocumentSaved(doc);
			return VSConstants.S_OK;
		}

		int IVsRunningDocTableEvents.OnAfterAttributeChange(uint docCookie, uint grfAttribs)
		{
			// The rename applies only when the changed attributes equal exactly RDTA_MkDocument.
			// The new moniker is read back from the table.
			if (grfAttribs == (uint)__VSRDTATTRIB.RDTA_MkDocument)
				_mapper.GetDocument(docCookie, false)?.Rename(_mapper.GetMoniker(docCookie));
			return VSConstants.S_OK;
		}

		int IVsRunningDocTableEvents.OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow,
			IVsWindowFrame pFrame)
		{
			// DocumentWindowShown fires only when the shown cookie differs from the previous one.
			// For example, showing A, then A again, then B raises the event for the first A and
			// for B only.
			bool cookieChanged = OpenCookie != docCookie;
			OpenCookie = docCookie;
			ActiveFrame = pFrame;

			TrackedDocument doc;
			// A document is created only on a frame's first show. Later shows reuse whatever the
			// registry already holds.
			if (fFirstShow == 1)
			{
				doc = _mapper.GetDocument(docCookie, true);
				if (doc != null)
				{
					// A document that already has a visible frame gains the new frame without a
					// lifecycle notification. Only the transition from zero frames to one counts
					// as activation.
					bool wasHidden = !doc.IsShown;
					doc.TrackWindowFrame(pFrame, true);
					if (wasHidden)
						Owner.OnLifecycleChanged(new NotificationEventArgs.DetailedNotificationEventArgs(doc, doc.Info));
				}
			}
			else
				doc = _mapper.GetDocument(docCookie, false);

			if (cookieChanged && doc != null)
				Owner.OnDocumentWindowShown(docCookie, doc, pFrame);

			return VSConstants.S_OK;
		}

		public TrackedDocument CurrentDocument => _mapper.GetDocument(this.OpenCookie, false);

		public IVsWindowFrame ActiveFrame
		{
			get { return _currentFrame; }
			private set { _currentFrame = value; }
		}

		int IVsRunningDocTableEvents.OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
		{
			// Hiding the current document or frame clears them, so CurrentDocument and
			// ActiveWindowFrame never point at a closed window.
			if (docCookie == OpenCookie)
				OpenCookie = uint.MaxValue;

			if (pFrame == ActiveFrame)
				ActiveFrame = null;

			TrackedDocument tracked = _mapper.GetDocument(docCookie, false);
			if (tracked != null)
			{
				tracked.TrackWindowFrame(pFrame, false);
				// Once the last frame is gone, the simple notification goes out before removal.
				// RemoveDocument then closes the document, which raises its Closed event.
				if (!tracked.IsShown)
				{
					Owner.OnLifecycleChanged(new NotificationEventArgs.SimpleNotificationEventArgs(tracked));
					_mapper.RemoveDocument(docCookie, tracked);
				}
			}

			// This is raised even when the cookie was not tracked, in which case tracked is null.
			Owner.OnDocumentWindowHidden(docCookie, tracked, pFrame);
			return VSConstants.S_OK;
		}

		public void Dispose()
		{
			// Unsubscribes first, so no further callbacks arrive while the remaining documents are
			// closed and raise Closed.
			_table.UnadviseRunningDocTableEvents(_cookie);
			foreach (var doc in _mapper.GetAllDocuments())
				doc.Close();
		}

		public OpenDocument2 FindDocument(IVsTextLines buffer)
		{
			return _mapper.FindByTextLines(buffer);
		}

		public OpenDocument2 FindDocumentByCookie(uint cookie)
		{
			return _mapper.FindByCookie(cookie);
		}
	}

	private struct WindowFrameInfo
	{
		public readonly IVsWindowFrame Frame;
		public readonly uint Cookie;

		public WindowFrameInfo(IVsWindowFrame frame, uint cookie)
		{
			Frame = frame;
			Cookie = cookie;
		}
	}

	/// <summary>
	/// Holds two dictionaries, by cookie and by buffer, that are updated together under a lock on
	/// _documents so that both always refer to the same instances.
	/// </summary>
	private class DocumentRegistry
	{
		readonly Dictionary<uint, TrackedDocument> _documents;
		readonly Dictionary<IVsTextLines, TrackedDocument> _documentsByTextLines;
		readonly DocumentTracker _owner;
		IVsRunningDocumentTable _table;

		public DocumentRegistry(DocumentTracker owner, IVsRunningDocumentTable table)
		{
			_documentsByTextLines = new Dictionary<IVsTextLines, TrackedDocument>();
			_owner = owner;
			_table = table;
			_documents = EnumerateRunningDocuments().Select(info => new TrackedDocument(owner, info)).ToOverridingDictionary(doc => doc.Cookie, null);

			// Attaches frames that are already open, so that IsShown reflects the windows present
			// before tracking started.
			foreach (var frame in EnumerateWindowFrames())
				_documents.GetOrDefault(frame.Cookie)?.TrackWindowFrame(frame.Frame, true);

			// Iterates over a copy so entries can be removed. Documents with no frame or no buffer
			// are dropped, and the rest are indexed by buffer.
			foreach (var item in _documents.ToArray())
			{
				if (!item.Value.IsShown || item.Value.TextLines == null)
					_documents.Remove(item.Key);
				else
					_documentsByTextLines[item.Value.TextLines] = item.Value;
			}
		}

		public IEnumerable<DocumentInfo> EnumerateRunningDocuments()
		{
			ErrorHandler.ThrowOnFailure(_table.GetRunningDocumentsEnum(out var enumerator));
			var cookies = new uint[1];
			// Fetches one cookie per call and stops when Next fails or returns nothing.
			while (ErrorHandler.Succeeded(enumerator.Next(1, cookies, out var fetched)) && fetched == 1)
			{
				var info = GetDocumentInfo(cookies[0]);
				// A failed GetDocumentInfo yields a default struct whose Moniker is null, so this
				// skips entries that could not be read.
				if (info.Moniker == null)
					continue;
				yield return info;
			}
		}

		public IEnumerable<WindowFrameInfo> EnumerateWindowFrames()
		{
			ErrorHandler.ThrowOnFailure(_owner._package.GetService<SVsUIShell, IVsUIShell>().GetDocumentWindowEnum(out var enumerator));
			var frames = new IVsWindowFrame[1];
			while (enumerator.Next(1, frames, out var fetched) == VSConstants.S_OK && fetched == 1)
			{
				var frame = frames[0];
				// Frames that do not report a document cookie, or whose value will not convert to
				// uint, are skipped instead of aborting the enumeration.
				if (ErrorHandler.Failed(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out var value)) || value == null)
					continue;

				uint cookie;
				try
				{
					cookie = Convert.ToUInt32(value);
				}
				catch
				{
					continue;
				}

				yield return new WindowFrameInfo(frame, cookie);
			}
		}

		/// <summary>
		/// Looks up under the lock. When create is set and nothing is found, it builds the document
		/// outside the lock and checks again inside it, so a concurrent creator's instance wins and
		/// both dictionaries stay consistent.
		/// </summary>
		public TrackedDocument GetDocument(uint cookie, bool create)
		{
			TrackedDocument doc;
			lock (_documents)
				doc = _documents.GetOrDefault(cookie);

			if (doc == null && create)
			{
				var info = GetDocumentInfo(cookie);
				if (info.Moniker == null)
					return null;

				doc = new TrackedDocument(_owner, info);
				// Documents without a text buffer are never tracked, so callers get null.
				if (doc.TextLines == null)
					return null;

				lock (_documents)
				{
					if (_documents.TryGetValue(cookie, out var existing))
						return existing;

					_documents[cookie] = doc;
					if (doc.TextLines != null)
						_documentsByTextLines[doc.TextLines] = doc;
				}
			}

			return doc;
		}

		public string GetMoniker(uint cookie)
		{
			return GetDocumentInfo(cookie).Moniker;
		}

		public DocumentInfo GetDocumentInfo(uint cookie)
		{
			// The document data pointer is written into the holder's Handle and wrapped in a
			// managed object before the using block disposes the holder.
			using (var docData = new DocumentDataHolder())
			{
				if (ErrorHandler.Failed(_table.GetDocumentInfo(cookie, out var flags, out var readLocks, out var editLocks, out var moniker, out var hierarchy, out var itemId, out docData.Handle)))
					return default(DocumentInfo);

				return new DocumentInfo(moniker, cookie, Marshal.GetObjectForIUnknown(docData.Handle), hierarchy, itemId);
			}
		}

		public void RemoveDocument(uint cookie, TrackedDocument doc)
		{
			lock (_documents)
			{
				_documents.Remove(cookie);
				if (doc.TextLines != null)
					_documentsByTextLines.Remove(doc.TextLines);
			}

			// Close runs outside the lock, so Closed handlers can call back into the registry.
			doc.Close();
		}

		public TrackedDocument[] GetAllDocuments()
		{
			lock (_documents)
				return _documents.Values.ToArray();
		}

		public TrackedDocument FindByTextLines(IVsTextLines buffer)
		{
			// A null buffer cannot be a dictionary key, so it returns null directly.
			if (buffer == null)
				return null;

			lock (_documents)
				return _documentsByTextLines.GetOrDefault(buffer);
		}

		public OpenDocument2 FindByCookie(uint cookie)
		{
			lock (_documents)
				return _documents.GetOrDefault(cookie);
		}
	}

	/// <summary>
	/// Wraps one open document's text buffer and window frames. It exposes text reads, edits,
	/// change events, the dirty state and the buffer's language service.
	/// </summary>
	public class OpenDocument2 : IDebugSessionSink, IDocumentHandle, ITextBufferAccess
	{
		readonly DocumentTracker _tracker;
		public readonly IVsTextLines TextLines;
		public readonly uint Cookie;
		IDocumentHandle2 _annotation;
		readonly DocumentPropertyBag _properties;
		TextLinesListener _textLinesListener;
		/// <summary>
		/// The frames currently showing this document. A HashSet ignores duplicate show
		/// notifications for the same frame.
		/// </summary>
		readonly HashSet<IVsWindowFrame> _frames = new HashSet<IVsWindowFrame>();

		public DocumentPath Path { get; private set; }

		public IDocumentHandle AsDocumentHandle()
		{
			return this;
		}

		DocumentBase IDocumentHandle.Document => this;

		public ILanguageServiceExtensions LanguageService
		{
			get
			{
				if (TextLines == null)
					return null;

				// Resolves the buffer's language service ID against the services registered with
				// the tracker. An unknown ID gives null.
				if (ErrorHandler.Failed(TextLines.GetLanguageServiceID(out var guid)))
					return null;

				return _tracker._languageServices.GetOrDefault(guid);
			}
			set
			{
				var lines = TextLines;
				if (lines == null)
					return;

				// Assigning null sets the empty GUID as the buffer's language service ID.
				Guid guid = value?.GetType().GUID ?? default(Guid);
				lines.SetLanguageServiceID(ref guid);
			}
		}

		ILanguageServiceExtensions IDebugSessionSink.Extensions
		{
			set { LanguageService = value; }
		}

		public OpenDocument2(DocumentTracker tracker, DocumentInfo info)
		{
			_tracker = tracker;
			Cookie = info.Cookie;
			// Only the moniker is known at creation, so the other path parts start as null.
			Path = new DocumentPath(info.Moniker, null, null);
			TextLines = info.TextLines;
		}

		public override string ToString()
		{
			return Path.ToString();
		}

		public event SenderEventHandler<DocumentBase, EventArgs> Saved;
		public event SenderEventHandler<DocumentBase, EventArgs> Closed;
		public event SenderEventHandler<DocumentBase, FilePathEventArgs> Renamed;

		internal void TrackWindowFrame(IVsWindowFrame frame, bool shown)
		{
			if (frame == null)
				return;

			if (shown)
			{
				_frames.Add(frame);
				return;
			}

			_frames.Remove(frame);
		}

		public bool IsShown => _frames.Count > 0;

		protected void OnSaved()
		{
			Saved?.Invoke(this, EventArgs.Empty);
		}

		protected void OnClosed()
		{
			Closed?.Invoke(this, EventArgs.Empty);
		}

		protected void OnRenamed(string newPath)
		{
			if (newPath == null)
				return;

			DocumentPath oldPath = Path;
			// The target ID is carried over from the old path, and only the file part changes. A
			// null new path leaves the document unchanged.
			Path = new DocumentPath(newPath, Path.TargetID, null);
			Renamed?.Invoke(this, new FilePathEventArgs(oldPath, Path));
		}

		public IDocumentHandle2 Annotation
		{
			get { return _annotation; }
			set { _annotation = value; }
		}

		public bool IsDirty
		{
			get
			{
				var docData = TextLines as IVsPersistDocData;
				// A buffer that does not implement IVsPersistDocData, or whose dirty query fails,
				// counts as clean.
				if (docData != null && ErrorHandler.Succeeded(docData.IsDocDataDirty(out var dirty)) && dirty != 0)
					return true;
				return false;
			}
		}

		public DocumentPropertyBag Properties => _properties;

		public event Action<TextLinesChange> TextChanged
		{
			// The buffer's change connection is made lazily, on the first subscription. Removing
			// handlers does not disconnect it; DisposeListener does that when the document closes.
			add
			{
				if (_textLinesListener == null)
					_textLinesListener = new TextLinesListener(TextLines);
				_textLinesListener.Changed += value;
			}
			remove
			{
				if (_textLinesListener != null)
					_textLinesListener.Changed -= value;
			}
		}

		protected void DisposeListener()
		{
			ActionDisposable.DisposeAndClear(ref _textLinesListener);
		}

		public int LineCount
		{
			get
			{
				// COM failures are turned into exceptions here and in GetLineLength and GetText.
				ErrorHandler.ThrowOnFailure(TextLines.GetLineCount(out var count));
				return count;
			}
		}

		public int GetLineLength(int line)
		{
			ErrorHandler.ThrowOnFailure(TextLines.GetLengthOfLine(line, out var length));
			return length;
		}

		public string GetText(SourceRange range)
		{
			// The range start is inclusive and its end is exclusive, matching GetLineText's start
			// and end parameters.
			ErrorHandler.ThrowOnFailure(TextLines.GetLineText(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset, out var text));
			return text;
		}

		public void ApplyEdit(TextChange change)
		{
			string text = change.NewText ?? "";
			if (change.LineEndings == TextChange.LineEndingMode.Normalize)
			{
				string lineEnding = null;
				try
				{
					if (change.Range.InclusiveStart.Line >= LineCount - 1)
						lineEnding = TextLinesExtensions.GetLineEnding(TextLines, 0);
					else
						lineEnding = TextLinesExtensions.GetLineEnding(TextLines, change.Range.InclusiveStart.Line);
				}
				catch
				{
				}

				if (lineEnding != null)
				{
					// Collapses all line breaks to \n and expands them to \r\n only when the
					// sampled ending is \r\n. For example, "a\r\nb" with a \n ending becomes
					// "a\nb".
					text = text.Replace("\r\n", "\n");
					if (lineEnding == "\r\n")
						text = text.Replace("\n", "\r\n");
				}
			}

			// ReplaceLines takes a BSTR pointer and a character count. The BSTR is freed in
			// finally even when the call throws, and the returned span is ignored.
			IntPtr bstr = Marshal.StringToBSTR(text);
			try
			{
				ErrorHandler.ThrowOnFailure(TextLines.ReplaceLines(change.Range.InclusiveStart.Line, change.Range.InclusiveStart.CharOffset, change.Range.ExclusiveEnd.Line, change.Range.ExclusiveEnd.CharOffset, bstr, text.Length, new TextSpan[1]));
			}
			finally
			{
				Marshal.FreeBSTR(bstr);
			}
		}

		/// <summary>
		/// Connects to the buffer's IVsTextLinesEvents connection point and forwards each text
		/// change as a TextLinesChange.
		/// </summary>
		private class TextLinesListener : IVsTextLinesEvents, IDisposable
		{
			readonly IConnectionPoint _connectionPoint;
			readonly uint _adviseCookie;

			public event Action<TextLinesChange> Changed;

			public TextLinesListener(IVsTextLines lines)
			{
				Guid guid = typeof(IVsTextLinesEvents).GUID;
				((IConnectionPointContainer)lines).FindConnectionPoint(ref guid, out _connectionPoint);
				_connectionPoint.Advise(this, out _adviseCookie);
			}

			public void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
			{
				// Only the first entry of the change array is converted. It gives the start
				// position and the old and new end positions of the edit.
				TextLineChange change = pTextLineChange[0];
				var start = new SourceCoordinates(change.iStartLine, change.iStartIndex);
				var oldEnd = new SourceCoordinates(change.iOldEndLine, change.iOldEndIndex);
				var newEnd = new SourceCoordinates(change.iNewEndLine, change.iNewEndIndex);
				Changed?.Invoke(new TextLinesChange(start, oldEnd, newEnd));
			}

			public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
			{
			}

			public void Dispose()
			{
				_connectionPoint?.Unadvise(_adviseCookie);
			}
		}
	}

	/// <summary>
	/// Exposes the protected save, close and rename notifications to the listener, and keeps the
	/// table information the document was created from.
	/// </summary>
	private class TrackedDocument : OpenDocument2
	{
		public readonly DocumentInfo Info;

		public TrackedDocument(DocumentTracker tracker, DocumentInfo info)
			: base(tracker, info)
		{
			Info = info;
		}

		/// <summary>
		/// Detaches the buffer change listener before raising Closed.
		/// </summary>
		public void Close()
		{
			DisposeListener();
			OnClosed();
		}

		public new void OnSaved()
		{
			base.OnSaved();
		}

		public void Rename(string newPath)
		{
			OnRenamed(newPath);
		}
	}
}
