/*
 * Tracks the context for one AI editing step: a selected primary editing scope, a set of auxiliary
 * scopes keyed by DiscoveredSymbol, and a guideline tree. Changes to scopes, guidelines or the
 * primary scope's quoting editor lead to RunAnalysis, which builds a DependencyAnalysisRequest
 * from the current selection and auxiliary items and hands it to context.DependencyAnalyzer. While
 * a batch from BeginBatchUpdate is open, those calls are absorbed and replayed as one analysis
 * when it is disposed. SyncReferences and ApplyPromptReferences merge incoming references through
 * AddReferencedScopes, which respects the step an item was added at and the strength of its
 * origin. Derived UI state (filtered list, annotation, summary) is recomputed after each change
 * and raised through property notifications and the context's scope watchers.
 */
using MeldeTia;
using MeldeTia.Tools;
using static ObroVex.Augmentations.AIGuidelineSheet;
using ObroVex.GUI.Models;
using ObroVex.Session;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

public class Workspace2 : ObservableBase, ResultSink
{
	GuidelineTreeRoot m_GuidelineManager;
	internal AIChatView context;

	readonly AIEngine m_Host;
	readonly RequestInfo m_RequestInfo;
	/// <summary>
	/// Session key handed to each GuidelineTreeRoot created in InitializeGuidelines.
	/// </summary>
	string m_PromptBasedGuidelineLocation;

	/// <summary>
	/// One item per key computed by PersistentScope.ComputeKey; AddScopeFromNode refuses the key of
	/// the selected primary scope, so the primary is not also added here through that path.
	/// </summary>
	Dictionary<DiscoveredSymbol, AuxiliaryScopeItem.PersistentScopeItem> m_AuxiliaryScopes = new Dictionary<DiscoveredSymbol, AuxiliaryScopeItem.PersistentScopeItem>();
	string m_PrimaryScopeAnnotationText;
	PromptMetrics m_PromptMetrics;
	string m_SynthesizedPrompt;
	string m_ExtraContextSummary = "";

	internal Workspace2(AIEngine host, AIChatView context, RequestInfo requestInfo, AIEditSession session)
	{
		m_Host = host;
		m_PromptBasedGuidelineLocation = session.key;
		this.context = context;
		m_RequestInfo = requestInfo;
		InitializeGuidelines();
	}

	public string ExtraContextSummary
	{
		get { return m_ExtraContextSummary; }
		private set { m_ExtraContextSummary = value; OnPropertyChanged(nameof(ExtraContextSummary)); }
	}

	public NodeFilterManager<SnippetTree.TreeNode> GuidelineTree => m_GuidelineManager.Tree;
	/// <summary>
	/// True both when the manager is missing and when it holds no guidelines.
	/// </summary>
	public bool GuidelineListEmpty => m_GuidelineManager?.HasGuidelines() != true;

	public string PromptSummary
	{
		get { return m_SynthesizedPrompt; }
		private set { m_SynthesizedPrompt = value; }
	}

	public PromptMetrics PromptMetrics
	{
		get { return m_PromptMetrics; }
		// Setting metrics also rebuilds the annotation text, so SetPromptState assigns metrics
		// before the prompt text.
		private set { m_PromptMetrics = value; OnPropertyChanged(nameof(PromptMetrics)); UpdatePrimaryScopeAnnotation(); }
	}

	public string PrimaryScopeAnnotationText
	{
		get => m_PrimaryScopeAnnotationText;
		private set
		{
			m_PrimaryScopeAnnotationText = value;
			OnPropertyChanged(nameof(PrimaryScopeAnnotationText));
			foreach (IScopeWatcher s in context.ScopeWatchers)
				s.OnAnnotationChanged();
		}
	}

