/*
 * Editor tagger that turns highlight regions from a SmartTagSource into refactoring marker tags
 * and relays the source's change events so the editor asks for tags again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

class RefactorTagger : ITagger<RefactorTag>
{
	readonly SmartTagSource _Source;
	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

	public RefactorTagger(SmartTagSource source)
	{
		_Source = source;
		source.MarkChanged += _Source_MarkChanged;
	}

	private void _Source_MarkChanged(object sender, SnapshotSpanEventArgs e)
	{
		TagsChanged?.Invoke(sender, e);
	}

	public IEnumerable<ITagSpan<RefactorTag>> GetTags(NormalizedSnapshotSpanCollection originalSpans)
	{
		// An empty request returns early because the snapshot is taken from the first span.
		if (originalSpans.Count == 0)
			return Enumerable.Empty<ITagSpan<RefactorTag>>();

		var snapshot = originalSpans[0].Snapshot;
		// Each region's range is resolved against the snapshot of the requested spans, and ToArray
		// runs the whole query before the method returns.
		return _Source.TryGetMarkerAtSpan(originalSpans, true).Select(r => new RefactorTagSpan(new RefactorTag(), r, snapshot)).ToArray();
	}

	class RefactorTagSpan : ITagSpan<RefactorTag>
	{
		readonly SnapshotSpan _span;
		readonly RefactorTag _tag;

		public RefactorTagSpan(RefactorTag tag, SmartTagSource.HighlightRegion region, ITextSnapshot snapshot)
		{
			_tag = tag;
			_span = region.Range.GetSpan(snapshot);
		}

		public SnapshotSpan Span => _span;
		public RefactorTag Tag => _tag;
	}
}
