using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The folding markers of a document: one for each range that can be folded, anchored in the
/// document so that it follows edits. While a marker is folded, the view shows its placeholder in
/// place of the text; folding or unfolding one makes the view list its lines again.
/// </summary>
public class MarkerHost : RangeCollectionBase<TokenMark>
{
	readonly PromptDocumentHandle _View;

	public MarkerHost(ISourceEditor editor, PromptDocumentHandle view)
		: base(editor)
	{
		_View = view;
	}

	/// <summary>
	/// Sets the ranges that can be folded, each with the element shown while it is folded. Markers
	/// of ranges that stay keep their state. Returns whether the markers changed.
	/// </summary>
	public bool SetRegions(IEnumerable<KeyValuePair<SourceRange, TokenMark>> regions)
	{
		bool changed = ApplyRanges(regions.Select(r => new RangeEntry(r.Value, r.Key)), true);
		if (changed)
			_View?.ApplyFlags(AugmentationChangeFlags.a);
		return changed;
	}

	protected override TrackedItem<TokenMark> CreateItem(TokenMark value, SourceRange range, string key)
	{
		return new FoldingMarker(this, range, value, key);
	}

	void OnCollapsedChanged()
	{
		_View?.ApplyFlags(AugmentationChangeFlags.a);
	}

	public class FoldingMarker : TrackedItem<TokenMark>, ICollapsibleRegion, IStructuralAugmentation
	{
		readonly MarkerHost _Host;
		bool _IsCollapsed;

		public FoldingMarker(MarkerHost host, SourceRange range, TokenMark placeholder, string key)
			: base(host.document, range, placeholder, key)
		{
			_Host = host;
		}

		public bool IsCollapsed => _IsCollapsed;

		public TokenMark Placeholder => Range;

		/// <summary>
		/// No other marker encloses this one.
		/// </summary>
		public bool IsOutermost => !IsNested;

		/// <summary>
		/// The view is told by listing its lines again; the source needs nothing more.
		/// </summary>
		public void SetIsCollapsedWithNotification(bool collapsed, ICollapseChangeSource source)
		{
			if (collapsed == _IsCollapsed)
				return;
			_IsCollapsed = collapsed;
			_Host.OnCollapsedChanged();
		}
	}
}