	/// <summary>
	/// Builds the annotation from three parts. A count suffix is added when any auxiliary item
	/// exists, the size text is followed by a period, and a step hint is added after step 0; e.g.
	/// StepCount 1 appends " Ready for step 2.".
	/// </summary>
	void UpdatePrimaryScopeAnnotation()
	{
		string suffix = "";
		// Counts the non-null auxiliary items.
		int auxItems = ScopeItems.Count(i => i != null);
		if (auxItems > 0)
			suffix = suffix + " (+" + KeyValueSplitter.FormatCount(auxItems, "additional item", KeyValueSplitter.LocalizationKey.Plural) + ")";
		var m = PromptMetrics;
		var size = m.TotalSizeText;
		if (!string.IsNullOrEmpty(size))
			size = " " + size + ".";

		if (context.StepCount > 0)
			size += $" Ready for step {context.StepCount + 1}.";

		PrimaryScopeAnnotationText = $"Primary item in the context window{suffix}.{size}";

		foreach (IScopeWatcher s in context.ScopeWatchers)
			s.OnAnnotationChanged();
	}

	public void SetPromptState(PromptMetrics metrics, string promptText)
	{
		PromptMetrics = metrics;
		PromptSummary = promptText;
	}

	public bool ShowAuxiliaryScopeHint => m_AuxiliaryScopes.Count == 0;

	public IEnumerable<AuxiliaryScopeItem.PersistentScopeItem> ScopeItems => m_AuxiliaryScopes.Values;

	/// <summary>
	/// A null array leaves the current scopes untouched. The selection is the entry whose Source is
	/// the very same object as primaryScope, else the last entry, else null for an empty array.
	/// Passing false means no analysis is started here.
	/// </summary>
	internal void ApplyEditingScopes(OutlineScope[] scopes, OutlineScope primaryScope)
	{
		if (scopes != null)
		{
			EditingScopes = scopes.ArraySelect(s => new EditingScopeItem(this, s));
			var selected = EditingScopes?.FirstOrDefault(s => ReferenceEquals(s.Source, primaryScope)) ?? EditingScopes?.LastOrDefault();
			SelectEditingScope(selected, false);
		}
	}

	/// <summary>
	/// Reconciles auxiliary items with freshly discovered references. The caller's dictionaries are
	/// modified. Items whose origin is not being refreshed have their keys removed from the
	/// incoming sets so they are not re-added, and only get their root node updated (null if the
	/// key is absent from nodes).
	/// </summary>
	internal void SyncReferences(Dictionary<DiscoveredSymbol, RootedSemanticOutlineNode> nodes,
		Dictionary<DiscoveredSymbol, ScopeWithNode> deterministicScopes,
		Dictionary<DiscoveredSymbol, ScopeWithNode> aiCreatedScopes,
		Dictionary<DiscoveredSymbol, ScopeWithNode> actionableScopes)
	{
		foreach (var item in m_AuxiliaryScopes.Values.OfType<AuxiliaryScopeItem.PersistentScopeItem>())
		{
			if (item.Origin is PersistentScopeOrigin.DeterministicReference)
				continue;
			// When actionableScopes is null, actionable items are handled like any other
			// non-deterministic item in this loop.
			if (item.Origin is PersistentScopeOrigin.ActionableReference && actionableScopes != null)
				continue;

			var key = item.Key;
			deterministicScopes.Remove(key);
			aiCreatedScopes.Remove(key);
			item.SetRootNode(nodes.GetOrDefault(key));
		}

		// A key present in both sets stays only in the AI-created set.
		foreach (var p in aiCreatedScopes)
			deterministicScopes.Remove(p.Key);

		// Deterministic references are replaced wholesale (stale ones dropped), while AI-created
		// and actionable ones are merged with preserveExisting set.
		bool deterministicChanged = AddReferencedScopes(typeof(PersistentScopeOrigin.DeterministicReference), deterministicScopes, false);
		bool aiCreatedChanged = AddReferencedScopes(typeof(PersistentScopeOrigin.AICreatedSymbol), aiCreatedScopes, true);
		bool actionableChanged = false;
		if (actionableScopes != null)
			actionableChanged = AddReferencedScopes(typeof(PersistentScopeOrigin.ActionableReference), actionableScopes, true);

		// Analysis is requested only if some category added or removed items; the summary is
		// refreshed either way.
		if (deterministicChanged | aiCreatedChanged | actionableChanged)
		{
			UpdateAuxiliaryScopeView();
			context.RequestContext.RunAnalysis(false, null, new SymbolData.EmptySymbolData());
		}

		UpdateExtraContextSummary();
	}

