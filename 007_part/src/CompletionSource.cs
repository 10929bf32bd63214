/*
 * Provides code completion for a language service by acting as the editor's completion source,
 * item manager and commit manager at once. InitializeCompletion decides whether to take part and
 * which word span applies. GetCompletionContextAsync runs a code-complete request on a worker
 * thread, may rewrite text just before the word, attaches a CompletionSession to the editor
 * session and returns one placeholder item per entry. UpdateCompletionListAsync then filters by
 * the typed text and builds the real items, each tagged with its entry index, which
 * GetDescriptionAsync and TryCommit use to find the entry again. TextViewSource exposes the view
 * as line and column coordinates, and ImageCache turns icon keys into editor image elements.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Package;
using GardaTec.Suggestions;
using Dravidor.GUI.WPF;
using ZalmeZa.Editor.Coordinates;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Adornments;
using ZalmeZa.Editor.Suggestions;
using MeldeTia.Tools;
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.Immutable;
using System.Collections.Generic;
using Microsoft.VisualStudio.Editor;
using Dravidor;
using Dravidor.Logging;
using ZalmeZa;
using BSPEngine;
using ZalmeZa.Parsing;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Core.Imaging;
using CppProjectEngine.Interfaces;

/// <summary>
/// One instance serves all three completion roles, and every CompletionItem it creates names this
/// instance as its source. Per-session state is kept in a CompletionSession stored in the editor
/// session's property bag, not in this object.
/// </summary>
class CompletionSource : IAsyncCompletionSource, IAsyncCompletionItemManager, IAsyncCompletionCommitManager
{
	/// <summary>
	/// Printable ASCII from 0x20 up to 0x7D, with the letters A-Z and a-z removed, so digits,
	/// punctuation and space can all trigger ShouldCommitCompletion.
	/// </summary>
	readonly IEnumerable<char> _PotentialCommitCharacters;
	public IEnumerable<char> PotentialCommitCharacters
	{
		get
		{
			return _PotentialCommitCharacters;
		}
	}

	readonly LanguageService _Factory;
	readonly IVsEditorAdaptersFactoryService _EditorAdapterFactory;
	readonly ImageCache _IconProvider;
	readonly DebugLogger _Logger;

	/// <summary>
	/// Private key under which each real item stores its index into the session's entry list; items
	/// without it are cancelled on commit and get no description.
	/// </summary>
	object completionInfoPropertyKey = new object();

	/// <summary>
	/// Throws if the language service has no services object. The icon cache is stored on that
	/// services object, so it is created once and reused by every completion source built from the
	/// same services.
	/// </summary>
	public CompletionSource(LanguageService factory, ITextBuffer textBuffer, IVsEditorAdaptersFactoryService editorAdapterFactory)
	{
		_Factory = factory;
		_EditorAdapterFactory = editorAdapterFactory;
		_PotentialCommitCharacters = Enumerable.Range(0x20, 126 - 0x20).Select(i => (char)i).Where(c => (c < 'a' || c > 'z') && (c < 'A' || c > 'Z')).ToArray();
		var services = _Factory.Services?? throw new Exception("Failed to locate the language service object");
		_IconProvider = services.CoreIconCache as ImageCache;
		if (_IconProvider == null)
			services.CoreIconCache = _IconProvider = new ImageCache(services.m_IconProvider);
		_Logger = _Factory.Services.Context.DebugLogger;
	}

	/// <summary>
	/// Zero-based character offsets into the snapshot: triggerPosition is where the word being
	/// completed starts, and endPosition is the caret point. The column properties subtract the
	/// line start, so they assume both offsets lie on the line.
	/// </summary>
	public struct TriggerPosition
	{
		public int triggerPosition, endPosition;
		public ITextSnapshotLine line;
		public int LineNumber
		{
			get
			{
				return line.LineNumber;
			}
		}

		public int EndColumn
		{
			get
			{
				return endPosition - line.Start.Position;
			}
		}

		public int StartColumn
		{
			get
			{
				return triggerPosition - line.Start.Position;
			}
		}

		public int Length
		{
			get
			{
				return endPosition - triggerPosition;
			}
		}

		/// <summary>
		/// Debug text that marks the span with angle brackets; for the line "abc def" with start
		/// column 4 and end column 7, the result is "abc &lt;def&gt;".
		/// </summary>
		public override string ToString()
		{
			var span = line.GetText();
			return span.Substring(0, StartColumn) + "<" + span.Substring(StartColumn, EndColumn - StartColumn) + ">" + span.Substring(EndColumn);
		}

		public SourceCoordinates ToSourceCoordinates()
		{
			return new SourceCoordinates(LineNumber, StartColumn);
		}
	}

	/// <summary>
	/// Scans left from the point while the characters are word characters and stops at the line
	/// start. If the two characters before the point are word characters and the third is not,
	/// start becomes point minus 2, and the span covers those two characters.
	/// </summary>
	static TriggerPosition GetApplicableSpan(SnapshotPoint point)
	{
		int selectionEnd = point.Position;
		var containingLine = point.GetContainingLine() ?? throw new Exception("Failed to locate matching line");
		var lineText = point.Snapshot.GetText(containingLine.Start.Position, selectionEnd - containingLine.Start.Position);
		int start = selectionEnd;
		for (int i = lineText.Length - 1; i >= 0 && WordCharacters.IsWordCharacter(lineText[i]); i--)
			start--;
		return new TriggerPosition { line = containingLine, triggerPosition = start, endPosition = selectionEnd };
	}

	/// <summary>
	/// The parse runs through Task.Run so the editor thread does not wait on it. A missing result
	/// becomes a default value with null candidates, which returns an empty context.
	/// </summary>
	public async Task<CompletionContext> GetCompletionContextAsync(IAsyncCompletionSession session, CompletionTrigger trigger, SnapshotPoint triggerLocation, SnapshotSpan applicableToSpan, CancellationToken token)
	{
		_Logger?.Trace("GetCompletionContextAsync() - starting");
		var pos = GetApplicableSpan(triggerLocation);

		var parser = _Factory.Services.Context.Parser;
		// A backspace trigger turns off recursive completion for both the command-line lookup and
		// the request.
		bool completeRecursively = trigger.Reason != CompletionTriggerReason.Backspace;

		var tokenCandidates = new ApplicableTokenCandidates(_Factory.m_Settings, null, pos.ToSourceCoordinates(), TokenTools.GetTokenType(_Factory.GetTokenInfo(pos.LineNumber, pos.StartColumn))
			, _Factory.GetCommandLineForSourceFile(pos.LineNumber, pos.EndColumn, completeRecursively));

		var viewAdapter = new TextViewSource(session.TextView, _Factory);

		var request = new SourceParseRequest.CodeComplete(_Factory.m_Project.m_Settings.m_Configuration, tokenCandidates, viewAdapter, null, null, completeRecursively);
		await System.Threading.Tasks.Task.Run(() => parser.ProcessRequest(request));
		var resultsTask = request.Result?.GetApplicableSuggestions(viewAdapter, new SourceCoordinates(pos.LineNumber, pos.StartColumn)) ?? default;

		if (resultsTask.m_ApplicableCandidates == null)
		{
			_Logger?.Trace("GetCompletionContextAsync(" + pos + ") -> empty");
			return CompletionContext.Empty;
		}
		else
		{
			// adjustedPos is the caret position as the parser reports it; it is shifted below if
			// the line text is rewritten.
			var adjustedPos = resultsTask.Position;
			try
			{
				// The parser may ask to replace the text just before the word, mod.Start, with
				// mod.NewText. The edit happens only if the buffer still holds exactly mod.Start
				// there. When replacing "ab" with "xyz", replaceLen is 1, so both ends of the
				// trigger span move right by one.
				var mod = resultsTask.LineReplacement;
				if (mod.Start != null && mod.NewText != null)
				{
					var replaceLen = mod.NewText.Length - mod.Start.Length;
					var subtext = new Span(pos.triggerPosition - mod.Start.Length, mod.Start.Length);
					if (session.TextView.TextBuffer.CurrentSnapshot.GetText(subtext) == mod.Start)
					{
						session.TextView.TextBuffer.Replace(subtext, mod.NewText);
						pos.triggerPosition += replaceLen;
						pos.endPosition += replaceLen;
						// The replace creates a new snapshot, so the line is fetched again to keep
						// the column math valid.
						pos.line = session.TextView.TextSnapshot.GetLineFromLineNumber(pos.line.LineNumber);
						mod.ModifyPosition(ref adjustedPos);
					}
				}
			}
			catch { }

			var candidates = new CompletionResult(new CompletionItemsProvider(resultsTask));
			(_Factory.Services.Context as mq1)?.BindSessionParametersToPersistentSettings(candidates);

			_Logger?.Trace("GetCompletionContextAsync() before switch to GUI thread");
			_Logger?.Trace("GetCompletionContextAsync() switched to GUI thread");
			// The session registers itself as the owner's current session, and Attach stores it in
			// the editor session so the other callbacks can find it.
			new CompletionSession(session, candidates, pos, _Factory, _Factory.Services, viewAdapter, resultsTask.Data, adjustedPos).Attach();
			// These "#i" items only set the count. They carry no index property, and
			// UpdateCompletionListAsync replaces them with the real items.
			var items = new CompletionItem[candidates.GetItemList().GetEntries().Length];
			for(int i=0;i<items.Length;i++)
				items[i] = new CompletionItem("#" + i, this);

			_Logger?.Trace(string.Format("GetCompletionContextAsync({0}) -> {1} results", pos, items.Length));
			return new CompletionContext(items.ToImmutableArray(), null, InitialSelectionHint.RegularSelection);
		}
	}

	/// <summary>
	/// Popup presenter built on the view's "completion" space reservation manager, which it looks
	/// up on the first Open and keeps for later calls.
	/// </summary>
	public class CompletionPresenter : ICompletionPresenter, IDisposable
	{
		readonly ITextView _View;
		readonly LanguageService _Factory;
		ISpaceReservationManager _SpaceManager;
		ISpaceReservationAgent _ReservedSpaceAgent;

		public CompletionPresenter(ITextView view, LanguageService factory, ITextBuffer textBuffer, IVsEditorAdaptersFactoryService editorAdapterFactory)
		{
			_View = view;
			_Factory = factory;
		}

		public event EventHandler<CompletionFilterChangedEventArgs> FiltersChanged;

		public event EventHandler<CompletionItemSelectedEventArgs> CompletionItemSelected;

		public event EventHandler<CompletionItemEventArgs> CommitRequested;

		public event EventHandler<CompletionClosedEventArgs> CompletionClosed;

		/// <summary>
		/// Detaches from the manager and clears both references, so the next Open looks up the
		/// manager again.
		/// </summary>
		public void Close()
		{
			if(_ReservedSpaceAgent != null && _SpaceManager != null)
			{
				_SpaceManager.AgentChanged -= this.SpaceManager_AgentChanged;
				_SpaceManager.RemoveAgent(_ReservedSpaceAgent);
				_ReservedSpaceAgent = null;
				_SpaceManager = null;
			}
		}

		public void Dispose()
		{
			if (_SpaceManager != null)
				_SpaceManager.AgentChanged -= this.SpaceManager_AgentChanged;
		}

		public void Open(IAsyncCompletionSession session, CompletionPresentationViewModel viewModel)
		{
			if (this._SpaceManager == null)
			{
				var mgr = (_View as IWpfTextView)?.GetSpaceReservationManager("completion");
				mgr.AgentChanged += SpaceManager_AgentChanged;
				this._SpaceManager = mgr;
			}
			_ReservedSpaceAgent = _SpaceManager.CreatePopupAgent(viewModel.ApplicableToSpan, PopupStyles.None, new System.Windows.Controls.ListBox { Width = 100, ItemsSource = new string[] { "item1", "item2", "item3" }, Focusable = false });
			_SpaceManager.AddAgent(_ReservedSpaceAgent);
		}

		/// <summary>
		/// When the manager removes this presenter's agent without putting a new one in its place,
		/// the presenter closes itself to drop its references.
		/// </summary>
		private void SpaceManager_AgentChanged(object sender, SpaceReservationAgentChangedEventArgs e)
		{
			if (e.NewAgent == null && e.OldAgent == _ReservedSpaceAgent)
				this.Close();
		}

		public void Update(IAsyncCompletionSession session, CompletionPresentationViewModel viewModel)
		{
		}
	}

	/// <summary>
	/// Caches one editor image handle per icon key under a lock. When a key has no icon, a null
	/// handle is cached, so later lookups return null without building the bitmap again.
	/// </summary>
	class ImageCache
	{
		readonly ILanguageServiceImageList _IconList;
		Dictionary<ImageKey, IImageHandle> m_IconMap = new Dictionary<ImageKey, IImageHandle>();
		readonly Microsoft.VisualStudio.Imaging.ImageLibrary _ImageLibrary;

		public ImageCache(ILanguageServiceImageList iconList)
		{
			_IconList = iconList;
			_ImageLibrary = Microsoft.VisualStudio.Imaging.ImageLibrary.Default;
		}

		/// <summary>
		/// Undefined keys return null at once. Otherwise the bitmap from the icon list is converted
		/// to a WPF image, registered with the default image library, and wrapped in an
		/// ImageElement whose automation name includes the key.
		/// </summary>
		public ImageElement GetImageElement(ImageKey iconInfo)
		{
			if (!iconInfo.IsDefined())
				return null;
			IImageHandle h;
			lock (m_IconMap)
			{
				if (!m_IconMap.TryGetValue(iconInfo, out h))
				{
					var icon = _IconList?.ToWinformsBitmap(iconInfo);
					if (icon != null)
						h = _ImageLibrary.AddCustomImage(icon.ToWPFImage(), false);
					m_IconMap[iconInfo] = h;
				}
			}
			if (h == null)
				return null;
			return new ImageElement(h.Moniker.ToImageId(), string.Format("{0}.CodeCompletion.Icon.{1}", "VisualGDB", iconInfo));
		}
	}

	/// <summary>
	/// Per-session state shared by the completion callbacks: the parse result, the trigger span,
	/// the filter buttons and the selected index. selectedIndex stays -1 until
	/// UpdateCompletionListAsync records a selection, and TryCommit refuses to commit while it is
	/// negative.
	/// </summary>
	class CompletionSession : LanguageService.IActiveSession
	{
		public readonly CompletionResult result;
		public readonly TextViewSource document;
		public readonly IAsyncCompletionSession session;
		public readonly ICategoryFilterButton[] filterButtons;
		readonly Dictionary<string, ICategoryFilterButton> filtersByText;
		public TriggerPosition trigger;
		LanguageService owner;
		IDisposable uiBlocker;
		public readonly CompletionHost completionHost;
		public readonly SourceCoordinates caretCoordinates;
		public bool IsActive { get; private set; } = true;
		public int selectedIndex = -1;

		/// <summary>
		/// Subscribes to dismissal and commit so the session deactivates itself, becomes the
		/// owner's CurrentSession, and holds a handle that suppresses top-level bar changes until
		/// it deactivates.
		/// </summary>
		public CompletionSession(IAsyncCompletionSession session, CompletionResult result, TriggerPosition trigger, LanguageService owner, LanguageServiceHost host, TextViewSource document, CompletionHost completionHost, SourceCoordinates caretCoordinates)
		{
			this.session = session;
			this.result = result;
			this.document = document;
			this.completionHost = completionHost;
			this.caretCoordinates = caretCoordinates;
			filterButtons = result.GetPredefinedSuggestionFilters(true);
			filtersByText = filterButtons.EnsureNotNull().ToOverridingDictionary(c => c.Text);
			this.trigger = trigger;
			session.Dismissed += HandleSessionEnd;
			session.ItemCommitted += OnItemCommitted;
			this.owner = owner;
			owner.CurrentSession = this;
			uiBlocker = host?.Context?.SuppressTopLevelBarChanges();
		}

		/// <summary>
		/// Releases the UI blocker and clears the owner's CurrentSession only if it still points to
		/// this session, so a newer session that replaced it stays in place.
		/// </summary>
		void Deactivate()
		{
			Disposer.DisposeAndClear(ref uiBlocker);
			IsActive = false;
			Interlocked.CompareExchange<LanguageService.IActiveSession>(ref owner.CurrentSession, null, this);
		}

		private void OnItemCommitted(object sender, CompletionItemEventArgs e)
		{
			Deactivate();
		}

		private void HandleSessionEnd(object sender, EventArgs e)
		{
			Deactivate();
		}

		/// <summary>
		/// Returns null when Attach was never called for this editor session.
		/// </summary>
		public static CompletionSession GetSession(IAsyncCompletionSession session)
		{
			session.Properties.TryGetProperty<CompletionSession>(typeof(CompletionSession), out var obj);
			return obj;
		}

		/// <summary>
		/// Returns the text from the trigger start to the selection start, or "" if the selection
		/// is before the trigger. Leading colons are dropped, so "::foo" becomes "foo".
		/// </summary>
		public string GetTypedText()
		{
			var t = session.TextView.Selection.Start.Position;
			if (t.Position < trigger.triggerPosition)
				return "";
			return t.Snapshot.GetText(trigger.triggerPosition, t.Position - trigger.triggerPosition)?.TrimStart(':');
		}

		public void Attach()
		{
			session.Properties[typeof(CompletionSession)] = this;
		}

		internal void SetFilterChecked(string text, bool isChecked)
		{
			if (filtersByText.TryGetValue(text, out var button))
				button.IsChecked = isChecked;
		}
	}

	/// <summary>
	/// Any failure, a missing index property or a null description returns an empty string. The
	/// popup is built through VSTools.RunInCurrentThread.
	/// </summary>
	public async Task<object> GetDescriptionAsync(IAsyncCompletionSession session, CompletionItem item, CancellationToken t)
	{
		try
		{
			var si = CompletionSession.GetSession(session) ?? throw new Exception("Missing session extension");
			if (!item.Properties.TryGetProperty<int>(completionInfoPropertyKey, out var suggestionIndex))
				return "";

			var description = si.result.ItemsProvider.GetPopupContent(suggestionIndex, PopupContentKind.Default);
			if (description == null)
				return "";

			return VSTools.RunInCurrentThread(() => new SuggestionDescriptionPopup(VSTools.GetCommonSettings(), description, null));
		}
		catch
		{
			return "";
		}
	}

	/// <summary>
	/// Takes part only while the language service is active and only for insertion, backspace and
	/// explicit invoke triggers. Exceptions are logged and the method declines.
	/// </summary>
	public CompletionStartData InitializeCompletion(CompletionTrigger trigger, SnapshotPoint triggerLocation, CancellationToken token)
	{
		_Logger?.Trace("InitializeCompletion()");
		try
		{
			if (!_Factory.IsActive)
				return CompletionStartData.DoesNotParticipateInCompletion;

			switch (trigger.Reason)
			{
				case CompletionTriggerReason.Insertion:
				case CompletionTriggerReason.Backspace:
				case CompletionTriggerReason.InvokeAndCommitIfUnique:
				case CompletionTriggerReason.Invoke:
					break;
				default:
					return CompletionStartData.DoesNotParticipateInCompletion;
			}


			var context = GetApplicableSpan(triggerLocation);

			var info = _Factory.GetTokenInfo(context.LineNumber, context.EndColumn);

			// After a backspace, completion starts only if the token at the caret has the
			// MemberSelect trigger flag.
			if (trigger.Reason == CompletionTriggerReason.Backspace && (info.Trigger & TokenTriggers.MemberSelect) == 0)
				return CompletionStartData.DoesNotParticipateInCompletion;

			// The applicable span is the word before the caret from GetApplicableSpan; it is empty
			// when the caret follows a non-word character.
			var span = new SnapshotSpan(triggerLocation.Snapshot, new Microsoft.VisualStudio.Text.Span(context.triggerPosition, context.Length));
			try
			{
				_Logger?.Trace(string.Format("InitializeCompletion({0}, {1}):  \"{2}\"", context.LineNumber, context.StartColumn, context));
			}
			catch { }

			return new CompletionStartData(CompletionParticipation.ProvidesItems, span);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to create completion session");
		}
		return CompletionStartData.DoesNotParticipateInCompletion;
	}

	/// <summary>
	/// Returns null when no CompletionSession is attached. The editor's filter selections are
	/// copied onto the session's buttons before UpdateList, so the update sees the current filter
	/// state.
	/// </summary>
	public async Task<FilteredCompletionModel> UpdateCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionDataSnapshot self, CancellationToken token)
	{
		_Logger?.Trace("UpdateCompletionListAsync() - background thread");
		var si = CompletionSession.GetSession(session);
		if (si == null)
			return null;
		_Logger?.Trace("UpdateCompletionListAsync() - GUI thread");
		string newText = si.GetTypedText().TrimStart();
		foreach (var filter in self.SelectedFilters.EnsureNotNull())
			si.SetFilterChecked(filter.Filter.DisplayText, filter.IsSelected);

		_Logger?.Trace("UpdateCompletionListAsync() UpdateList starting");

		var updateResult = si.result.UpdateList(newText);

		_Logger?.Trace("UpdateCompletionListAsync() UpdateList done");

		var items = updateResult.m_List.m_Suggestions.EnsureNotNull().Select(CreateItem).ToArray();
		_Logger?.Trace("UpdateCompletionListAsync() created items");

		var selection = updateResult.GetBestSelection();
		// The model needs an index of at least zero, but the session keeps the raw index, so a
		// negative index still blocks TryCommit.
		int selectionIndex = Math.Max(0, selection.Index);

		si.selectedIndex = selection.Index;
		_Logger?.Trace(string.Format("UpdateCompletionListAsync(\"{0}\") -> {1} results", newText, items.Length));
		// When nothing matches, typed text with a non-word character dismisses the session.
		// Otherwise the typed text alone becomes a single item, which has no index property and so
		// cannot be committed through TryCommit.
		if (items.Length == 0)
		{
			if (ContainsNonWordCharacters(newText))
			{
				session.Dismiss();
				return null;
			}

			items = new CompletionItemWithHighlight[] { new CompletionItemWithHighlight(new CompletionItem(newText, this)) };
		}

		var model = new FilteredCompletionModel(
			items: ImmutableArray.Create(items),
			selectedItemIndex: selectionIndex,
			filters: si.filterButtons.Where(c => c.IsVisible).Select(Convert).ToImmutableArray(),
			selectionHint: selection.PreserveUserSelection ? UpdateSelectionHint.SoftSelected : UpdateSelectionHint.Selected,
			centerSelection: false,
			uniqueItem: null);
		_Logger?.Trace("UpdateCompletionListAsync() returning");
		return model;

		// Maps a filtered result back to the full entry list by its index; a missing entry is
		// shown as "???".
		CompletionItemWithHighlight CreateItem(CompletionItemsProvider.FilteredItem result)
		{
			return CreatePresentation(si.result.GetItemList().GetEntries().TryGet(result.Index), result.Index);
		}
	}

	/// <summary>
	/// Returns false for null or empty text, and true as soon as any character is not a word
	/// character.
	/// </summary>
	private static bool ContainsNonWordCharacters(string newText)
	{
		if (newText == null)
			return false;
		foreach (var ch in newText)
			if (!WordCharacters.IsWordCharacter(ch))
				return true;
		return false;
	}

	/// <summary>
	/// Reuses the filter object kept in the button's Tag, or builds one from the button's text,
	/// access key and icon. The result always takes the button's current checked state and is
	/// stored back in Tag for the next update.
	/// </summary>
	CompletionFilterWithState Convert(ICategoryFilterButton arg)
	{
		var f = arg.Tag as Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionFilterWithState ??
			new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionFilterWithState(
			new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionFilter(arg.Text, new string(arg.AccessKey, 1),
			_IconProvider.GetImageElement(new ImageKey(arg.Icon))), true, arg.IsChecked);
		arg.Tag = f = f.WithSelected(arg.IsChecked);
		return f;
	}

	/// <summary>
	/// Stores the entry index on the item for later lookup. Filterable entries highlight the whole
	/// display text, the span from 0 to the text length.
	/// </summary>
	CompletionItemWithHighlight CreatePresentation(CompletionEntry entry, int index)
	{
		string text = entry?.GetDisplayText() ?? "???";
		var item = new CompletionItem(text, this, _IconProvider.GetImageElement(entry == null ? default(ImageKey) : entry.GetIconInfo()));
		item.Properties[completionInfoPropertyKey] = index;

		if (entry != null && (entry.GetFlags() & SuggestionFlags.Filterable) != 0)
			return new CompletionItemWithHighlight(item, ImmutableArray.Create(new Microsoft.VisualStudio.Text.Span(0, text.Length)));
		else
			return new CompletionItemWithHighlight(item);
	}

	/// <summary>
	/// Keeps the order in which the items were created.
	/// </summary>
	public async Task<ImmutableArray<CompletionItem>> SortCompletionListAsync(IAsyncCompletionSession session, AsyncCompletionSessionInitialDataSnapshot data, CancellationToken token)
	{
		return data.InitialList;
	}

	/// <summary>
	/// A completion host, when present, decides whether the typed character commits. Without one,
	/// any non-word character commits. Exceptions are logged and give false.
	/// </summary>
	public bool ShouldCommitCompletion(IAsyncCompletionSession session, SnapshotPoint location, char typedChar, CancellationToken token)
	{
		try
		{
			var ext = CompletionSession.GetSession(session);
			if (ext == null)
				return false;
			var current = ext.GetTypedText();
			var rv = ext.completionHost?.HandleCharAsInput(current, ext.selectedIndex, typedChar) ?? !WordCharacters.IsWordCharacter(typedChar);
			_Logger?.Trace(string.Format("ShouldCommitCompletion('{0}', {1}) -> {2}", typedChar, token.IsCancellationRequested, rv));
			return rv;
		}
		catch (Exception ex)
		{
			_Logger?.Trace(string.Format("ShouldCommitCompletion('{0}') -> {1}", typedChar, ex.Message));
		}
		return false;
	}

	/// <summary>
	/// Cancels when there is no session, no selection, or the item has no entry index. Otherwise it
	/// notifies the entry, lets a FallbackCommitter insert text, and adjusts the language service's
	/// pending task.
	/// </summary>
	public CommitResult TryCommit(IAsyncCompletionSession session, ITextBuffer buffer, CompletionItem item, char typedChar, CancellationToken token)
	{
		var ext = CompletionSession.GetSession(session);
		if (ext == null || ext.selectedIndex < 0)
			return new CommitResult(isHandled: true, CommitBehavior.CancelCommit);

		var view = _EditorAdapterFactory.GetViewAdapter(session.TextView);

		_Logger?.Trace("TryCommit(" + ext.selectedIndex + ")");

		if (!item.Properties.TryGetProperty<int>(completionInfoPropertyKey, out var suggestionIndex))
			return new CommitResult(isHandled: true, CommitBehavior.CancelCommit);

		var originalText = ext.GetTypedText();
		ext.result.GetItemList().GetEntries().TryGet(suggestionIndex)?.OnCommitted();

		bool hideTooltip = true;
		var fallback = ext.completionHost as FallbackCommitter;
		if (fallback != null)
		{
			var task = new TextCompletionTask(_Factory, view, ext.result.ItemsProvider, ext.document, ext.caretCoordinates, originalText, suggestionIndex, hideTooltip, typedChar);
			// If the fallback committer does not handle the task, the applicable span, mapped to
			// the current snapshot, is replaced with the task's text, unless that text is null or
			// empty.
			if (!fallback.TryCommit(task))
			{
				_Logger?.Trace("TryCommit(): fallback commit of '" + task.TextToInsert + "'");
				if (!string.IsNullOrEmpty(task.TextToInsert))
					buffer.Replace(session.ApplicableToSpan.GetSpan(buffer.CurrentSnapshot).Span, task.TextToInsert);
			}
		}

		var tempRequest = CommitFlags.Create(typedChar, hideTooltip);
		var pendingTask = _Factory.PendingTask.GetCurrent();
		if (pendingTask != null)
		{
			pendingTask.Flags = tempRequest;
			var cursor = session.TextView.Selection.Start;
			try
			{
				// By the operator order, parameter info is shown either when the character before
				// the caret is '(' or whenever ',' was typed; any failure while reading the text
				// is ignored.
				if (cursor.Position.Position > 0 && cursor.Position.Snapshot.GetText()[cursor.Position.Position - 1] == '(' || typedChar == ',')
					pendingTask.ShowParameterInfo = true;
			}
			catch { }

			if (!tempRequest.SuppressTypedChar)
			{
				// If the flags do not already suppress the typed character, an opening '(', '<' or
				// '[' is suppressed and recorded as the trigger character for the pending task.
				if (typedChar == '(' || typedChar == '<' || typedChar == '[')
				{
					pendingTask.Flags.SuppressTypedChar = true;
					pendingTask.TriggerChar = typedChar;
				}
			}
		}

		// Further type-char handlers are skipped only when a pending task exists and its flags
		// suppress the typed character.
		return new CommitResult(isHandled: true, pendingTask != null && pendingTask.Flags.SuppressTypedChar ? CommitBehavior.SuppressFurtherTypeCharCommandHandlers : CommitBehavior.None);
	}

	/// <summary>
	/// Adapts an editor view to the parser's line and column interfaces. Every member reads the
	/// view's current snapshot, so coordinates always resolve against the latest text.
	/// </summary>
	private class TextViewSource : ISourceTextView, ISourceDocument, ICaretPositionSource, ITokenSource, IEditableTextSource, ILineLengthSource
	{
		private ITextView _Editor;
		private readonly LanguageService _Factory;

		public TextViewSource(ITextView editor, LanguageService factory)
		{
			this._Editor = editor;
			this._Factory = factory;
		}

		private ITextSnapshot Snapshot
		{
			get
			{
				return _Editor.TextSnapshot;
			}
		}

		public SourceCoordinates CaretCoordinates
		{
			get
			{
				var p = _Editor.Caret.Position.BufferPosition;
				var line = p.GetContainingLine();
				return new SourceCoordinates(line.LineNumber, p.Position - line.Start.Position);
			}
			// Sets the caret from a line number plus a character offset; the offset is added to
			// the line start without checking the line length.
			set
			{
				var pt = this._Editor.TextSnapshot.GetLineFromLineNumber(value.Line).Start.Add(value.CharOffset);
				_Editor.Caret.MoveTo(pt);
			}
		}

		public SourceCoordinates GetCaretCoordinates()
		{
			return CaretCoordinates;
		}

		public int LineCount
		{
			get
			{
				return Snapshot.LineCount;
			}
		}

		public SourceCoordinates GetCoordinatesAt(int position)
		{
			var line = Snapshot.GetLineFromPosition(position);
			return new SourceCoordinates(line.LineNumber, position - line.Start.Position);
		}

		public int GetLineLength(int lineIndex)
		{
			return Snapshot.GetLineFromLineNumber(lineIndex).Length;
		}

		public string GetText(SourceRange range, bool throwOnError = true)
		{
			try
			{
				var snapshot = Snapshot;
				int endLine = range.ExclusiveEnd.Line;
				if (endLine < 0 || endLine == int.MaxValue)
				{
					if (snapshot.LineCount == 0)
						return "";
					endLine = snapshot.LineCount - 1;
				}
				int endPos = range.ExclusiveEnd.CharOffset;
				if (endPos < 0 || endPos == int.MaxValue)
					endPos = snapshot.GetLineFromLineNumber(endLine).Length;

				int startInChars = GetOffset(range.InclusiveStart);
				int endInChars = GetOffset(new SourceCoordinates(endLine, endPos));
				return _Editor.TextSnapshot.GetText(startInChars, endInChars - startInChars);
			}
			catch (Exception) when (!throwOnError)
			{
				return "";
			}
		}

		/// <summary>
		/// A negative offset returns the line's token with an empty 0..0 span instead of querying
		/// token info.
		/// </summary>
		public TokenSpan GetTokenAt(SourceCoordinates position)
		{
			if (position.CharOffset < 0)
				return new TokenSpan(_Factory.LogToken(position.Line), 0, 0);
			var info = _Factory.GetTokenInfo(position.Line, position.CharOffset);
			return new TokenSpan(info.Token, info.StartIndex, info.EndIndex);
		}

		/// <summary>
		/// Line start plus the character offset, with no clamping to the line length.
		/// </summary>
		public int GetOffset(SourceCoordinates position)
		{
			return Snapshot.GetLineFromLineNumber(position.Line).Start.Position + position.CharOffset;
		}

		public void ReplaceRange(SourceRange range, string newText)
		{
			int startInChars = GetOffset(range.InclusiveStart);
			int endInChars = GetOffset(range.ExclusiveEnd);
			this._Editor.TextBuffer.Replace(new Microsoft.VisualStudio.Text.Span(startInChars, endInChars - startInChars), newText);
		}
	}
}
