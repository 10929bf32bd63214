/*
 * Supplies inter-line adornments for one editor view in two ways. OverLineTagger answers tag
 * requests by asking the current AnnotationSource for adornments in the requested ranges and
 * wrapping each one in an OverLineTagSpan, which reserves height above a line and creates or
 * releases its WPF element when the editor asks. OverLineSpaceAgent draws a second set of elements
 * straight onto an adornment layer for each formatted line, taken from the annotation source, from
 * disassembly address settings, or from the annotation lists enabled through SetTracking. Buffer
 * edits are fed to each tracked list's AdornmentTracker so those lists' positions can be mapped to
 * current lines. Source-change notifications are posted to a synchronization context captured in
 * the tagger's constructor before TagsChanged is raised for the whole snapshot.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SourceRange = ZalmeZa.Editor.Coordinates.SourceRange;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;

/// <summary>
/// Built per view and buffer; the constructor subscribes to the view, the buffer and the
/// ServiceHub, and OnTextViewClosed undoes the view, buffer and annotation subscriptions.
/// </summary>
class OverLineTagger : ITagger<InterLineAdornmentTag>
{
	/// <summary>
	/// Compared with the buffer's content type name to switch the space agent into address-based
	/// lookup.
	/// </summary>
	public const string DisassemblyContentType = "Disassembly";

	private Microsoft.VisualStudio.Text.ITextBuffer buffer;
	ITextView textView;
	ServiceHub _serviceHub;
	AnnotationSource _annotationSource;
	/// <summary>
	/// Captured in the constructor; InvalidateTags posts to it, so TagsChanged is raised on the
	/// constructing thread even when a source reports changes from elsewhere.
	/// </summary>
	SynchronizationContext _guiThreadContext;

	/// <summary>
	/// MEF picks up these field exports; the name equals OverLineSpaceAgent.AdornmentLayerName,
	/// which is how the constructor finds the manager and layer, and Order puts the layer after the
	/// selection and before the text.
	/// </summary>
	[Export(typeof(SpaceReservationManagerDefinition))]
	[Name("VisualGDBOverLineAdornments")]
	[Order(After = "Selection", Before = "Text")]
	SpaceReservationManagerDefinition OverLineAnnotationManagerDefinition;

	[Export(typeof(AdornmentLayerDefinition))]
	[Name("VisualGDBOverLineAdornments")]
	AdornmentLayerDefinition OverLineAnnotationAdornmentLayerDefinition;

	readonly OverLineSpaceAgent _spaceAgent;
	event EventHandler<SnapshotSpanEventArgs> TagsChangedHandler;

	/// <summary>
	/// Resolved once in the constructor; while null, SetTracking ignores every call.
	/// </summary>
	public string FilePath;

	/// <summary>
	/// Reads the IVsTextBuffer stored in the buffer's properties; the IVsTextLines route is tried
	/// first, then IPersistFileFormat.GetCurFile, and null results when the property is missing or
	/// supports neither interface.
	/// </summary>
	public string GetFilePath()
	{
		IVsTextBuffer vsTextBuffer;
		buffer.Properties.TryGetProperty(typeof(IVsTextBuffer), out vsTextBuffer);

		var lines = vsTextBuffer as IVsTextLines;
		if (lines != null)
			return VisualGdbLanguageService.GetDocumentPath(lines);

		var per = vsTextBuffer as IPersistFileFormat;
		if (per != null)
		{
			per.GetCurFile(out var path, out var format);
			return path;
		}

		return null;
	}

	/// <summary>
	/// One entry per tracked annotation list, keyed by the list itself, so enabling a list again
	/// replaces its entry.
	/// </summary>
	private Dictionary<OverLineAnnotatable, OverLineTagger.OverLineEntry> _layers = new Dictionary<OverLineAnnotatable, OverLineEntry>();

	internal OverLineTagger(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer )
	{
		this.textView = textView;
		this.buffer = buffer;
		textView.Closed += new EventHandler(OnTextViewClosed);
		buffer.Changed += Buffer_Changed;

		FilePath = GetFilePath();
		// Creating a WinForms control installs a WinForms synchronization context on this thread
		// if none is present, so Current is non-null afterwards; the control itself is disposed at
		// once.
		using (var dummyControl = new System.Windows.Forms.Control())
		{
			dummyControl.CreateControl();
			_guiThreadContext = System.Threading.SynchronizationContext.Current;
			if (_guiThreadContext == null)
				throw new Exception("Cannot get synchronization context of the GUI thread");
		}

		bool isInDissassembly = (buffer.ContentType?.TypeName == DisassemblyContentType);
		_serviceHub = ServiceHub.GetOrCreate(textView, buffer);
		_serviceHub?.Subscribe<AnnotationSource>(OnAnnotationSourceChanged, true);

		// The space agent exists only for WPF views where both the reservation manager and the
		// layer are found; otherwise _spaceAgent stays null.
		if (textView is IWpfTextView wpfView)
		{
			var ixviro = wpfView.GetSpaceReservationManager(OverLineSpaceAgent.AdornmentLayerName);
			var alr = wpfView.GetAdornmentLayer(OverLineSpaceAgent.AdornmentLayerName);
			if (ixviro != null && alr != null)
				_spaceAgent = new OverLineSpaceAgent(wpfView, ixviro, alr, _serviceHub, isInDissassembly, this);
		}
	}

	/// <summary>
	/// Moves the InvalidateTags handler from the old source to the new one, then invalidates even
	/// when the new source is null so tags from the old source are withdrawn.
	/// </summary>
	private void OnAnnotationSourceChanged(AnnotationSource newSource)
	{
		if (_annotationSource != null)
			_annotationSource.RemoveChangedHandler(InvalidateTags);
		_annotationSource = newSource;
		if (newSource != null)
			newSource.AddChangedHandler(InvalidateTags);
		InvalidateTags();
	}

	private void InvalidateTags()
	{
		_guiThreadContext.Post((o) => RebuildAnnotationTags(o), null);
	}

	public event EventHandler<SnapshotSpanEventArgs> TagsChanged
	{
		add { TagsChangedHandler += value; }
		remove { TagsChangedHandler -= value; }
	}

	public IEnumerable<ITagSpan<InterLineAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0)
			return Enumerable.Empty<ITagSpan<InterLineAdornmentTag>>();

		var ranges = spans.Select(span=>ToSourceRange(span)).ToArray();
		
		var snapshot = textView.TextSnapshot;

		var rv=new List<ITagSpan<InterLineAdornmentTag>>();

		foreach(var item in (_annotationSource?.GetAdornmentsForRanges(ranges)).EnsureNotNull())
		{
			try
			{
				var coords = item.GetSourceCoordinates();
				if (coords.Line < snapshot.LineCount)
				{
					var offset = snapshot.GetLineFromLineNumber(coords.Line).Start + coords.CharOffset;
					rv.Add(new OverLineTagSpan(new Microsoft.VisualStudio.Text.SnapshotSpan(snapshot, (int)offset, 0), item));
				}
			}
			catch(Exception ex)
			{
				Diagnostics2.Log.Error(ex, "Failed to apply adornment list");
			}
		}

		return rv;
	}

	public static SourceRange ToSourceRange(SnapshotSpan span)
	{
		return new SourceRange(ToSourceCoordinates(span.Start), ToSourceCoordinates(span.End));
	}

	/// <summary>
	/// Line number plus offset from the line start, e.g. position 124 on a line starting at 120
	/// gives offset 4.
	/// </summary>
	public static SourceCoordinates ToSourceCoordinates(SnapshotPoint pt)
	{
		return new SourceCoordinates(pt.GetContainingLine().LineNumber, pt.Position - pt.GetContainingLine().Start.Position);
	}

	/// <summary>
	/// Same conversion as ToSourceCoordinates, but reports false when no line is found instead of
	/// failing.
	/// </summary>
	private static bool TryGetSourceCoordinates(ITextSnapshot snapshot, int position, out SourceCoordinates coordinates)
	{
		var line = snapshot.GetLineFromPosition(position);
		if (line == null)
		{
			coordinates = default(SourceCoordinates);
			return false;
		}
		coordinates = new SourceCoordinates(line.LineNumber, position - line.Start);
		return true;
	}

	/// <summary>
	/// For each text change, the old start, old end and new end are converted once, on the first
	/// entry that has a tracker, and the same values go to every tracker. If a conversion fails,
	/// that entry is skipped and the next one tries the conversion again.
	/// </summary>
	private void Buffer_Changed(object sender, TextContentChangedEventArgs e)
	{
		if (_layers.Count == 0)
			return;

		foreach (var ch in e.Changes)
		{
			SourceCoordinates oldStart = default(SourceCoordinates), oldEnd = default(SourceCoordinates), newEnd = default(SourceCoordinates);
			bool success = false;

			foreach (var layer in _layers.Values)
				if (layer.tracker != null)
				{
					if (!success)
					{
						if (!TryGetSourceCoordinates(e.Before, ch.OldPosition, out oldStart) ||
							!TryGetSourceCoordinates(e.Before, ch.OldEnd, out oldEnd) ||
							!TryGetSourceCoordinates(e.After, ch.NewEnd, out newEnd))
							continue;
						success = true;
					}
					layer.tracker.OnTextChanged(oldStart, oldEnd, newEnd);
				}
		}
	}
	
	void OnTextViewClosed(object sender, EventArgs e)
	{
		textView.Closed -= OnTextViewClosed;
		buffer.Changed -= Buffer_Changed;
		if (_annotationSource != null)
			_annotationSource.RemoveChangedHandler(InvalidateTags);
		_annotationSource = null;
		foreach (var list in _layers.Keys)
			list.OverLineAnnotationsChanged -= List_OverLineAnnotationsChanged;
		_layers.Clear();
	}

	/// <summary>
	/// Enables or disables the layer of adornments based on the annotation list
	/// </summary>
	public void SetTracking(OverLineAnnotatable list, bool isVisible)
	{
		if (list == null || FilePath == null)
			return;

		if (isVisible)
		{
			var mode = list.GetMode(FilePath);
			if (mode == AnnotationMode.Hidden)
				return;

			// A new entry means a new tracker in Assembly mode, so edits recorded by a previous
			// tracker for this list are dropped.
			var state = new OverLineEntry(list, mode);
			_layers[list] = state;
			// Any earlier subscription is removed first, so enabling a list twice subscribes once.
			list.OverLineAnnotationsChanged -= List_OverLineAnnotationsChanged;
			list.OverLineAnnotationsChanged += List_OverLineAnnotationsChanged;
		}
		else
		{
			list.OverLineAnnotationsChanged -= List_OverLineAnnotationsChanged;
			_layers.Remove(list);
		}

		_spaceAgent.RebuildAdornments();
	}

	internal void DetachAll()
	{
		// Keys are copied first because SetTracking(false) removes entries from _layers during the
		// loop.
		foreach (var layer in _layers.Keys.ToArray())
			SetTracking(layer, false);
	}

	private void List_OverLineAnnotationsChanged()
	{
		_spaceAgent.RebuildAdornments();
	}

	/// <summary>
	/// Returns true if we have any annotations to show
	/// </summary>
	public bool HasEntries => _layers.Count > 0;

	/// <summary>
	/// Read by OverLineSpaceAgent.AddTrackedAdornments for every line it lays out.
	/// </summary>
	internal IEnumerable<OverLineEntry> Entries => _layers.Values;

	/// <summary>
	/// Reports the whole current snapshot as changed so the editor queries GetTags again
	/// everywhere; the unused parameter matches the callback shape that Post expects, and failures
	/// are only logged.
	/// </summary>
	void RebuildAnnotationTags(object dummy = null)
	{
		try
		{
			var snapshot = textView.TextSnapshot;
			TagsChangedHandler?.Invoke(this, new SnapshotSpanEventArgs(new Microsoft.VisualStudio.Text.SnapshotSpan(snapshot, 0, snapshot.Length)));
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to report changed adornment tags");
		}
	}

	/// <summary>
	/// The tracker exists only in Assembly mode; with a null tracker, Buffer_Changed and
	/// AddTrackedAdornments use the list's coordinates without adjustment.
	/// </summary>
	internal class OverLineEntry
	{
		public readonly OverLineAnnotatable annotations;
		public readonly AdornmentTracker tracker;

		public OverLineEntry(OverLineAnnotatable list, AnnotationMode mode)
		{
			annotations = list;
			if (mode == AnnotationMode.Assembly)
				tracker = new AdornmentTracker();
		}
	}
}

/// <summary>
/// Carries one adornment as a zero-length span whose tag places it above the line, with the height
/// taken from GetHeight when the span is built; the editor calls CreateUIElement to make the
/// element and OnAdornmentRemoved to release it.
/// </summary>
class OverLineTagSpan : ITagSpan<InterLineAdornmentTag>
{
	readonly InterLineAdornmentTag _tag;

	private readonly Microsoft.VisualStudio.Text.SnapshotSpan _span;
	private readonly AdornmentSource _annotation;

	public InterLineAdornmentTag Tag => _tag;
	public SnapshotSpan Span => _span;
	public OverLineTagSpan(SnapshotSpan span, AdornmentSource annotation)
	{
		_tag = new InterLineAdornmentTag(new InterLineAdornmentFactory(CreateUIElement), true, annotation.GetHeight(), HorizontalPositioningMode.TextRelative, 0, OnAdornmentRemoved);
		_span = span;
		_annotation = annotation;
	}

	/// <summary>
	/// Only FrameworkElements are handed back to ReleaseElement.
	/// </summary>
	private void OnAdornmentRemoved(object tag, UIElement element)
	{
		if (element is FrameworkElement whole)
            _annotation.ReleaseElement(whole);
	}

	UIElement CreateUIElement(InterLineAdornmentTag c, IWpfTextView v, SnapshotPoint point)
	{
		var rv = _annotation.CreateElement();
		if (rv is FrameworkElement fwe)
		{
			fwe.SizeChanged += Fwe_SizeChanged;
		}
		return rv;
	}

	private void Fwe_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		
	}

	public void OnSourceChanged(object sender, EventArgs e)
	{
		
	}
}

/// <summary>
/// Registers itself with the space reservation manager when the first element is placed, and lays
/// out behind-text elements in PositionAndDisplay so they avoid space the editor asks for.
/// </summary>
class OverLineSpaceAgent : ISpaceReservationAgent
{
	/// <summary>
	/// Must equal the Name on the tagger's MEF exports so the manager and layer can be found.
	/// </summary>
	public const string AdornmentLayerName = "VisualGDBOverLineAdornments";

	IWpfTextView view;
	ISpaceReservationManager spaceReservationManager;
	IAdornmentLayer _adornmentLayer;

	readonly OverLineTagger Tagger;
	EventHandler _lostFocusHandlers, _gotFocusHandlers;

	/// <summary>
	/// Set on the first element placed, so AddAgent is called at most once; this class never resets
	/// it.
	/// </summary>
	bool _areAdornmentsActive;
	AnnotationSource _annotationSource;
	AdornmentSettings _adornmentSettings;
	readonly bool _isInDisassembly;

	public event EventHandler LostFocus
	{
		add => _lostFocusHandlers += value;
		remove => _lostFocusHandlers -= value;
	}

	public event EventHandler GotFocus
	{
		add => _gotFocusHandlers += value;
		remove => _gotFocusHandlers -= value;
	}

	/// <summary>
	/// Both checks consider only behind-text elements in _activeElements.
	/// </summary>
	public bool IsMouseOver => _activeElements.FirstOrDefault(e => e.IsMouseOver) != null;
	public bool HasFocus => _activeElements.FirstOrDefault(f => f.IsFocused) != null;

	HashSet<UIElement> _liveAdornments = new HashSet<UIElement>();
	/// <summary>
	/// Behind-text elements now in the layer; PositionAndDisplay lays out exactly these, and
	/// OnAdornmentRemoved takes them out.
	/// </summary>
	HashSet<FrameworkElement> _activeElements = new HashSet<FrameworkElement>();

	public OverLineSpaceAgent(IWpfTextView view, ISpaceReservationManager spaceReservationManager,
		IAdornmentLayer layer, ServiceHub serviceHub, bool isInDisassembly, OverLineTagger tagger)
	{
		this.view = view;
		this.spaceReservationManager = spaceReservationManager;
		this._adornmentLayer = layer;
		Tagger = tagger;
		_isInDisassembly = isInDisassembly;

		view.LayoutChanged += OnLayoutChanged;
		serviceHub?.Subscribe<AnnotationSource>(OnAnnotationSourceChanged, true);

		// Settings are looked up only in disassembly views; the handler is attached only when a
		// settings service exists, but OnAdornmentSettingsChanged runs either way, leaving
		// _adornmentSettings null when there is none.
		if (_isInDisassembly)
		{
			var settingsService = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true)?.GetCppLanguageServiceInstance()?.InnerService?.Settings;
			if (settingsService != null)
				settingsService.AddAdornmentSettingsHandler(OnAdornmentSettingsChanged);
			OnAdornmentSettingsChanged(settingsService?.GetAdornmentSettings());
		}
	}

	/// <summary>
	/// Same handler swap as in the tagger; any layout change the source reports rebuilds every
	/// adornment.
	/// </summary>
	private void OnAnnotationSourceChanged(AnnotationSource newSource)
	{
		if (_annotationSource != null)
			_annotationSource.RemoveLayoutChangedHandler(RebuildAdornments);
		_annotationSource = newSource;
		if (newSource != null)
			newSource.AddLayoutChangedHandler(RebuildAdornments);
		RebuildAdornments();
	}

	private void OnAdornmentSettingsChanged(AdornmentSettings newSettings)
	{
		if (_adornmentSettings != null)
			_adornmentSettings.RemoveChangedHandler(RebuildAdornments);
		_adornmentSettings = newSettings;
		if (newSettings != null)
			newSettings.AddChangedHandler(RebuildAdornments);
		RebuildAdornments();
	}

	/// <summary>
	/// Wipes out all annotations and re-populates them from active sources
	/// </summary>
	internal void RebuildAdornments()
	{
		using (Diagnostics2.Log.Measure("Rebuild all adornments", 5))
		{
			try
			{
				_adornmentLayer.RemoveAllAdornments();

				foreach (var line in view.TextViewLines)
				{
					UpdateAdornmentsForLine(line);
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to rebuild over-line adornments");
			}
		}
	}

	private void UpdateAdornmentsForLine(ITextViewLine line)
	{
		// Fields are copied to locals so one pass over the line uses one source and one settings
		// object throughout.
		var annotationSource = _annotationSource;
		var adornmentSettings = _adornmentSettings;

		//Don't do anything if no annotations
		if ((annotationSource == null || !annotationSource.HasOverLineAdornments()) && adornmentSettings == null && !Tagger.HasEntries)
			return;

		if (!line.IsValid)
			return;

		var lineSpan = new SnapshotSpan(line.Start, line.End);
		//This is actually source range
		var estimatedEditorRange = OverLineTagger.ToSourceRange(lineSpan);

		List<OverLineAdornment> elementsFromRange=null;
		
		using (Diagnostics2.Log.Measure("Lookup adornments for line starting at " + line.Start.Position, 5))
		{
			// Disassembly lines are matched by the number before the first space or tab, e.g. a
			// line made of a number, a tab and an instruction has only the number parsed; when
			// parsing fails or no separator exists, ulong.MaxValue is passed on as the address.
			if (adornmentSettings != null && _isInDisassembly)
			{
				ulong address = ulong.MaxValue;
				try
				{
					var text = (lineSpan.Snapshot.GetText(lineSpan)?.Trim()) ?? "";
					var firstSpace = text.IndexOfAny((new char[] { ' ', '\t' }));
					if (firstSpace != -1)
						address = KeyValueSplitter.TryParseNumber(text.Substring(0, firstSpace)) ?? ulong.MaxValue;
				}
				catch {}
				elementsFromRange = adornmentSettings.GetAdornmentsForAddress(address);
			}
			else
				elementsFromRange = annotationSource?.GetOverLineAdornmentsForRange(estimatedEditorRange);
		}

		if (elementsFromRange == null)
			elementsFromRange = new List<OverLineAdornment>();

		// Tracked lists add to the same list, so lines with nothing from the source or settings
		// can still get elements.
		AddTrackedAdornments(estimatedEditorRange, elementsFromRange);

		if (elementsFromRange.Count == 0)
			return;

		Rect adornmentRect = new Rect(line.TextLeft, line.TextTop , line.TextWidth,line.TextHeight + 1);

		foreach (var item in elementsFromRange)
		{
			if (!_areAdornmentsActive)
			{
				spaceReservationManager.AddAgent(this);
				_areAdornmentsActive = true;
			}

			var element = item.Element;

			if (element != null)
			{
				// The rectangle is rebuilt for each item so one item's width or height change
				// doesn't carry over to the next; the extra pixel of height is part of every
				// default rectangle.
				adornmentRect = new Rect(line.TextLeft, line.TextTop , line.TextWidth,line.TextHeight + 1);
				if (item.AdjustWidthToViewport)
					adornmentRect.Width = view.ViewportWidth;

				// Top and Height of the whole line include space reserved above the text, whereas
				// TextTop and TextHeight cover only the text.
				if (item.AdjustLineHeight)
				{
					adornmentRect.Y = line.Top;
					adornmentRect.Height = line.Height;
				}

				Canvas.SetLeft(element, adornmentRect.Left);
				Canvas.SetTop(element, adornmentRect.Top);

				element.Width = adornmentRect.Width;
				element.Height = adornmentRect.Height;
				// OwnerControlled means the layer never moves these elements; they are positioned
				// here and rebuilt on layout changes.
				_adornmentLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, lineSpan, item, element, OnLiveAdornmentRemoved);
				_liveAdornments.Add(element);
			}
		}

		foreach (var item in elementsFromRange)
		{
			// Behind-text details sit right after the end of the line's text, one pixel below its
			// top; PositionAndDisplay may move them further right later.
			var behind = item.BehindTextDetails;

			if (behind != null)
			{
				Canvas.SetLeft(behind, line.TextRight);
				Canvas.SetTop(behind, line.TextTop+1);
				behind.Height = line.TextHeight;
				_adornmentLayer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, lineSpan, item, behind, OnAdornmentRemoved);
				_activeElements.Add(behind);
				behind.GotFocus += OnGotFocus;
				behind.LostFocus += OnLostFocus;
			}
		}
	}

	/// <summary>
	/// For each tracked list, the line's start is mapped through the tracker biased to line end and
	/// its end biased to line begin, and the list returns its first adornment on a matching line in
	/// that span. A tracker failure skips that list for this line only.
	/// </summary>
	private void AddTrackedAdornments(SourceRange estimatedEditorRange, List<OverLineAdornment> elementsFromRange)
	{
		foreach (var layer in Tagger.Entries)
		{
			//First adjust the position to account for changes in the source
			var inclusiveStart = estimatedEditorRange.InclusiveStart;
			var exclusiveEnd = estimatedEditorRange.ExclusiveEnd;
			if (layer.tracker != null)
			{
				try
				{
					layer.tracker.Track(ref inclusiveStart, false, AdornmentTracker.PositionBias.LineEnd);
					layer.tracker.Track(ref exclusiveEnd, false, AdornmentTracker.PositionBias.LineBegin);
				}
				catch
				{
					continue;
				}
			}

			var element = layer.annotations.GetOverLineAdornmentForFirstMatchingLine(Tagger.FilePath, inclusiveStart.Line, exclusiveEnd.Line);
			if (element != null)
				elementsFromRange.Add(element);
		}
	}

	void OnLostFocus(object sender, RoutedEventArgs e)
	{
		_lostFocusHandlers?.Invoke(this, e);
	}

	void OnGotFocus(object sender, RoutedEventArgs e)
	{
		_gotFocusHandlers?.Invoke(this, e);
	}

	/// <summary>
	/// Behind-text elements report removal with false; focus handlers are detached so rebuilt
	/// elements don't pile up subscriptions.
	/// </summary>
	private void OnAdornmentRemoved(object tag, UIElement element)
	{
		if (element is FrameworkElement fe)
		{
			(tag as OverLineAdornment)?.ElementRemoved?.Invoke(fe, false);
		}

		if (element is FrameworkElement fe2)
		{
			_activeElements.Remove(fe2);
			element.GotFocus -= OnGotFocus;
			element.LostFocus -= OnLostFocus;
		}
	}

	/// <summary>
	/// Main elements report removal with true.
	/// </summary>
	private void OnLiveAdornmentRemoved(object tag, UIElement element)
	{
		if (element is FrameworkElement fe)
		{
			(tag as OverLineAdornment)?.ElementRemoved?.Invoke(fe, true);
		}
		_liveAdornments.Remove(element);
	}

	/// <summary>
	/// Each behind-text element keeps its top and is moved right one pixel at a time until it
	/// overlaps neither the requested space nor elements already placed, e.g. one at x = 200 facing
	/// requested space up to x = 230 ends with its left edge at about 230. The union of the final
	/// rectangles is returned as the space this agent takes.
	/// </summary>
	public Geometry PositionAndDisplay(Geometry brokenSpaceDesired)
	{
		using (Diagnostics2.Log.Measure("OverLineAdornmentManager.PositionAndDisplay()", -1))
		{
			var geometryGroup = new PathGeometry();

			// Walk each label
			foreach (var element in _activeElements)
			{
				// Set the initial rect for this label.  Fill width is used here, but you should set this in the Border element you create.
				bool fItShrunk = false;
				var labelRect = new RectangleGeometry(new Rect(Canvas.GetLeft(element), Canvas.GetTop(element), element.ActualWidth, element.ActualHeight));

				while (brokenSpaceDesired.FillContainsWithDetail(labelRect) != IntersectionDetail.Empty
					|| geometryGroup.FillContainsWithDetail(labelRect) != IntersectionDetail.Empty)
				{
					fItShrunk = true;
					labelRect = new RectangleGeometry(new Rect(labelRect.Rect.Left + 1, labelRect.Rect.Top, labelRect.Rect.Width, labelRect.Rect.Height));
				}

				if (fItShrunk)
					Canvas.SetLeft(element, labelRect.Rect.Left);

				geometryGroup.AddGeometry(labelRect);
			}
			return geometryGroup;
		}
	}

	public void Hide()
	{
	}

	/// <summary>
	/// Only new or reformatted lines are laid out here; other lines keep their elements.
	/// </summary>
	void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs args)
	{
		foreach (var item in args.NewOrReformattedLines)
			UpdateAdornmentsForLine(item);
	}
}