	/// <summary>
	/// A null item is broadcast to every watcher. Otherwise only persistent items with a root node
	/// are sent, and only to watchers whose FilePath equals the item's FilePath. The annotation is
	/// updated in every case.
	/// </summary>
	internal void NotifyScopeChanged(AuxiliaryScopeItem item, ScopeChangeKind kind)
	{
		if (item == null)
		{
			foreach (IScopeWatcher s in context.ScopeWatchers)
				s.OnScopeChanged(item, kind);
		}
		else
		{
			var persistentItem = item as AuxiliaryScopeItem.PersistentScopeItem;
			if (persistentItem != null && persistentItem.RootNode != null)
			{
				foreach (IScopeWatcher s in context.ScopeWatchers)
				{
					if (s.FilePath == persistentItem.FilePath)
						s.OnScopeChanged(item, kind);
				}
			}
		}

		// Runs for every item, including ones that reached no watcher.
		UpdatePrimaryScopeAnnotation();
	}

	/// <summary>
	/// Batches analysis requests. While this object is registered as m_ScopeEditingScope, each
	/// RunAnalysis call is folded into it by Accept. Dispose unregisters it and starts a single
	/// analysis if anything was folded in. Only the currently registered instance replays; one
	/// replaced by a later BeginBatchUpdate does nothing on dispose.
	/// </summary>
	class PendingRefreshScope : IDisposable
	{
		Workspace2 m_Model;
		bool m_ReloadAllFiles;
		List<SavedAISession.EditedFile> m_ReloadFiles;
		bool m_ModelEdited;

		public PendingRefreshScope(Workspace2 model)
		{
			m_Model = model;
			model.m_ScopeEditingScope = this;
		}

		public void Dispose()
		{
			if (m_Model.m_ScopeEditingScope == this)
			{
				// Cleared before the replay so that RunAnalysis does not hand the call straight
				// back to this scope.
				m_Model.m_ScopeEditingScope = null;
				if (m_ModelEdited)
					m_Model.RunAnalysis(m_ReloadAllFiles, m_ReloadFiles?.ToArray(), null);
			}
		}

		/// <summary>
		/// Always returns true, so RunAnalysis returns early whenever a batch is open. E.g. (false,
		/// [a]) then (true, [b]) replays as (true, [a, b]); a file passed twice is listed twice.
		/// </summary>
		public bool Accept(bool reloadAllFiles, SavedAISession.EditedFile[] fileReload)
		{
			m_ReloadAllFiles |= reloadAllFiles;
			if (!fileReload.IsNullOrEmpty())
				(m_ReloadFiles ?? (m_ReloadFiles = new List<SavedAISession.EditedFile>())).AddRange(fileReload);

			m_ModelEdited = true;
			return true;
		}
	}

	PendingRefreshScope m_ScopeEditingScope;

	/// <summary>
	/// A flag bit that is set keeps that part; a cleared bit replaces it from the request. Primary
	/// cleared: the single scope from request.PrimaryScope becomes the selection without its own
	/// analysis. Secondaries cleared: all auxiliary items are rebuilt from request.SecondaryScopes
	/// with no root node, and a later duplicate key overwrites an earlier one. One analysis then
	/// covers both, refreshing the primary only when it was replaced.
	/// </summary>
	public void ApplyRequestSummary(ScopedAIEditingRequest.RequestScopeSummary request, SummaryFlags changeFlags, StepEventArgs args = default(StepEventArgs))
	{
		bool hadScopeChanges = false;
		// With default args, Step is null and so are dirtyFiles.
		var dirtyFiles = args.Step?.EditedFiles;

		if ((changeFlags & SummaryFlags.PrimaryScope) == 0)
		{
			EditingScopes = new[] {new EditingScopeItem(this, request.PrimaryScope)};
			SelectEditingScope(EditingScopes[0], false);
			hadScopeChanges = true;
		}
		if ((changeFlags & SummaryFlags.SecondaryScopes) == 0)
		{
			ClearReferenceProvenance(default(DiscoveredSymbol));
			m_AuxiliaryScopes.Clear();
			foreach (var sr in request.SecondaryScopes ?? new PersistentScope[0])
				m_AuxiliaryScopes[sr.ComputeKey()] = new AuxiliaryScopeItem.PersistentScopeItem(this, sr, null);
			hadScopeChanges = true;

			UpdateAuxiliaryScopeView();
		}

		if (hadScopeChanges || !dirtyFiles.IsNullOrEmpty())
			RunAnalysis((changeFlags & SummaryFlags.PrimaryScope) == 0, dirtyFiles, null);
	}

