/*
 * Shows a pending set of suggested edits inside a Visual Studio text view and keeps their
 * positions aligned with the buffer while the user types. ChangesetTagger owns the view hooks: it
 * forwards buffer changes to the current ChangesetSession, draws background rectangles for each
 * view line, and serves inter-line tags for removed lines and intra-text tags for removed
 * characters. StartSession creates a session, and BuildEdits turns the ChangeSet into block, line
 * and character edits hung on a sparse per-line LineState list; only after that does the session
 * react to text changes. Navigation, reverting and the scroll-bar overlay all read that list and
 * the edit array, and a generation counter tells cached counts and the overlay when to refresh.
 * Disposing the current session clears its margins, unsubscribes the tagger and rebuilds
 * adornments, so everything it drew disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.Extensions;
using Dravidor.GUI.Portable.Controls.Specialized;
using Dravidor.GUI.Portable.Tools;
using GardaTec.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;
using VisualGDB.VSPackage;
using AIEngineVSHost;

/// <summary>
/// Serves both tag types from the same session state. While no session exists, each GetTags call
/// returns an empty sequence and the layout handler draws nothing.
/// </summary>
class ChangesetTagger : ITagger<InterLineAdornmentTag>, ITagger<IntraTextAdornmentTag>, IDisposable
{
	IWpfTextView view;
	Microsoft.VisualStudio.Text.ITextBuffer buffer;
	readonly ChangesetAdornmentProvider provider;
	readonly ISpaceReservationManager spaceReservationManager;
	readonly IAdornmentLayer adornmentLayer;
	ChangesetSession session;
	bool subscribed;

	/// <summary>
	/// Nullable so that a failed lookup leaves it unset. Only a theme that was actually read gets
	/// cached.
	/// </summary>
	FontColorTheme? fontTheme;

	public FontColorTheme EditorFont
	{
		get
		{
			if (!fontTheme.HasValue)
			{
				// With no package instance, default is returned and nothing is cached, so the next
				// read tries the lookup again.
				var package = VisualGDBPackageCommon.ProvideActiveInstance(true, null);
				if (package == null)
					return default;
				fontTheme = package.FontsAndColorsReader.GetFontColorTheme();
			}
			return fontTheme.Value;
		}
	}

	/// <summary>
	/// The space reservation manager and the adornment layer are both fetched under the same name.
	/// The constructor subscribes at once, so events can arrive before any session exists, and each
	/// handler tolerates a null session.
	/// </summary>
	public ChangesetTagger(IWpfTextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer, ChangesetAdornmentProvider provider) : base()
	{
		this.view = view;
		this.buffer = buffer;
		this.provider = provider;
		spaceReservationManager = view.GetSpaceReservationManager("VisualGDBChangeset Presenter");
		adornmentLayer = view.GetAdornmentLayer("VisualGDBChangeset Presenter");
		Subscribed = true;
	}

	void OnBufferChanged(object sender, TextContentChangedEventArgs e)
	{
		// Changes are ignored until BuildEdits has run, because before that there are no edits
		// whose positions could move.
		if (session?.IsInitialized != true)
			return;
		// Going from the last change to the first means each change's old coordinates, which are
		// taken from e.Before, still hold when it is applied, since every change applied before it
		// lies further down the text.
		foreach (ITextChange change in e.Changes.Reverse())
		{
			SourceRange oldRange = OverLineTagger.ToSourceRange(new SnapshotSpan(e.Before, change.OldSpan));
			SourceRange newRange = OverLineTagger.ToSourceRange(new SnapshotSpan(e.After, change.NewSpan));
			// A change is passed as three coordinates: the shared start, the old end (what was
			// removed) and the new end (what was inserted). The new end is taken relative to the
			// start, as the earlier changes are not applied yet.
			int newLines = newRange.ExclusiveEnd.Line - newRange.InclusiveStart.Line;
			// For example, an insertion from (4,10) that ends at (4,13) in the new snapshot gives
			// newLines 0 and newEnd (4,13). A new range from (4,10) to (6,3) gives newEnd (6,3),
			// with the line taken from the old start plus two.
			var newEnd = newLines == 0
				? new SourceCoordinates(oldRange.InclusiveStart.Line, oldRange.InclusiveStart.CharOffset + newRange.ExclusiveEnd.CharOffset - newRange.InclusiveStart.CharOffset)
				: new SourceCoordinates(oldRange.InclusiveStart.Line + newLines, newRange.ExclusiveEnd.CharOffset);
			session?.ApplyTextChange(new TextLinesChange(oldRange.InclusiveStart, oldRange.ExclusiveEnd, newEnd));
		}
	}

	/// <summary>
	/// Only lines the layout reports as new or reformatted get adornments here. RebuildAdornments
	/// is the path that redraws every visible line.
	/// </summary>
	void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
	{
		foreach (ITextViewLine line in e.NewOrReformattedLines)
			AddLineAdornments(line);
	}

	/// <summary>
	/// Raised only by RebuildAdornments, always over the full current snapshot, so the editor
	/// requeries both tag kinds everywhere.
	/// </summary>
	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

	/// <summary>
	/// Detaches only the view and buffer handlers. The session is torn down by its own Dispose.
	/// </summary>
	public void Dispose() => Subscribed = false;

	/// <summary>
	/// The setter is idempotent: the equality check stops a second subscription when both the
	/// constructor and StartSession set true, and stops a double removal.
	/// </summary>
	bool Subscribed
	{
		set
		{
			if (subscribed == value)
				return;
			subscribed = value;
			if (value)
			{
				view.LayoutChanged += OnLayoutChanged;
				buffer.Changed += OnBufferChanged;
			}
			else
			{
				view.LayoutChanged -= OnLayoutChanged;
				buffer.Changed -= OnBufferChanged;
			}
		}
	}

	/// <summary>
	/// Removed whole lines are reported for each buffer line that the requested spans touch.
	/// </summary>
	IEnumerable<ITagSpan<InterLineAdornmentTag>> ITagger<InterLineAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0 || session == null)
			return Enumerable.Empty<ITagSpan<InterLineAdornmentTag>>();
		List<ITagSpan<InterLineAdornmentTag>> result = new List<ITagSpan<InterLineAdornmentTag>>();
		foreach (SnapshotSpan span in spans)
		{
			SourceRange range = OverLineTagger.ToSourceRange(span);
			// The end line is included as well, so a span whose end falls at the start of the next
			// line also asks that line for tags.
			for (int line = range.InclusiveStart.Line; line <= range.ExclusiveEnd.Line; line++)
				session?.AddInterLineTags(line, result);
		}
		return result;
	}

	/// <summary>
	/// Removed characters are reported as zero-width intra-text adornments, line by line, over the
	/// requested spans.
	/// </summary>
	IEnumerable<ITagSpan<IntraTextAdornmentTag>> ITagger<IntraTextAdornmentTag>.GetTags(NormalizedSnapshotSpanCollection spans)
	{
		if (spans.Count == 0 || session == null)
			return Enumerable.Empty<ITagSpan<IntraTextAdornmentTag>>();
		List<ITagSpan<IntraTextAdornmentTag>> result = new List<ITagSpan<IntraTextAdornmentTag>>();
		foreach (SnapshotSpan span in spans)
		{
			SourceRange range = OverLineTagger.ToSourceRange(span);
			for (int line = range.InclusiveStart.Line; line <= range.ExclusiveEnd.Line; line++)
				session?.AddIntraTextTags(line, result);
		}
		return result;
	}

	/// <summary>
	/// Caret position in SourceCoordinates; NavigateTo uses it as its target when no explicit
	/// position is passed.
	/// </summary>
	public SourceCoordinates GetCaretCoordinates()
	{
		return OverLineTagger.ToSourceCoordinates(view.Caret.Position.BufferPosition);
	}

	/// <summary>
	/// OrderAscending keeps InclusiveStart at or before ExclusiveEnd, which RevertEdits needs
	/// because it compares each edit against both ends.
	/// </summary>
	public SourceRange GetSelectionRange()
	{
		SourceCoordinates start = OverLineTagger.ToSourceCoordinates(view.Selection.Start.Position);
		SourceCoordinates end = OverLineTagger.ToSourceCoordinates(view.Selection.End.Position);
		return new SourceRange(start, end).OrderAscending();
	}

	/// <summary>
	/// Clears every adornment, redraws each visible line from the current session state (nothing
	/// when the session is null), then raises TagsChanged so both tag kinds are rebuilt. A drawing
	/// failure is logged, and the notification still goes out.
	/// </summary>
	void RebuildAdornments()
	{
		adornmentLayer.RemoveAllAdornments();
		try
		{
			foreach (var line in view.TextViewLines)
				AddLineAdornments(line);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to rebuild changeset adornments");
		}

		ITextSnapshot snapshot = view.TextSnapshot;
		SnapshotSpanEventArgs args = new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, new Span(0, snapshot.Length)));
		TagsChanged?.Invoke(this, args);
	}

	/// <summary>
	/// The view line is mapped to its buffer line number, which is the index into the session's
	/// LineState list.
	/// </summary>
	void AddLineAdornments(ITextViewLine line)
	{
		session?.AddLineAdornmentsForLine(line, line.Start.GetContainingLine().LineNumber);
	}

	/// <summary>
	/// Disposing the old session detaches the tagger, because that session is still current at that
	/// point, so Subscribed is set back to true after the new session is stored. The caller must
	/// still call BuildEdits before the session draws anything or tracks edits.
	/// </summary>
	public ChangesetSession StartSession(ChangeSet parseResult, CreateOptions options)
	{
		session?.Dispose();
		var outliningManager = provider.outliningManager?.GetOutliningManager(view);
		var newSession = session = new ChangesetSession(this, parseResult, options, outliningManager);
		Subscribed = true;
		return newSession;
	}

	/// <summary>
	/// Holds one ChangeSet's edits for a single view. Owns the margins, the navigation model and
	/// the per-line state that ApplyTextChange keeps in step with the buffer.
	/// </summary>
	public class ChangesetSession : IDisposable
	{
		ChangesetTagger tagger;
		readonly ChangeSet parseResult;
		readonly CreateOptions options;
		readonly IOutliningManager outliningManager;
		readonly int tabSize;
		NavigationModel navigationModel;
		/// <summary>
		/// One slot per buffer line. A slot is null when its line has no edit, block, collapse info
		/// or source diff. HandleDeletion and HandleInsertion remove and insert slots so that the
		/// indexes keep following buffer lines.
		/// </summary>
		List<LineState> lines = new List<LineState>();
		ChangesetMargin barMargin, statusMargin;
		ScrollBarOverlayElement scrollBarOverlay;
		Grid barGrid;
		UIElement leftBarElement, rightBarElement;
		/// <summary>
		/// Starts dirty so the first GetTotalLineCount reads the outlining state.
		/// </summary>
		bool collapsedRegionsDirty = true;
		/// <summary>
		/// Filled by BuildEdits in ChangeSet order. Entries are never removed, only marked
		/// disposed, so array indexes stay stable for RevertEdits and SelectNextAfter.
		/// </summary>
		EditBase[] edits;
		/// <summary>
		/// LineState.Index is refreshed only by UpdateLineIndexes. Every ApplyTextChange clears
		/// this flag, so code that reads Index calls UpdateLineIndexes first.
		/// </summary>
		bool indexesValid;
		ITextDocument document;
		public bool IsInitialized { get; private set; }
		/// <summary>
		/// Raised through NavigationModel.RaiseAction, for example with Completed after a save with
		/// confirm-all chosen or after the last edit is reverted.
		/// </summary>
		public event Action<SessionEndReason> ActionRaised;
		void OnActionRaised(SessionEndReason action)
		{
			ActionRaised?.Invoke(action);
		}
		public event Action<SessionEndReason> SecondaryActionRaised;
		void OnSecondaryActionRaised(SessionEndReason action) => SecondaryActionRaised?.Invoke(action);

		/// <summary>
		/// Each margin is looked up in the view's property bag under its provider type. When a
		/// margin is absent, the matching UI and event subscriptions are skipped, and Dispose
		/// checks for null before undoing each of them.
		/// </summary>
		public ChangesetSession(ChangesetTagger tagger, ChangeSet parseResult, CreateOptions options, IOutliningManager outliningManager)
		{
			this.tagger = tagger;
			this.parseResult = parseResult;
			this.options = options;
			this.outliningManager = outliningManager;
			tabSize = this.tagger.view.Options.GetOptionValue(DefaultOptions.TabSizeOptionId);
			// Adds one null slot per new line of the change set, so list indexes match buffer
			// lines as they stood when the change set was computed.
			lines.AddRange(new LineState[parseResult.NewLines.Length]);

			if (this.tagger.view.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out ITextDocument textDocument))
			{
				document = textDocument;
				document.FileActionOccurred += OnFileActionOccurred;
			}

			navigationModel = new NavigationModel(this);
			if (tagger.view.Properties.TryGetProperty(typeof(ChangesetBarMarginProvider), out barMargin))
			{
				// The columns are 0 for the left bar element, 1 for a star-sized spacer, 2 for the
				// navigation bar and 3 for the right bar element.
				Grid grid = new Grid();
				grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
				barGrid = grid;
				SetBarElements(options.BarElements);
				var navigationBar = new ChangesetNavigationBar(navigationModel, true);
				Grid.SetColumn(navigationBar, 2);
				grid.Children.Add(navigationBar);

				barMargin.Initialize();
				barMargin.Content = new UserControl() { Content = barGrid, Style = barMargin.TryFindResource("DockedTopBar") as Style };
				options.BarElementsChanged += OnBarElementsChanged;
			}

			// The scroll-bar overlay is built only when an outlining manager exists, because its
			// line count depends on collapsed regions.
			if (outliningManager != null && tagger.view.Properties.TryGetProperty(typeof(ChangesetLineStatusMarginProvider), out statusMargin))
			{
				outliningManager.RegionsChanged += OnRegionsChanged;
				outliningManager.RegionsCollapsed += OnRegionsCollapsed;
				outliningManager.RegionsExpanded += OnRegionsExpanded;
				var overlayModel = ScrollBarOverlayAdapter.Wrap<DiffOverlayType>(new HighlightProvider(this), new AdvancedScrollBar.DiffOverlayAttributeManager(AppHost.GUIService.ThemingEngine.CommonColors));
				statusMargin.Initialize();
				statusMargin.Content = scrollBarOverlay = new ScrollBarOverlayElement(overlayModel, GetTotalLineCount);
			}
		}

		/// <summary>
		/// Line count used by the scroll-bar overlay: lines, plus one viewport of lines, minus the
		/// collapsed lines. For example, 200 lines with a 600 high viewport and a line height of 15
		/// (40 visible lines) and 30 collapsed lines give 210. Any failure falls back to 100.
		/// </summary>
		int GetTotalLineCount()
		{
			try
			{
				UpdateCollapsedRegions();
				var textView = tagger.view;
				var visibleLines = (int)Math.Round(textView.ViewportHeight / textView.LineHeight);
				return lines.Count + visibleLines - collapsedLineCount;
			}
			catch
			{
				return 100;
			}
		}
		/// <summary>
		/// collapseGeneration stamps collapse data on LineState, collapsedLineCount is the total of
		/// hidden lines, and generation is bumped by Invalidate and read by the overlay and the
		/// cached EditCount.
		/// </summary>
		int collapseGeneration, collapsedLineCount, generation;

		void OnRegionsExpanded(object sender, RegionsExpandedEventArgs e) => InvalidateCollapsedRegions();
		void OnRegionsCollapsed(object sender, RegionsCollapsedEventArgs e) => InvalidateCollapsedRegions();
		void OnRegionsChanged(object sender, RegionsChangedEventArgs e) => InvalidateCollapsedRegions();

		/// <summary>
		/// Only marks the data dirty; the recount waits for the next GetTotalLineCount, which runs
		/// it through UpdateCollapsedRegions.
		/// </summary>
		void InvalidateCollapsedRegions()
		{
			collapsedRegionsDirty = true;
			Invalidate();
		}

		void UpdateCollapsedRegions()
		{
			if (!collapsedRegionsDirty || outliningManager == null)
				return;
			collapsedRegionsDirty = false;
			try
			{
				collapseGeneration++;
				int total = 0;
				var snapshot = tagger.view.TextBuffer.CurrentSnapshot;

				foreach (var region in outliningManager.GetCollapsedRegions(new SnapshotSpan(snapshot, new Span(0, snapshot.Length))).EnsureNotNull())
				{
					var start = region.Extent.GetStartPoint(snapshot);
					var end = region.Extent.GetEndPoint(snapshot);
					var startCoordinates = OverLineTagger.ToSourceCoordinates(start);
					var delta = OverLineTagger.ToSourceCoordinates(end).Line - startCoordinates.Line;
					total += delta;
					(lines[startCoordinates.Line] ?? (lines[startCoordinates.Line] = new LineState())).SetCollapseInfo(collapseGeneration, delta);
				}

				collapsedLineCount = total;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to update collapsed regions");
			}
		}

		/// <summary>
		/// Acts only on saves. The stored confirm-all preference decides whether the user is asked;
		/// when the call returns true, the possibly changed choice is written back and saved. A Yes
		/// ends the session as Completed.
		/// </summary>
		void OnFileActionOccurred(object sender, TextDocumentFileActionEventArgs e)
		{
			if (e.FileActionType != FileActionTypes.ContentSavedToDisk)
				return;

			var preferences = tagger.provider.ReviewPreferences;
			if (preferences != null && preferences.CurrentPreferences != null)
			{
				var confirmAll = preferences.CurrentPreferences.ConfirmAllOnSave;
				if (AppHost.GUIService.MessageBoxes.ResolveYesNoAsk(ref confirmAll, "Do you want to confirm all suggested edits when saving files?"))
				{
					tagger.provider.ReviewPreferences.BeginEditing().ConfirmAllOnSave = confirmAll;
					tagger.provider.ReviewPreferences.SaveIfModified();
				}

				if (confirmAll == YesNoAsk.Yes)
					navigationModel.RaiseAction(SessionEndReason.Completed);
			}
		}

		/// <summary>
		/// Removes the previous left and right elements before adding the new ones into columns 0
		/// and 3. Passing default, as Dispose does, detaches the current ones.
		/// </summary>
		void SetBarElements(ReviewBarElements elements)
		{
			if (leftBarElement != null)
				barGrid.Children.Remove(leftBarElement);
			if (rightBarElement != null)
				barGrid.Children.Remove(rightBarElement);
			leftBarElement = elements.Left as UIElement;
			if (leftBarElement != null)
			{
				barGrid.Children.Add(leftBarElement);
				Grid.SetColumn(leftBarElement, 0);
			}
			rightBarElement = elements.Right as UIElement;
			if (rightBarElement != null)
			{
				barGrid.Children.Add(rightBarElement);
				Grid.SetColumn(rightBarElement, 3);
			}
		}

		void OnBarElementsChanged(object sender, EventArgs e) => SetBarElements(options.BarElements);

		/// <summary>
		/// Undoes each subscription and margin content that the constructor set up, guarding each
		/// against the case where it was never created.
		/// </summary>
		public void Dispose()
		{
			if (document != null)
				document.FileActionOccurred -= OnFileActionOccurred;
			if (outliningManager != null)
			{
				outliningManager.RegionsChanged -= OnRegionsChanged;
				outliningManager.RegionsCollapsed -= OnRegionsCollapsed;
				outliningManager.RegionsExpanded -= OnRegionsExpanded;
			}
			if (statusMargin != null)
				statusMargin.Content = null;
			if (options != null)
				options.BarElementsChanged -= OnBarElementsChanged;
			SetBarElements(default);
			if (barMargin?.Content != null)
				barMargin.Content = null;
			// When StartSession disposes the old session this branch also runs, and StartSession
			// subscribes again right after. A session that is no longer current leaves the tagger
			// untouched.
			if (tagger.session == this)
			{
				tagger.session = null;
				tagger.Subscribed = false;
				tagger.RebuildAdornments();
			}
		}

		/// <summary>
		/// Bumps the generation so the overlay and the cached EditCount notice the change, then
		/// asks the overlay to repaint.
		/// </summary>
		void Invalidate()
		{
			generation++;
			scrollBarOverlay?.InvalidateVisual();
		}

		/// <summary>
		/// Fills a null slot lazily, so lines without edits never allocate state.
		/// </summary>
		LineState GetOrCreateLine(int line)
		{
			return lines[line] ?? (lines[line] = new LineState());
		}

		/// <summary>
		/// Turns each change into edits and attaches them to line slots. Removed lines become a
		/// LineEdit, added lines become a BlockEdit, and column hunks become CharEdits. It then
		/// marks the session initialized and redraws.
		/// </summary>
		public void BuildEdits()
		{
			List<EditBase> result = new List<EditBase>();
			foreach (ChangeSet.Change item in parseResult.Changes)
			{
				item.Prepare();
				if (item is ChangeSet.LineChange lineChange)
				{
					var info = lineChange.Lines;
					// Removed old lines, each with a line break appended by FormatLine, become one
					// LineEdit.
					if (info.OldEnd - info.OldStart != 0)
					{
						var removedLines = parseResult.OldLines.Slice(info.OldStart, info.OldEnd - info.OldStart)
							.ArraySelect(FormatLine);
						if (info.NewStart > 0)
						{
							var edit = new EditBase.LineEdit(lineChange, removedLines, this);
							GetOrCreateLine(info.NewStart - 1).AttachEdit(edit, false);
							result.Add(edit);
						}
						else
						{
							var edit = new EditBase.LineEdit(lineChange, removedLines, this);
							GetOrCreateLine(info.NewStart).AttachEdit(edit, true);
							result.Add(edit);
						}
					}

					if (info.NewEnd - info.NewStart > 0)
					{
						// Every added line points at the same BlockEdit, and the block keeps its
						// first and last LineState. That lets deletions and insertions rewire its
						// ends.
						EditBase.BlockEdit block = new EditBase.BlockEdit(lineChange, GetOrCreateLine(info.NewStart), GetOrCreateLine(info.NewEnd - 1), this);
						result.Add(block);
						for (int offset = 0; offset < info.NewEnd - info.NewStart; offset++)
							GetOrCreateLine(info.NewStart + offset).Block = block;
					}
				}
				else if (item is ChangeSet.ChangeGroup lineDiff)
				{
					// Column-level hunks for one line; the ChangeGroup is kept as SourceDiff for
					// the diff popup.
					LineState state = GetOrCreateLine(lineDiff.NewLine);

					state.SourceDiff = lineDiff;
					ChangeSet.ChangeInfo format = default;
					foreach (ChangeSet.Hunk segment in lineDiff.Hunks)
					{
						// Whitespace-only hunks produce no CharEdit and so never appear in
						// navigation or reverting.
						if (segment.IsWhitespaceOnly(out format))
						{
							state.ApplyFormatting(format);
							continue;
						}
						var segmentInfo = segment.Columns;
						string removedText = null;
						// The removed text is cut from the old line over the hunk's old columns.
						// It stays null when the hunk removed nothing.
						if (segmentInfo.OldEnd - segmentInfo.OldStart != 0)
							removedText = parseResult.OldLines[lineDiff.OldLine].Substring(segmentInfo.OldStart, segmentInfo.OldEnd - segmentInfo.OldStart);
						var charEdit = new EditBase.CharEdit(segment, removedText, state, this);
						state.AddCharEdit(charEdit);
						result.Add(charEdit);
					}
				}
			}

			// IsInitialized goes true only after the edit array exists, so ApplyTextChange and
			// OnBufferChanged ignore earlier buffer changes.
			edits = result.ToArray();
			IsInitialized = true;
			tagger.RebuildAdornments();
		}

		/// <summary>
		/// Builds a rectangle placed on the adornment canvas, filled with the presenter brush for
		/// the given marker kind.
		/// </summary>
		Rectangle CreateRectangle(MarkerKind kind, double left, double top, double width, double height)
		{
			var rectangle = new Rectangle()
			{
				Fill = tagger.provider.presenterState.GetBrush(kind),
				Width = width,
				Height = height
			};
			Canvas.SetLeft(rectangle, left);
			Canvas.SetTop(rectangle, top);
			return rectangle;
		}

		/// <summary>
		/// Added-block lines get a full-viewport-width background and nothing else. Other lines get
		/// one rectangle per live character edit that still spans text. Zero-length edits are
		/// skipped here because they are drawn as intra-text tags.
		/// </summary>
		public void AddLineAdornmentsForLine(ITextViewLine viewLine, int lineNumber)
		{
			var state = lines.TryGet(lineNumber);

			if (state?.Block?.IsDisposed == false)
			{
				var rectangle = CreateRectangle(MarkerKind.AddedLinesBackground, viewLine.Left, viewLine.Top, tagger.view.ViewportWidth, viewLine.Height);
				var span = new SnapshotSpan(viewLine.Start, viewLine.End);
				tagger.adornmentLayer.AddAdornment(span, lines[lineNumber], rectangle);
				return;
			}

			if (state?.HasCharEdits == true)
			{
				foreach (var edit in state.Items)
				{
					if (edit.IsDisposed || edit.Length <= 0)
						continue;
					try
					{
						var span = new SnapshotSpan(viewLine.Start + edit.Offset, viewLine.Start + edit.Offset + edit.Length);
						// The original removed length picks the color: an edit that replaced text
						// is shown as modified, one that removed nothing as inserted.
						var rectangle = CreateTextRectangle(edit.length > 0 ? MarkerKind.ModifiedTextBackground : MarkerKind.InsertedTextBackground, viewLine.GetNormalizedTextBounds(span).FirstOrDefault());
						tagger.adornmentLayer.AddAdornment(span, edit, rectangle);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to rebuild changeset adornments");
					}
				}
			}
		}

		Rectangle CreateTextRectangle(MarkerKind kind, TextBounds bounds) => CreateRectangle(kind, bounds.Left, bounds.TextTop, bounds.Width, bounds.TextHeight);

		/// <summary>
		/// Removed lines anchored to this line are shown above it (leading) or below it (trailing)
		/// as inter-line adornments, unless that edit is disposed.
		/// </summary>
		internal void AddInterLineTags(int lineNumber, List<ITagSpan<InterLineAdornmentTag>> result)
		{
			var state = lines.TryGet(lineNumber);
			if (state?.LeadingEdit == null && state?.TrailingEdit == null)
				return;
			var lineStart = tagger.view.TextSnapshot.GetLineFromLineNumber(lineNumber).Start;

			// Removed lines are tab-expanded with the view's tab size before they are displayed.
			var formatter = new MeldeTia.Text.TabExpander(tabSize);

			if (state?.LeadingEdit is { } leading)
			{
				if (!leading.IsDisposed)
					result.Add(new InterLineTagSpan(tagger, lineStart, leading.Lines.ArraySelect(text => formatter.Expand(text)), true));
			}

			if (state?.TrailingEdit is { } trailing)
			{
				if (!trailing.IsDisposed)
					result.Add(new InterLineTagSpan(tagger, lineStart, trailing.Lines.ArraySelect(text => formatter.Expand(text)), false));
			}
		}

		/// <summary>
		/// Only live edits with removed text and no remaining span are shown here, as zero-width
		/// tags at the edit's offset that display the removed characters.
		/// </summary>
		public void AddIntraTextTags(int lineNumber, List<ITagSpan<IntraTextAdornmentTag>> result)
		{
			LineState state = lines.TryGet(lineNumber);
			SnapshotPoint? lineStart = null;
			foreach (var edit in (state?.Items).EnsureNotNull())
			{
				var text = edit.Text;
				if (text != null && edit.Length == 0 && !edit.IsDisposed)
				{
					// The line start is looked up at most once per line, and only when an edit
					// needs it.
					lineStart ??= tagger.view.TextSnapshot.GetLineFromLineNumber(lineNumber).Start;
					result.Add(new IntraTextTagSpan(tagger, lineStart.Value + edit.Offset, text));
				}
			}
		}

		/// <summary>
		/// A single-line change only shifts or drops character edits on that line. A multi-line
		/// change is handled as a deletion from start to the old end, followed by an insertion from
		/// the same start to the new end; the order matters because the deletion first joins the
		/// lines and the insertion then splits them at the same start.
		/// </summary>
		public void ApplyTextChange(TextLinesChange change)
		{
			if (!IsInitialized)
				return;
			indexesValid = false;
			if (change.IsSingleLine)
			{
				// The delta is the new end minus the old end. For example, replacing columns 5..8
				// with one character gives newEnd 6 and delta -2, so an edit at 10 moves to 8 and
				// an edit inside 5..8 is removed.
				lines.TryGet(change.Start.Line)?.ShiftOffsets(change.Start.CharOffset, change.OldEnd.CharOffset, change.NewEnd.CharOffset - change.OldEnd.CharOffset);
				return;
			}

			if (change.Start != change.OldEnd)
				HandleDeletion(new SourceRange(change.Start, change.OldEnd));
			if (change.Start != change.NewEnd)
				HandleInsertion(new SourceRange(change.Start, change.NewEnd));
			Invalidate();
		}

		/// <summary>
		/// Writes each non-null slot's list position into its Index. Runs only when a text change
		/// has cleared the flag since the last pass.
		/// </summary>
		void UpdateLineIndexes()
		{
			if (indexesValid)
				return;
			indexesValid = true;
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i] is { } state)
					state.Index = i;
			}
		}

		/// <summary>
		/// Joins the start and end lines into one merged LineState. It keeps the first line's
		/// leading edit, the last line's trailing edit and the character edits outside the deleted
		/// text, rewires block ends and removes whatever lay wholly inside the range.
		/// </summary>
		void HandleDeletion(SourceRange range)
		{
			if (range.IsSameLine)
			{
				int count = range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset;
				lines.TryGet(range.InclusiveStart.Line)?.ShiftOffsets(range.InclusiveStart.CharOffset, range.ExclusiveEnd.CharOffset, -count);
				return;
			}

			LineState first = lines.TryGet(range.InclusiveStart.Line);
			LineState last = lines.TryGet(range.ExclusiveEnd.Line);
			if (first == null && last == null)
			{
				// When neither boundary line carries state, only the list slots need to go, with the
				// edits of the lines between them. Removing end - start entries leaves the start
				// slot standing for the joined line.
				for (int line = range.InclusiveStart.Line + 1; line < range.ExclusiveEnd.Line; line++)
				{
					if (lines.TryGet(line) is { } middle)
					{
						middle.Block?.Remove();
						middle.LeadingEdit?.Remove();
						middle.TrailingEdit?.Remove();
						middle.DetachEdits();
					}
				}
				lines.RemoveRange(range.InclusiveStart.Line, range.ExclusiveEnd.Line - range.InclusiveStart.Line);
				return;
			}

			LineState merged = new LineState();
			if (first?.LeadingEdit is { } leading)
				merged.AttachEdit(leading, true);
			if (last?.TrailingEdit is { } trailing)
				merged.AttachEdit(trailing, false);

			// Both ends sit in the same added block, so the block survives and any end that
			// pointed at a removed LineState now points at the merged one.
			if (first?.Block is { } sharedBlock && sharedBlock == last?.Block)
			{
				merged.Block = sharedBlock;
				if (sharedBlock.StartLine == first)
					sharedBlock.StartLine = merged;
				if (sharedBlock.EndLine == last)
					sharedBlock.EndLine = merged;
			}
			else
			{
				//There could be multiple blocks in the range, and at least one of them needs to be deleted.
				//If a block had started and ended between the start and end of the range, it needs to be deleted

				var startBlock = first?.Block;
				var endBlock = last?.Block;

				//Strictly speaking, we need to check if the new block ends after the block start and use that as a new end, but we will leave it in place since this is rare and mostly harmless

				if (startBlock != null)
				{
					// The block containing the start line is cut off at the merged line.
					merged.Block = startBlock;
					if (startBlock.StartLine == first)
						startBlock.StartLine = merged;
					startBlock.EndLine = merged;
				}

				if (endBlock != null)
					if (startBlock == null)
					{
						merged.Block = endBlock;
						endBlock.StartLine = merged;
						if (endBlock.EndLine == last)
							endBlock.EndLine = merged;
					}
					else
					{
						// An end-line block that continues onto the line after the range is
						// restarted there; otherwise it is removed.
						bool relinked = false;
						if (endBlock.EndLine != last)
						{
							//Now we re-link the deleted block's start to the part in the second line
							var next = lines.TryGet(range.ExclusiveEnd.Line + 1);
							if (next?.Block == endBlock)
							{
								endBlock.StartLine = next;
								relinked = true;
							}
						}

						if (!relinked)
							endBlock.Remove();
					}

				// Any other block found on the lines of the range started and ended inside it, so
				// it goes.
				for (int line = range.InclusiveStart.Line; line <= range.ExclusiveEnd.Line; line++)
				{
					var entireBlock = lines.TryGet(line)?.Block;
					if (entireBlock != null && entireBlock != startBlock && entireBlock != endBlock)
						entireBlock.Remove();
				}
			}

			// For example, deleting from (3,5) to (6,2): the first line loses edits touching
			// column 5 or later, and an edit at column 4 of the last line shifts to 2 and then
			// moves to 7 on the merged line.
			first?.ShiftOffsets(range.InclusiveStart.CharOffset, int.MaxValue, 0);
			last?.ShiftOffsets(0, range.ExclusiveEnd.CharOffset, -range.ExclusiveEnd.CharOffset);
			first?.MoveEditsTo(merged, 0, 0);
			last?.MoveEditsTo(merged, range.InclusiveStart.CharOffset, 0);
			for (int line = range.InclusiveStart.Line + 1; line < range.ExclusiveEnd.Line; line++)
			{
				var middle = lines.TryGet(line);
				middle?.DetachEdits();
				middle?.LeadingEdit?.Remove();
				middle?.TrailingEdit?.Remove();
			}
			// Line edits anchored between the boundary lines go with the removed text.
			first?.TrailingEdit?.Remove();
			last?.LeadingEdit?.Remove();
			lines.RemoveRange(range.InclusiveStart.Line, range.ExclusiveEnd.Line - range.InclusiveStart.Line);
			lines[range.InclusiveStart.Line] = merged;
		}

		/// <summary>
		/// Splits the start line. Edits past the split column move to the last inserted line, and
		/// added-block membership and the trailing edit follow the text onto the new lines.
		/// </summary>
		void HandleInsertion(SourceRange range)
		{
			if (range.IsSameLine)
			{
				int count = range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset;
				lines.TryGet(range.InclusiveStart.Line)?.ShiftOffsets(range.InclusiveStart.CharOffset, 0, count);
				return;
			}

			LineState first = lines.TryGet(range.InclusiveStart.Line);
			LineState[] insertedLines = new LineState[range.ExclusiveEnd.Line - range.InclusiveStart.Line];
			if (first == null)
			{
				// With no state on the start line, null slots are enough to keep the indexes
				// aligned.
				lines.InsertRange(range.InclusiveStart.Line + 1, insertedLines);
				return;
			}

			LineState end = insertedLines[insertedLines.Length - 1] = new LineState();
			if (first.TrailingEdit is { } trailing)
				end.AttachEdit(trailing, false);

			if (first.Block is { } block)
			{
				for (int i = 0; i < insertedLines.Length; i++)
					insertedLines[i] ??= new LineState();
				foreach (var state in insertedLines)
					state.Block = block;
				if (block.EndLine == first)
					block.EndLine = end;
			}

			first.MoveEditsTo(end, range.ExclusiveEnd.CharOffset - range.InclusiveStart.CharOffset, range.InclusiveStart.CharOffset);

			// Drops any character edit still on the start line that begins at or after the split
			// column.
			first.ShiftOffsets(range.InclusiveStart.CharOffset, int.MaxValue, 0);
			lines.InsertRange(range.InclusiveStart.Line + 1, insertedLines);
		}

		/// <summary>
		/// Applies the inverse of an edit to the buffer through LineState.Index. The caller must
		/// refresh indexes first and must revert from the bottom up so that lines above keep their
		/// stored indexes.
		/// </summary>
		static void RevertEdit(IWpfTextView view, EditBase edit)
		{
			var snapshot = view.TextBuffer.CurrentSnapshot;

			if (edit is EditBase.BlockEdit block)
			{
				var startLine = snapshot.GetLineFromLineNumber(block.StartLine.Index);
				var endLine = snapshot.GetLineFromLineNumber(block.EndLine.Index);
				// The span runs from the block's first line start through the last line's line
				// break, so the added lines vanish entirely.
				view.TextBuffer.Replace(new Span(startLine.Start.Position, endLine.EndIncludingLineBreak.Position - startLine.Start.Position), "");
			}
			else if (edit is EditBase.LineEdit lineEdit)
			{
				// The removed lines already end in line breaks, so joining them with no separator
				// rebuilds the original text. It is inserted at the start of the owning line for a
				// leading edit, or after its line break for a trailing one.
				var add = string.Join("", lineEdit.Lines);
				int offset = -1;
				if (lineEdit.Changed?.LeadingEdit == lineEdit)
					offset = snapshot.GetLineFromLineNumber(lineEdit.Changed.Index).Start.Position;
				else if (lineEdit.Changed?.TrailingEdit == lineEdit)
					offset = snapshot.GetLineFromLineNumber(lineEdit.Changed.Index).EndIncludingLineBreak.Position;
				if (offset >= 0)
					view.TextBuffer.Replace(new Span(offset, 0), add);
			}
			else if (edit is EditBase.CharEdit charEdit)
			{
				var lineStart = snapshot.GetLineFromLineNumber(charEdit.Line.Index).Start;
				var offset = lineStart.Position + charEdit.Offset;
				// The current span is replaced with the removed text, or with nothing when the
				// edit removed nothing.
				view.TextBuffer.Replace(new Span(offset, charEdit.Length), charEdit.Text ?? "");
			}
		}

		/// <summary>
		/// Passing (0,0) selects the first live edit that starts after the document's first
		/// position.
		/// </summary>
		public void NavigateToNextEdit()
		{
			navigationModel.NavigateTo(false, new SourceCoordinates(0, 0));
		}

		public void RevertSelectedEdits(bool applyToText)
		{
			navigationModel.RevertEdits(applyToText);
		}

		/// <summary>
		/// Defers building the popup control until GetValue2 is called, and holds the prepared
		/// lines until then.
		/// </summary>
		class DiffPopupContent : CodeSource.IValueProvider
		{
			List<SimpleDiffPopup.DiffLine> lines;
			readonly ColoredTextBlockBrushes brushes;
			public DiffPopupContent(List<SimpleDiffPopup.DiffLine> lines, ColoredTextBlockBrushes brushes)
			{
				this.lines = lines;
				this.brushes = brushes;
			}
			public object GetValue2()
			{
				var popup = new SimpleDiffPopup(lines.ToArray(), brushes);
				AppHost.GUIService.Install(popup);
				return popup;
			}
		}

		/// <summary>
		/// Runs on the GUI invoker. Returns null when the line has no state or has no source diff
		/// on it or within a few lines before or after it.
		/// </summary>
		public CodeSource.IValueProvider CreatePopup(int line)
		{
			return AppHost.GUIService.Invoker.Invoke<DiffPopupContent>(() =>
				{
					if (lines.TryGet(line) == null)
						return default;
					int before = CountDiffLines(line, -1, 5);
					int after = CountDiffLines(line, 1, 5);
					if (before == 0 && after == 0)
						return default;

					var diffs = new List<ChangeSet.ChangeGroup>();

					var diffLines = new List<SimpleDiffPopup.DiffLine>();

					for (int i = line - before; i < line + after; i++)
						if (lines.TryGet(i)?.SourceDiff is { } diff)
							diffs.Add(diff);
					if (diffs.Count == 0)
						return default;

					// The leading whitespace of the common prefix of all old lines, and separately
					// of all new lines, is measured, and its length is passed to ToColoredText for
					// each line.
					var originalPrefix = Indentation.GetLeadingWhitespace(KeyValueSplitter.GetCommonPrefix(diffs.Select(diff => diff.GetText(true)), false));
					var modifiedPrefix = Indentation.GetLeadingWhitespace(KeyValueSplitter.GetCommonPrefix(diffs.Select(diff => diff.GetText(false)), false));
					foreach (var diff in diffs)
					{
						var originalText = diff.GetText(true);
						var modifiedText = diff.GetText(false);
						diffLines.Add(new SimpleDiffPopup.DiffLine(diff.ToColoredText(originalText, true, originalPrefix.Length), diff.ToColoredText(modifiedText, false, modifiedPrefix.Length)));
					}

					// Brushes are built once per session and reused by later popups.
					return new DiffPopupContent(diffLines, diffBrushes ??= CreateDiffBrushes());
				});
		}

		ColoredTextBlockBrushes diffBrushes;

		ColoredTextBlockBrushes CreateDiffBrushes()
		{
			// The array is sized to cover every index up to Normal and also Removed, so both
			// brush assignments stay within its bounds.
			var brushes = new ColoredTextBlockBrushes(typeof(DiffTextKind), (int)DiffTextKind.Normal + 1 + Math.Max(1, (int)DiffTextKind.Removed));
			// The theme's diff colors (ThemeColorRegistrar's New and Removed).
			brushes.BrushesByType[(int)DiffTextKind.New] = new(null,
				new SolidColorBrush(Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0x45A73B)));
			brushes.BrushesByType[(int)DiffTextKind.Removed] = new(null,
				new SolidColorBrush(Dravidor.GUI.Portable.Tools.GUITools.ColorFromRGB(0xE83942)));
			return brushes;
		}

		private int CountDiffLines(int line, int step, int max)
		{
			for (int count = 0; count < max; count++)
			{
				if (lines.TryGet(line)?.SourceDiff != null)
					line += step;
				else
					return count;
			}

			return max;
		}

		/// <summary>
		/// The appended line break lets RevertEdit reinsert whole lines; InterLineTagSpan trims it
		/// again for display.
		/// </summary>
		string FormatLine(string line) => line + Environment.NewLine;

		/// <summary>
		/// State of one buffer line: its character edits, the removed lines shown above or below
		/// it, its added block, its cached list index, its source diff and its collapse count.
		/// </summary>
		class LineState
		{
			List<EditBase.CharEdit> charEdits;

			public IEnumerable<EditBase.CharEdit> Items => charEdits.EnsureNotNull();

			public bool HasCharEdits => charEdits?.Count > 0;

			EditBase.LineEdit leadingEdit, trailingEdit;

			public EditBase.LineEdit LeadingEdit
			{
				get => leadingEdit;
				private set
				{
					leadingEdit = value;
				}
			}

			public EditBase.LineEdit TrailingEdit
			{
				get => trailingEdit;
				private set
				{
					trailingEdit = value;
				}
			}

			/// <summary>
			/// Clears the edit from the same slot on its previous owner before taking it, so moving
			/// an edit between lines leaves no stale reference.
			/// </summary>
			public void AttachEdit(EditBase.LineEdit edit, bool leading)
			{
				var previous = edit.Changed;
				if (previous != null)
				{
					if (leading)
					{
						if (previous.LeadingEdit == edit)
							previous.LeadingEdit = null;
					}
					else
					{
						if (previous.TrailingEdit == edit)
							previous.TrailingEdit = null;
					}
				}

				edit.Changed = this;
				if (leading)
					LeadingEdit = edit;
				else
					TrailingEdit = edit;
			}

			EditBase.BlockEdit block;
			public EditBase.BlockEdit Block { get => block; set => block = value; }

			/// <summary>
			/// Stays -1 until UpdateLineIndexes has seen this slot.
			/// </summary>
			int index = -1;

			public int Index
			{
				get => index;
				set => index = value;
			}

			public void ApplyFormatting(ChangeSet.ChangeInfo format)
			{
			}

			public void AddCharEdit(EditBase.CharEdit edit)
			{
				if (charEdits == null)
					charEdits = new List<EditBase.CharEdit>();
				charEdits.Add(edit);
			}

			/// <summary>
			/// Offsets before start stay put, as does one equal to start when inclusive is set.
			/// Offsets inside start..end report -1, meaning the edit was cut, and offsets at or
			/// after end move by delta.
			/// </summary>
			private int AdjustOffset(int offset, int start, int end, int delta, bool inclusive)
			{
				if (offset < start || (inclusive && offset == start))
					return offset;
				if (offset < end)
					return -1;
				return offset + delta;
			}

			/// <summary>
			/// For an insertion, end is 0, so every offset at or after start shifts. For example,
			/// inserting 2 characters at 4 moves an edit at 4..7 to 6..9, while inserting at 7
			/// leaves it unchanged, because a non-empty edit's end is inclusive.
			/// </summary>
			public void ShiftOffsets(int start, int end, int delta)
			{
				if (charEdits == null)
					return;

				for (int i = 0; i < charEdits.Count; i++)
				{
					int newStart = AdjustOffset(charEdits[i].Offset, start, end, delta, false);
					int newEnd = AdjustOffset(charEdits[i].EndOffset, start, end, delta, charEdits[i].Length > 0);
					if (newStart < 0 || newEnd < 0)
					{
						charEdits[i].Remove();
						// The index is stepped back so the element that slid into this position is
						// checked too.
						charEdits.RemoveAt(i--);
						continue;
					}

					if (newStart != charEdits[i].Offset || newEnd != charEdits[i].EndOffset)
						charEdits[i].SetRange(newStart, newEnd);
				}
			}

			/// <summary>
			/// Skips leading edits whose end is at or before minEndOffset, then moves the rest to
			/// target with their Offset shifted by offsetDelta, updating each edit's Line.
			/// </summary>
			public void MoveEditsTo(LineState target, int offsetDelta = 0, int minEndOffset = 0)
			{
				if (!(charEdits?.Count > 0 && target != null))
					return;
				target.charEdits ??= new List<EditBase.CharEdit>();

				int i;
				for (i = 0; i < charEdits.Count && charEdits[i].EndOffset <= minEndOffset; i++)
				{
				}

				foreach (var edit in charEdits.Skip(i))
				{
					edit.Line = target;
					edit.Offset += offsetDelta;
					target.charEdits.Add(edit);
				}

				charEdits.RemoveRange(i, charEdits.Count - i);
			}

			/// <summary>
			/// Marks the edits disposed but keeps them in the list; the slot itself is dropped by
			/// the caller.
			/// </summary>
			public void DetachEdits()
			{
				foreach (var edit in charEdits.EnsureNotNull())
					edit.Remove();
			}

			public ChangeSet.ChangeGroup SourceDiff { get; set; }

			/// <summary>
			/// The count is valid only while its generation matches the session's
			/// collapseGeneration; otherwise GetCollapseCount reads 0.
			/// </summary>
			int collapseGeneration = -1, collapseCount;

			public void SetCollapseInfo(int generation, int count)
			{
				collapseGeneration = generation;
				collapseCount = count;
			}

			public int GetCollapseCount(int generation) => generation != collapseGeneration ? 0 : collapseCount;

			/// <summary>
			/// A live block wins outright. Otherwise each live char edit is classed as inserted
			/// when it removed nothing, deleted when no new text remains, and modified otherwise;
			/// more than one class gives Mixed.
			/// </summary>
			public DiffOverlayType GetDisplayKind()
			{
				if (Block?.IsDisposed == false)
					return DiffOverlayType.AddedLines;
				if (charEdits == null)
					return default;

				bool inserted = false, deleted = false, modified = false;
				foreach (var edit in charEdits)
				{
					if (!edit.IsDisposed)
					{
						if (edit.length == 0)
							inserted = true;
						else if (edit.Length == 0)
							deleted = true;
						else
							modified = true;
					}
				}

				if (inserted)
					return deleted || modified ? DiffOverlayType.Mixed : DiffOverlayType.InsertedText;
				if (deleted)
					return inserted || modified ? DiffOverlayType.Mixed : DiffOverlayType.DeletedText;
				if (modified)
					return inserted || deleted ? DiffOverlayType.Mixed : DiffOverlayType.ModifiedText;
				return default;
			}
		}

		[Tag]
		private struct EditRange
		{
			public bool HasRange => startLine != null && endLine != null;
			public readonly LineState startLine, endLine;
			public readonly int startChar, endChar;
			public readonly bool isWholeLine;
			/// <summary>
			/// Returns 1 when the position lies before the range, -1 when after, and 0 inside or
			/// when the range is empty. Whole-line ranges compare by line only, and all comparisons
			/// read LineState.Index.
			/// </summary>
			public int CompareTo(SourceCoordinates position)
			{
				if (startLine == null || endLine == null)
					return 0;
				if (isWholeLine)
				{
					if (position.Line < startLine.Index)
						return 1;
					else if (position.Line > endLine.Index)
						return -1;
					return 0;
				}

				var start = new SourceCoordinates(startLine.Index, startChar);
				var end = new SourceCoordinates(endLine.Index, endChar);
				return position < start ? 1 : position > end ? -1 : 0;
			}

			public EditRange(LineState startLine, LineState endLine, int startChar, int endChar, bool isWholeLine)
			{
				this.startLine = startLine;
				this.endLine = endLine;
				this.startChar = startChar;
				this.endChar = endChar;
				this.isWholeLine = isWholeLine;
			}
		}

		/// <summary>
		/// Adapts the session to the navigation bar. It moves the caret between live edits, reverts
		/// selected ones and raises session end actions.
		/// </summary>
		class NavigationModel : IChangesetNavigation
		{
			ChangesetSession session;
			public NavigationModel(ChangesetSession session)
			{
				this.session = session;
			}
			public string DisplayName
			{
				get
				{
					try
					{
						if (session.document is var document && document != null)
							return NativePath.GetFileName(document.FilePath);
					}
					catch
					{
					}

					return "???";
				}
			}
			bool isEnabled;
			public bool IsEnabled
			{
				get => isEnabled;
				set => isEnabled = value;
			}
			bool isHighlighted;
			public bool IsHighlighted
			{
				get => isHighlighted;
				set => isHighlighted = value;
			}
			/// <summary>
			/// Returns 0 with no edits; otherwise it counts live edits, cached per session
			/// generation.
			/// </summary>
			public int EditCount
			{
				get
				{
					if (session.edits.IsNullOrEmpty())
						return 0;
					// The cached count is recomputed once the generation has moved on, as text
					// changes remove edits too.
					if (editCount is { } count && editCountGeneration == session.generation)
						return count;
					else
					{
						var value = GetActiveEdits()?.Length ?? 0;
						editCount = value;
						editCountGeneration = session.generation;
						return value;
					}
				}
				private set => editCount = value;
			}

			public bool IsCollapsible => false;

			public event EventHandler ContentChanged, LayoutInvalidated;
			int? editCount;
			int editCountGeneration;

			/// <summary>
			/// Collects live edits overlapping the selection, releases them, optionally restores
			/// their text, redraws, moves to the next live edit and ends the session once none
			/// remain.
			/// </summary>
			public void RevertEdits(bool applyToText)
			{
				var list = session.edits;
				if (list == null)
					return;
				session.UpdateLineIndexes();
				var selection = session.tagger.GetSelectionRange();

				var indexesToRemove = new List<int>();
				for (int i = 0; i < list.Length; i++)
				{
					var edit = list[i];
					if (edit.IsDisposed)
						continue;
					var range = edit.GetRange();
					// A result of 0 or more means the selection start is not past the edit. The
					// loop stops at the first edit that starts after the selection end, so it
					// treats the array as ordered by position.
					if (range.HasRange && range.CompareTo(selection.InclusiveStart) >= 0)
					{
						if (range.CompareTo(selection.ExclusiveEnd) > 0)
							break;
						indexesToRemove.Add(i);
					}
				}

				if (indexesToRemove.Count == 0)
				{
					ErrorReporter.ShowMessage("No edits found at the current caret position. Please select one or more edits first.");
					return;
				}

				//Remove from the bottom to preserve the ordering
				indexesToRemove.Reverse();
				foreach (int i in indexesToRemove)
				{
					var entry = list[i];
					// Marking it disposed first means the adornments and counts rebuilt afterward
					// no longer show it.
					entry.Release();
					if (applyToText)
						RevertEdit(session.tagger.view, entry);
					// Kept in step with each release; EditCount still recounts, as each release
					// moves the generation on.
					editCount--;
				}

				session.tagger.RebuildAdornments();
				session.UpdateLineIndexes();
				// After the reverse, the first index is the highest one reverted, so the search
				// starts just below that spot in the document.
				SelectNextAfter(indexesToRemove[0]);
				if (EditCount == 0)
					RaiseAction(SessionEndReason.Completed);
			}

			/// <summary>
			/// Looks for the first live edit after index, wrapping around. For example, with 8
			/// edits and index 5, it tries 6, 7, 0, 1 and so on.
			/// </summary>
			void SelectNextAfter(int index)
			{
				var edits = session.edits;
				if (edits.IsNullOrEmpty())
					return;
				for (int i = 0; i < edits.Length; ++i)
				{
					var next = (index + 1 + i) % edits.Length;
					if (edits[next].IsDisposed)
						continue;
					var range = edits[next].GetRange();
					MoveCaretTo(range, true);
					break;
				}
			}

			public void RaiseAction(SessionEndReason action) => session?.OnActionRaised(action);

			public void NavigateTo(bool backwards, SourceCoordinates? position = null)
			{
				var edits = GetActiveEdits();
				if (edits.IsNullOrEmpty())
					return;
				var target = position ?? session.tagger.GetCaretCoordinates();
				session.UpdateLineIndexes();

				int selected = backwards ? edits.Length - 1 : 0;
				for (int i = 0; i < edits.Length; i++)
				{
					var range = edits[i].GetRange();
					if (range.HasRange)
					{
						var comparison = range.CompareTo(target);
						if (backwards && comparison >= 0)
						{
							if (i > 0)
							{
								selected = i - 1;
								break;
							}

							selected = edits.Length - 1;
							break;
						}

						if (!backwards && comparison > 0)
						{
							selected = i;
							break;
						}
					}
				}

				var selectedRange = edits[selected].GetRange();
				MoveCaretTo(selectedRange, true);
			}

			/// <summary>
			/// Moves the caret to the range's start line and column, and with focus set also
			/// scrolls it into view and focuses the view.
			/// </summary>
			private void MoveCaretTo(EditRange range, bool focus)
			{
				if (range.startLine == null)
					return;

				var textView = session.tagger.view;

				var line = textView.TextBuffer.CurrentSnapshot.GetLineFromLineNumber(range.startLine.Index);
				var offset = range.startChar;
				// A whole-line edit places the caret at the first column of the line that the
				// value returned by Indentation.GetLeadingWhitespace measures, instead of at column zero.
				if (range.isWholeLine && offset == 0)
					offset = Indentation.GetLeadingWhitespace(line.GetText())?.Length ?? 0;

				textView.Caret.MoveTo(line.Start + offset, PositionAffinity.Successor);
				if (focus)
				{
					textView.Caret.EnsureVisible();
					textView.VisualElement.Focus();
				}
			}

			/// <summary>
			/// Null when BuildEdits has not run; otherwise a new array of only the live edits.
			/// </summary>
			private EditBase[] GetActiveEdits() => session.edits?.ArrayWhere(edit => !edit.IsDisposed);

			public void RaiseSecondaryAction(SessionEndReason action) => session.OnSecondaryActionRaised(action);
		}

		/// <summary>
		/// Supplies the scroll-bar overlay with colored rows, where the row count matches
		/// GetTotalLineCount: removed lines add rows, and collapsed regions fold into a single row.
		/// </summary>
		private class HighlightProvider : LogicalModel<DiffOverlayType>, IHighlighter<DiffOverlayType>
		{
			ChangesetSession session;

			public HighlightProvider(ChangesetSession session)
			{
				this.session = session;
			}

			public int Generation => session.generation;

			public IEnumerable<EnumSpan<DiffOverlayType>> GetHighlightBlocks()
			{
				int shift = 0;
				for (int line = 0; line < session.lines.Count; line++)
				{
					var state = session.lines.TryGet(line);
					if (state == null)
						continue;

					if (state.LeadingEdit is { } leading && !leading.IsDisposed)
					{
						var count = leading.Lines.Length;
						yield return new EnumSpan<DiffOverlayType>(DiffOverlayType.DeletedLines, line + shift, count);
						shift += count;
					}

					var kind = state.GetDisplayKind();
					// A collapsed run is folded into one row by combining the kinds of the hidden
					// lines. The jump is capped so it stays inside the list, and it repeats if the
					// line it lands on is itself collapsed.
					while (state?.GetCollapseCount(session.collapseGeneration) is { } collapsed && collapsed != 0 && collapsed < session.lines.Count - line)
					{
						for (int i = 0; i < collapsed; i++)
						{
							state = session.lines.TryGet(line + i + 1);
							var subKind = state?.GetDisplayKind() ?? default;
							if (state?.LeadingEdit is { } nested && !nested.IsDisposed)
								subKind = AdvancedScrollBar.CombineDiffOverlayTypes(subKind, DiffOverlayType.DeletedLines);
							kind = AdvancedScrollBar.CombineDiffOverlayTypes(kind, subKind);
						}
						line += collapsed;
						shift -= collapsed;
						state = session.lines.TryGet(line);
					}

					if (kind != default)
						yield return new EnumSpan<DiffOverlayType>(kind, line + shift, 1);

					if (state?.TrailingEdit is { } trailing && !trailing.IsDisposed)
					{
						var count = trailing.Lines.Length;
						yield return new EnumSpan<DiffOverlayType>(DiffOverlayType.DeletedLines, line + shift + 1, count);
						shift += count;
					}
				}
			}
		}

		/// <summary>
		/// Common base of the three edit kinds. The constructor registers the edit with its source
		/// change, and disposal is how an edit is accepted, reverted or cut by typing.
		/// </summary>
		abstract class EditBase : IReviewableEdit
		{
			public EditBase(ChangeSet.Change source, ChangesetSession owner)
			{
				this.source = source;
				this.owner = owner;
				source.AttachEdit(this);
			}
			protected readonly ChangesetSession owner;

			public ChangeSet.Change SourceDocument => source;
			readonly ChangeSet.Change source;
			bool isDisposed;
			/// <summary>
			/// One-way: once set, it cannot be cleared. Each first set notifies Changed listeners
			/// and invalidates the owning session.
			/// </summary>
			public bool IsDisposed
			{
				get => isDisposed;
				protected set
				{
					if (isDisposed)
						return;
					isDisposed = value;
					changed?.Invoke(this, new EditStateEventArgs());
					owner?.Invalidate();
				}
			}

			SenderEventHandler<IReviewableEdit, EditStateEventArgs> changed;

			public event SenderEventHandler<IReviewableEdit, EditStateEventArgs> Changed
			{
				add
				{
					changed += value;
				}
				remove
				{
					changed -= value;
				}
			}
			public abstract EditRange GetRange();

			public IReviewableEditCopy CreateDetail() => throw new NotSupportedException();

			public void Release() => IsDisposed = true;
			public void Remove() => IsDisposed = true;

			/// <summary>
			/// Added lines. The start and end LineStates are rewired by HandleDeletion and
			/// HandleInsertion as text moves.
			/// </summary>
			public class BlockEdit : EditBase
			{
				public BlockEdit(ChangeSet.Change source, LineState startLine, LineState endLine, ChangesetSession owner) : base(source, owner)
				{
					StartLine = startLine;
					EndLine = endLine;
				}

				LineState startLine, endLine;
				public LineState StartLine { get => startLine; set => startLine = value; }
				public LineState EndLine { get => endLine; set => endLine = value; }

				public override EditRange GetRange()
				{
					if (StartLine is { } start && EndLine is { } end)
						return new EditRange(start, end, 0, 0, true);
					return default;
				}
			}

			/// <summary>
			/// Removed lines, held as text with line breaks. Changed is the LineState that holds
			/// this edit as its leading or trailing edit.
			/// </summary>
			public class LineEdit : EditBase
			{
				public readonly string[] Lines;
				public LineEdit(ChangeSet.Change source, string[] lines, ChangesetSession owner) : base(source, owner)
				{
					Lines = lines;
				}

				LineState owningLine;
				public new LineState Changed
				{
					get => owningLine;
					set => owningLine = value;
				}

				public override EditRange GetRange()
				{
					if (Changed is { } line)
						return new EditRange(line, line, 0, 0, true);
					return default;
				}
			}

			/// <summary>
			/// length is the removed length, fixed at creation; Length is the current span in the
			/// buffer. For example, a hunk with old columns 4..9 and new 4..6 gives length 5,
			/// Offset 4 and Length 2.
			/// </summary>
			public class CharEdit : EditBase
			{
				int offset;
				public readonly int length;
				int currentLength;
				public int Offset { get => offset; set => offset = value; }
				public int Length { get => currentLength; private set => currentLength = value; }
				public readonly string Text;
				LineState line;
				public LineState Line { get => line; set => line = value; }

				public CharEdit(ChangeSet.Hunk segment, string text, LineState line, ChangesetSession owner) : base(segment, owner)
				{
					var info = segment.Columns;
					Offset = info.NewStart;
					length = info.OldEnd - info.OldStart;
					Length = info.NewEnd - info.NewStart;
					Line = line;
					Text = text;
				}

				public int EndOffset => Offset + Length;

				/// <summary>
				/// Called by ShiftOffsets when typing moves the edit's ends.
				/// </summary>
				public void SetRange(int start, int end)
				{
					Offset = start;
					Length = end - start;
				}

				public override EditRange GetRange()
				{
					if (Line is { } state)
						return new EditRange(state, state, Offset, EndOffset, false);
					return default;
				}
			}
		}
	}

	/// <summary>
	/// A zero-width tag whose adornment shows removed lines struck through, sized to the editor
	/// font so the reserved space matches the text height.
	/// </summary>
	private class InterLineTagSpan : ITagSpan<InterLineAdornmentTag>
	{
		ChangesetTagger tagger;
		string[] lines;
		readonly Typeface typeface;
		readonly double fontSize;
		readonly InterLineAdornmentTag tag;
		readonly SnapshotSpan span;

		double lineHeight;
		public InterLineTagSpan(ChangesetTagger tagger, SnapshotPoint position, string[] lines, bool isAboveLine)
		{
			this.tagger = tagger;
			// Trimming drops the line breaks that FormatLine appended, along with any trailing
			// whitespace.
			this.lines = lines.ArraySelect(line => line.TrimEnd());
			typeface = tagger.EditorFont.SourceCode.FontData;
			fontSize = tagger.EditorFont.SourceCode.Size;
			span = new SnapshotSpan(position, 0);
			// Each line takes fontSize times LineSpacing, rounded up. For example, size 13 with
			// spacing 1.2 gives 15.6, rounded to 16, so three lines reserve 48.
			lineHeight = Math.Ceiling(fontSize * (typeface?.FontFamily.LineSpacing ?? 1));
			tag = new InterLineAdornmentTag(CreateAdornment, isAboveLine, lineHeight * lines.Length, HorizontalPositioningMode.Absolute, 0, null);
		}

		UIElement CreateAdornment(InterLineAdornmentTag adornmentTag, IWpfTextView view, SnapshotPoint position)
		{
			return new TextBlock()
			{
				Width = view.ViewportWidth,
				Height = lineHeight * lines.Length,
				Background = tagger.provider.presenterState.GetBrush(MarkerKind.DeletedTextBackground),
				TextDecorations = TextDecorations.Strikethrough,
				Foreground = GUITools.ToBrush(tagger.EditorFont.SourceCode.NormalText, 128),
				Text = string.Join("\n", lines),
				FontFamily = typeface?.FontFamily,
				FontSize = fontSize,
				FontWeight = typeface?.Weight ?? default,
				FontStretch = typeface?.Stretch ?? default
			};
		}

		public InterLineAdornmentTag Tag => tag;
		public SnapshotSpan Span => span;
	}

	/// <summary>
	/// A zero-width tag that shows removed characters inline, struck through, at the edit's
	/// position.
	/// </summary>
	class IntraTextTagSpan : ITagSpan<IntraTextAdornmentTag>
	{
		readonly ChangesetTagger tagger;
		readonly IntraTextAdornmentTag tag;
		readonly SnapshotSpan span;
		public IntraTextAdornmentTag Tag => tag;
		public SnapshotSpan Span => span;
		public IntraTextTagSpan(ChangesetTagger tagger, SnapshotPoint position, string text)
		{
			this.tagger = tagger;
			var typeface = tagger.EditorFont.SourceCode.FontData;
			var textBlock = new TextBlock()
			{
				Background = this.tagger.provider.presenterState.GetBrush(MarkerKind.DeletedTextBackground),
				TextDecorations = TextDecorations.Strikethrough,
				Foreground = GUITools.ToBrush(this.tagger.EditorFont.SourceCode.NormalText, 128),
				Text = text,
				FontFamily = typeface?.FontFamily,
				FontSize = tagger.EditorFont.SourceCode.Size,
				FontWeight = typeface?.Weight ?? default,
				FontStretch = typeface?.Stretch ?? default
			};

			span = new SnapshotSpan(position, 0);
			if (typeface is { })
			{
				var height = Math.Ceiling(textBlock.FontSize * typeface.FontFamily.LineSpacing);
				// The baseline is rounded to half units. For example, size 13 with baseline 0.9
				// gives 11.7, which becomes 23.4 times two, rounds to 23, and ends as 11.5.
				// Without a typeface, the tag leaves sizing to the editor.
				var baseline = Math.Round(textBlock.FontSize * typeface.FontFamily.Baseline * 2) / 2;
				tag = new IntraTextAdornmentTag(textBlock, null, 0, baseline, height, 0, null);
			}
			else
			{
				tag = new IntraTextAdornmentTag(textBlock, null);
			}
		}
	}
}