	internal IDisposable BeginBatchUpdate()
	{
		return new PendingRefreshScope(this);
	}

	public void RequestRefresh(SymbolData.LocationData location)
	{
		RunAnalysis(false, null, location);
	}

	/// <summary>
	/// Entry point for all analyses. If a batch is open the call is only recorded. Otherwise the
	/// annotation shows "Analyzing dependencies..." until PromptMetrics is set again, whose setter
	/// rebuilds it. Any exception while building or starting the request ends up as the annotation
	/// text.
	/// </summary>
	internal void RunAnalysis(bool refreshPrimaryScope = false, SavedAISession.EditedFile[] dirtyFiles = null, SymbolData symbolData = null)
	{
		if (m_ScopeEditingScope?.Accept(refreshPrimaryScope, dirtyFiles) ?? false)
			return;

		UpdateExtraContextSummary();
		PrimaryScopeAnnotationText = "Analyzing dependencies...";
		try
		{
			var request = new DependencyAnalysisRequest(context,
				m_SelectedEditingScope?.ToPersistentScope() ?? default(PersistentScope),
				m_AuxiliaryScopes.Values.OfType<AuxiliaryScopeItem.PersistentScopeItem>().ToArray(),
				m_RequestInfo,
				refreshPrimaryScope || m_EditingScopes == null,
				dirtyFiles,
				symbolData);

			context.DependencyAnalyzer.Run(request);
		}
		catch (Exception ex)
		{
			PrimaryScopeAnnotationText = ex.Message;
		}
	}

	/// <summary>
	/// E.g. 3 auxiliary items and 2 visible guidelines give "+" followed by both counts joined by
	/// "; ". With neither, the summary becomes "". The symbol count includes deterministic items
	/// hidden from the filtered list.
	/// </summary>
	void UpdateExtraContextSummary()
	{
		int guidelineCount = m_GuidelineManager?.CountVisibleGuidelines() ?? 0;
		int symbolCount = m_AuxiliaryScopes.Count;
		var parts = new List<string>();
		if (symbolCount > 0)
			parts.Add(KeyValueSplitter.FormatCount(symbolCount, "symbol", KeyValueSplitter.LocalizationKey.Plural));
		if (guidelineCount > 0)
			parts.Add(KeyValueSplitter.FormatCount(guidelineCount, "guideline", KeyValueSplitter.LocalizationKey.Plural));

		if (parts.Count > 0)
		{
			ExtraContextSummary = "+" + string.Join("; ", parts.ToArray());
			return;
		}

		ExtraContextSummary = "";
	}

	/// <summary>
	/// Three outcomes. The key of the selected primary scope is ignored. An existing key only gets
	/// its quoting mode changed and the view refreshed, with no watcher notice or analysis. A new
	/// key gets an item carrying the scope's node, a watcher notice and an analysis.
	/// </summary>
	public void AddScopeFromNode(OutlineScope scope, ReferencedNodeQuotingMode mode)
	{
		var persistentScope = scope.ToPersistentScope(mode, context.StepCount);
		var key = persistentScope.ComputeKey();
		if (key == m_SelectedEditingScope?.ScopeKey)
			return;

		if (m_AuxiliaryScopes.TryGetValue(key, out var existingItem))
		{
			existingItem.QuotingMode = mode;
			UpdateAuxiliaryScopeView();
			return;
		}

		var item = new AuxiliaryScopeItem.PersistentScopeItem(this, persistentScope, scope.Node);
		m_AuxiliaryScopes[key] = item;
		UpdateAuxiliaryScopeView();
		NotifyScopeChanged(item, ScopeChangeKind.Added);
		RunAnalysis(false, null, null);
	}

	public void RemoveSelectedScope()
	{
		var ai = SelectedAuxiliaryScope;
		if (ai == null)
			return;

		RemoveScope(ai);
	}

	public AuxiliaryScopeItem.PersistentScopeItem FindScopeItem(DiscoveredSymbol key)
	{
		return m_AuxiliaryScopes.GetOrDefault(key);
	}

	/// <summary>
	/// Only orphaned items may be removed; any other item throws InvalidOperationException before
	/// anything changes. The key is recomputed from the item's persistent scope.
	/// </summary>
	public void RemoveScope(AuxiliaryScopeItem item)
	{
		var scope = item.ComputePersistentScope();
		var hash = scope.ComputeKey();

		if (!item.IsOrphaned)
			throw new InvalidOperationException(item.Name + " was added at an earlier step and cannot be removed now.");
		ClearReferenceProvenance(hash);
		m_AuxiliaryScopes.Remove(hash);
		NotifyScopeChanged(item, ScopeChangeKind.Removed);
		UpdateAuxiliaryScopeView();
		RunAnalysis(false, null, null);
	}

	/// <summary>
	/// Rebuilds the bound list. With ShowAutoReferences on, deterministic references come after all
	/// others; with it off, they are left out. The toggle label is null when none exist, e.g. 4 of
	/// them give "Show auto-discovered references (4)".
	/// </summary>
	void UpdateAuxiliaryScopeView()
	{
		IEnumerable<AuxiliaryScopeItem.PersistentScopeItem> items = m_AuxiliaryScopes.Values;
		var numAutoItems = items.Count(i => i.IsDeterministicReference);
		if (ShowAutoReferences)
			items = items.Where(i => !i.IsDeterministicReference).Concat(items.Where(i => i.IsDeterministicReference));
		else
			items = items.Where(i => !i.IsDeterministicReference);
		FilteredAuxiliaryScopes = items.ToArray();
		if (numAutoItems < 1)
			AutoReferencesText = null;
		else
			AutoReferencesText = $"Show auto-discovered references ({numAutoItems})";

		OnPropertyChanged(nameof(ShowAuxiliaryScopeHint));
	}

	bool m_ShowAutoReferences;
	private string m_AutoReferencesText;
	AuxiliaryScopeItem[] m_FilteredScopes;
	AuxiliaryScopeItem m_SelectedItem;
	EditingScopeItem m_SelectedEditingScope;
	EditingScopeItem[] m_EditingScopes;

	public bool ShowAutoReferences
	{
		get { return m_ShowAutoReferences; }
		set { m_ShowAutoReferences = value; OnPropertyChanged(nameof(ShowAutoReferences)); UpdateAuxiliaryScopeView(); }
	}

	public string AutoReferencesText
	{
		get { return m_AutoReferencesText; }
		private set { m_AutoReferencesText = value; OnPropertyChanged(nameof(AutoReferencesText)); }
	}

	public AuxiliaryScopeItem[] FilteredAuxiliaryScopes
	{
		get { return m_FilteredScopes; }
		private set { m_FilteredScopes = value; OnPropertyChanged(nameof(FilteredAuxiliaryScopes)); }
	}

	public AuxiliaryScopeItem SelectedAuxiliaryScope
	{
		get { return m_SelectedItem; }
		set { m_SelectedItem = value; OnPropertyChanged(nameof(SelectedAuxiliaryScope)); }
	}

	public bool HasScopeItems => m_AuxiliaryScopes.EnsureNotNull().Any();

	/// <summary>
	/// The default summary has null SecondaryScopes, so all auxiliary items are cleared. Since
	/// PrimaryScope is set, the selected editing scope is kept.
	/// </summary>
	internal void ResetScopes()
	{
		ApplyRequestSummary(default(ScopedAIEditingRequest.RequestScopeSummary), SummaryFlags.PrimaryScope, default(StepEventArgs));
		UpdateAuxiliaryScopeView();
	}

	/// <summary>
	/// Merges newScopes into the items whose origin is tagType or derived from it, and returns
	/// whether anything was added or removed. Items added at an earlier step are frozen: their keys
	/// are dropped from newScopes so they are neither updated nor replaced. Current-step items get
	/// their root node updated if still present; otherwise they are removed unless preserveExisting
	/// is set. newScopes is modified.
	/// </summary>
	bool AddReferencedScopes(Type tagType, Dictionary<DiscoveredSymbol, ScopeWithNode> newScopes, bool preserveExisting = false)
	{
		bool hasChanges = false;
		var knownItems = m_AuxiliaryScopes.Values.OfType<AuxiliaryScopeItem.PersistentScopeItem>().ToArray();

		foreach (var state in knownItems)
		{
			if (state.Origin == null || !tagType.IsAssignableFrom(state.Origin.GetType()))
				continue;

			if (state.AddedAtStep != context.StepCount)
			{
				newScopes.Remove(state.Key);
				continue;
			}

			if (newScopes.TryGetValue(state.Key, out var updatedState))
			{
				state.SetRootNode(updatedState.Node);
				newScopes.Remove(state.Key);
			}
			else if (!preserveExisting)
			{
				ClearReferenceProvenance(state.Key);
				m_AuxiliaryScopes.Remove(state.Key);
				NotifyScopeChanged(state, ScopeChangeKind.Removed);
				hasChanges = true;
			}
		}

		// Reports a change whenever entries remain, even if every one is then skipped.
		if (newScopes.Count > 0)
		{
			hasChanges = true;
			foreach (var p in newScopes)
			{
				var tag = p.Value.Scope;
				var tagItem = new AuxiliaryScopeItem.PersistentScopeItem(this, tag, p.Value.Node);
				// An existing item under the same key, of any origin, is replaced only when the
				// new origin is strictly stronger. E.g. new 50 against existing 100 keeps the
				// existing item.
				if (m_AuxiliaryScopes.TryGetValue(p.Key, out var existingItem) && !_CompareOrigins(tag.Origin, existingItem.Origin))
					continue;

				m_AuxiliaryScopes[p.Key] = tagItem;
				NotifyScopeChanged(tagItem, ScopeChangeKind.Added);
			}
		}
		return hasChanges;
	}

	/// <summary>
	/// Missing origins count as strength 100, and equal strengths return false, so ties keep the
	/// existing item.
	/// </summary>
	static bool _CompareOrigins(PersistentScopeOrigin a, PersistentScopeOrigin b)
	{
		int stre = a?.Strength ?? 100;
		int strn = b?.Strength ?? 100;
		return stre > strn;
	}

	void ClearReferenceProvenance(DiscoveredSymbol key)
	{
	}

	/// <summary>
	/// Searches only auxiliary items; the primary scope's key returns false.
	/// </summary>
	public bool NavigateToScope(DiscoveredSymbol key)
	{
		if (m_AuxiliaryScopes.TryGetValue(key, out var item))
		{
			item.GoTo(context.Host.Editor);
			return true;
		}

		return false;
	}

	public FullQuotingModeParameters PrimaryScopeParameters
	{
		get => m_Host.Preferences.CurrentPreferences.PrimaryScopeParameters;
		set
		{
			m_Host.Preferences.BeginEditing().PrimaryScopeParameters = value;
		}
	}

	/// <summary>
	/// Without a primary configurator (no selection, or a selection with no Source), falls back to
	/// full quoting with the stored preference parameters.
	/// </summary>
	public ReferencedNodeQuotingMode QuotingMode => _primaryScopeConfigurator?.QuotingMode ?? new ReferencedNodeQuotingMode.Full() {Parameters = PrimaryScopeParameters};

	void m_GuidelineManager_Changed(object aa, EventArgs e)
	{
		// The identity check ignores events from any earlier manager, since InitializeGuidelines
		// replaces the manager without detaching the old handler.
		if (aa == m_GuidelineManager)
		{
			RunAnalysis(false, null, null);
		}
	}

	/// <summary>
	/// Pairs a persistent scope with an optional outline node. Equality and hashing combine both
	/// members, and ToString prints "ScopeWithOptionalNode { Scope = ..., Node = ... }".
	/// </summary>
	public struct ScopeWithNode : IEquatable<ScopeWithNode>
	{
		public ScopeWithNode(PersistentScope scope, RootedSemanticOutlineNode node) { Scope = scope; Node = node; }

		public PersistentScope Scope { [CompilerGenerated] get; set; }
		public RootedSemanticOutlineNode Node { [CompilerGenerated] get; set; }
		[CompilerGenerated]
		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.Append("ScopeWithOptionalNode");
			sb.Append(" { ");
			if (AppendMembers(sb))
				sb.Append(' ');
			sb.Append('}');
			return sb.ToString();
		}
		[CompilerGenerated]
		private bool AppendMembers(System.Text.StringBuilder stringBuilder)
		{
			stringBuilder.Append("Scope = ");
			stringBuilder.Append(this.Scope.ToString());
			stringBuilder.Append(", Node = ");
			stringBuilder.Append(this.Node);
			return true;
		}
		public static bool operator ==(ScopeWithNode left, ScopeWithNode right) { return left.Equals(right); }
		public static bool operator !=(ScopeWithNode left, ScopeWithNode right) { return !(left == right); }
		[CompilerGenerated]
		public override int GetHashCode()
		{
			return EqualityComparer<PersistentScope>.Default.GetHashCode(Scope) * -1521134295 + EqualityComparer<RootedSemanticOutlineNode>.Default.GetHashCode(Node);
		}
		[CompilerGenerated]
		public override bool Equals(object obj) { return obj is ScopeWithNode && Equals((ScopeWithNode)obj); }
		[CompilerGenerated]
		public bool Equals(ScopeWithNode other)
		{
			return EqualityComparer<PersistentScope>.Default.Equals(Scope, other.Scope) &&
			EqualityComparer<RootedSemanticOutlineNode>.Default.Equals(Node, other.Node);
		}
		[CompilerGenerated]
		public void Deconstruct(out PersistentScope scope, out RootedSemanticOutlineNode node)
		{
			scope = this.Scope;
			node = this.Node;
		}
	}

	/// <summary>
	/// Quoting-mode editor for the primary scope. It uses the fallback configurator when the
	/// context asks for it, otherwise the node's own scope editor, which is null without a source
	/// or node. The editor is created on first access to Configurator. Until it raises
	/// PropertyChanged, QuotingMode returns the initial config. After that it reads the editor's
	/// mode and keeps the previous one if the editor returns null.
	/// </summary>
	public class ScopeEditorSession
	{
		readonly Workspace2 _owner;
		ReferencedNodeQuotingMode _config;
		OptionItemBase _provider;
		bool _viewModelChanged;
		IQuotingMode _editor;

		public ScopeEditorSession(Workspace2 owner, OutlineScope source, ReferencedNodeQuotingMode config)
		{
			_owner = owner;
			_config = config;
			if (owner.context.UseFallbackScopeEditor)
				_provider = new FallbackScopeConfigurator(owner.context);
			else
				_provider = source?.Node?.CreateScopeEditor();
		}

		public ReferencedNodeQuotingMode QuotingMode
		{
			get
			{
				if (_viewModelChanged && _editor != null)
					_config = _editor.ToQuotingMode() ?? _config;
				return _config;
			}
		}

		/// <summary>
		/// When there is no provider or the provider yields no editor, this stays null and creation
		/// is retried on each access.
		/// </summary>
		public IQuotingMode Configurator => _editor ?? (_editor = CreateEditor());

		IQuotingMode CreateEditor()
		{
			var editor = _provider?.CreateQuotingMode(_config, true);
			if (editor == null)
				return null;
			editor.PropertyChanged += _Editor_PropertyChanged;
			return editor;
		}

		private void _Editor_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			_viewModelChanged = true;
			// Each edit starts an analysis, which reads the updated mode through
			// EditingScopeItem.ToPersistentScope and the owner's QuotingMode.
			_owner.RunAnalysis(false, null, null);
		}
	}

	/// <summary>
	/// Entry in the editing-scope list. Items built from a PersistentScope have no Source, show a
	/// progress icon and get no quoting configurator when selected.
	/// </summary>
	public class EditingScopeItem : ObservableBase
	{
		Workspace2 _parent;
		readonly PersistentScope _scope;
		public readonly OutlineScope Source;

		public VisitableNodeReference Node => _scope.Node;

		public string Name => _scope.ToString() ?? "Loading...";
		public object Icon => Source != null ? (Source.Node?.Icon ?? (object)GeneralizedSymbolType.TextFile) : StatusReportType.Progress;
		public string SizeHint => null;
		public EditingScopeItem(Workspace2 parent, PersistentScope scope)
		{ _parent = parent; _scope = scope; }

		public EditingScopeItem(Workspace2 parent, OutlineScope source)
		{
			_parent = parent;
			// Built with no quoting mode and step 0; ToPersistentScope supplies the live mode
			// later.
			_scope = source.ToPersistentScope(null, 0);
			Source = source;
		}

		public DiscoveredSymbol ScopeKey => _scope.ComputeKey();

		/// <summary>
		/// Mode is taken from the owner's current QuotingMode at call time, so analysis sees the
		/// editor's latest settings.
		/// </summary>
		public PersistentScope ToPersistentScope()
		{
			PersistentScope rv = this._scope;
			rv.Mode = _parent.QuotingMode;
			return rv;
		}
	}

	ScopeEditorSession _primaryScopeConfigurator;
	public IQuotingMode ScopeEditorConfigurator => _primaryScopeConfigurator?.Configurator;

	public EditingScopeItem SelectedEditingScope
	{
		get => m_SelectedEditingScope;
		set => SelectEditingScope(value, true);
	}

	/// <summary>
	/// Each selection with a Source builds a new editor session starting from full quoting with the
	/// stored parameters, so earlier editor changes are not carried over. If an auxiliary item
	/// shares the new primary's key, watchers are told it was removed, though it stays in
	/// m_AuxiliaryScopes. Analysis runs only when refreshIfChanged is set, as through the property
	/// setter, and a scope was chosen.
	/// </summary>
	void SelectEditingScope(EditingScopeItem scopeItem, bool refreshIfChanged)
	{
		m_SelectedEditingScope = scopeItem;
		var source = scopeItem?.Source;
		if (source != null)
			_primaryScopeConfigurator = new ScopeEditorSession(this, source, new ReferencedNodeQuotingMode.Full() {Parameters = PrimaryScopeParameters});
		else
			_primaryScopeConfigurator = null;
		OnPropertyChanged(nameof(SelectedEditingScope));
		// A null selection looks up the default key.
		if (m_AuxiliaryScopes.TryGetValue(scopeItem?.ScopeKey ?? default(DiscoveredSymbol), out var reference))
		{
			NotifyScopeChanged(reference, ScopeChangeKind.Removed);
			UpdateAuxiliaryScopeView();
		}

		OnPropertyChanged("PrimaryScopeConfigurator");
		if (refreshIfChanged && scopeItem != null)
		{
			UpdateAuxiliaryScopeView();
			RunAnalysis(false, null, null);
		}
	}

	public EditingScopeItem[] EditingScopes { get => m_EditingScopes; private set { m_EditingScopes = value; OnPropertyChanged(nameof(EditingScopes)); } }

	public bool IsInitialStep => context.StepCount == 0;

	public void OnStepStateChanged(RefreshFlags value)
	{
		// IsInitialStep is re-raised only when the step index bit is set.
		if ((value & RefreshFlags.StepIndexChanged) != 0)
			OnPropertyChanged(nameof(IsInitialStep));
	}

	public void SetGuidelines(AIGuidelineReference[] p)
	{
		m_GuidelineManager?.LoadReferences(p);
	}

	public AIGuidelineReference[] GetGuidelines()
	{
		return m_GuidelineManager?.GetReferences();
	}

	/// <summary>
	/// Moves references from the current manager to a new one. On the first call, from the
	/// constructor, there is no manager yet, so nothing is carried over.
	/// </summary>
	public void InitializeGuidelines()
	{
		var p = GetGuidelines();
		m_GuidelineManager = new GuidelineTreeRoot(m_Host, m_PromptBasedGuidelineLocation, true);

		m_GuidelineManager.ContentChanged += m_GuidelineManager_Changed;
		if (p != null)
			m_GuidelineManager.LoadReferences(p);

		OnPropertyChanged(nameof(GuidelineTree));
		OnPropertyChanged(nameof(GuidelineListEmpty));
	}

	/// <summary>
	/// Null input counts as empty. Prompt-tag items added at this step and missing from values are
	/// removed, and new ones start without a node. Analysis runs only if the set changed.
	/// </summary>
	public void ApplyPromptReferences(PromptBasedReference[] values)
	{
		var states = values.EnsureNotNull().Select(s => s.ToPersistentScope(context.StepCount)).ToOverridingDictionary(p => p.ComputeKey(), p => new ScopeWithNode(p, null));
		if (AddReferencedScopes(typeof(PersistentScopeOrigin.PromptTag), states, false))
		{
			UpdateAuxiliaryScopeView();
			RunAnalysis(false, null, null);
		}
	}
}
