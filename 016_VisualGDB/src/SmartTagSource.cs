using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

/// <summary>
/// The smart tags of one C/C++ buffer, as the editor shows them: the code sense attaches its
/// smart-tag manager here (through the buffer's CodeSource, which finds this object in the
/// buffer's properties), then sets the static tags of the file and adds, moves and removes
/// dynamic ones. Each tag is kept with a span that follows the buffer's edits; the rename
/// highlighting (RefactorTagger) and the light bulbs (SuggestedActionsSource) read them.
/// </summary>
class SmartTagSource : IUniversalSmartTagBackend
{
    /// <summary>
    /// One tag with the span of the buffer that it covers.
    /// </summary>
    public class HighlightRegion
    {
        public readonly IUniversalSmartTag Tag;
        public ITrackingSpan Range;
        public bool IsHidden;

        public HighlightRegion(IUniversalSmartTag tag, ITrackingSpan range, bool isHidden)
        {
            Tag = tag;
            Range = range;
            IsHidden = isHidden;
        }
    }

    readonly Microsoft.VisualStudio.Text.ITextBuffer _Buffer;
    readonly object _Lock = new object();
    readonly List<HighlightRegion> _StaticRegions = new List<HighlightRegion>();
    readonly Dictionary<IUniversalSmartTag, HighlightRegion> _DynamicRegions = new Dictionary<IUniversalSmartTag, HighlightRegion>();
    IUniversalSmartTagManager _Provider;

    /// <summary>
    /// Raised with the span whose tags changed.
    /// </summary>
    public event EventHandler<SnapshotSpanEventArgs> MarkChanged;

    SmartTagSource(Microsoft.VisualStudio.Text.ITextBuffer buffer)
    {
        _Buffer = buffer;
    }

    /// <summary>
    /// The buffer's smart-tag source, made on first use and kept in the buffer's properties under
    /// IUniversalSmartTagBackend; null without a buffer.
    /// </summary>
    public static SmartTagSource TryCreateFor(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer)
    {
        if (buffer == null)
            return null;
        return buffer.Properties.GetOrCreateSingletonProperty(typeof(IUniversalSmartTagBackend), () => new SmartTagSource(buffer));
    }

    public void AttachProvider(IUniversalSmartTagManager provider)
    {
        if (provider == _Provider)
            return;
        DetachProvider();
        _Provider = provider;
        try
        {
            provider?.OnBackendAttached(this);
        }
        catch (Exception ex)
        {
            provider.OnBackendException(ex);
        }
    }

    public void DetachProvider()
    {
        var provider = _Provider;
        if (provider == null)
            return;
        _Provider = null;
        lock (_Lock)
        {
            _StaticRegions.Clear();
            _DynamicRegions.Clear();
        }
        provider.OnBackendDetached();
        RaiseChanged(null);
    }

    public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
    {
        var snapshot = _Buffer.CurrentSnapshot;
        lock (_Lock)
        {
            foreach (var region in _StaticRegions)
                ((IStaticSmartTag)region.Tag).TagRemoved -= OnStaticTagRemoved;
            _StaticRegions.Clear();
            foreach (var tag in tags ?? Enumerable.Empty<IStaticSmartTag>())
            {
                var span = TryCreateSpan(snapshot, tag.InitialOffset, tag.InitialLength);
                if (span == null)
                    continue;
                tag.TagRemoved += OnStaticTagRemoved;
                _StaticRegions.Add(new HighlightRegion(tag, span, false));
            }
        }
        RaiseChanged(null);
    }

    void OnStaticTagRemoved(object sender, EventArgs e)
    {
        HighlightRegion region;
        lock (_Lock)
        {
            region = _StaticRegions.FirstOrDefault(r => r.Tag == sender);
            if (region == null)
                return;
            _StaticRegions.Remove(region);
            ((IStaticSmartTag)region.Tag).TagRemoved -= OnStaticTagRemoved;
        }
        RaiseChanged(region.Range);
    }

    public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
    {
        UpdateDynamicTag(tag, span, false);
    }

    public void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden)
    {
        var range = TryCreateSpan(_Buffer.CurrentSnapshot, newSpan.Start, newSpan.Length);
        if (range == null)
            return;
        HighlightRegion old;
        lock (_Lock)
        {
            _DynamicRegions.TryGetValue(tag, out old);
            _DynamicRegions[tag] = new HighlightRegion(tag, range, hidden);
        }
        if (old != null)
            RaiseChanged(old.Range);
        RaiseChanged(range);
    }

    public void RemoveDynamicTag(IUniversalSmartTag tag)
    {
        HighlightRegion old;
        lock (_Lock)
        {
            if (!_DynamicRegions.TryGetValue(tag, out old))
                return;
            _DynamicRegions.Remove(tag);
        }
        RaiseChanged(old.Range);
    }

    /// <summary>
    /// The tags whose spans meet any of the given spans, mapped onto their snapshot; hidden tags
    /// only when includeHidden is set.
    /// </summary>
    public IEnumerable<HighlightRegion> TryGetMarkerAtSpan(NormalizedSnapshotSpanCollection spans, bool includeHidden)
    {
        if (spans == null || spans.Count == 0)
            return Enumerable.Empty<HighlightRegion>();

        var snapshot = spans[0].Snapshot;
        HighlightRegion[] regions;
        lock (_Lock)
            regions = _StaticRegions.Concat(_DynamicRegions.Values).ToArray();

        var result = new List<HighlightRegion>();
        foreach (var region in regions)
        {
            if (region.IsHidden && !includeHidden)
                continue;
            if (region.Range.TextBuffer != snapshot.TextBuffer)
                continue;
            var span = region.Range.GetSpan(snapshot);
            if (spans.IntersectsWith(new NormalizedSnapshotSpanCollection(span)) || spans.Any(s => s.Contains(span.Start)))
                result.Add(region);
        }
        return result;
    }

    static ITrackingSpan TryCreateSpan(ITextSnapshot snapshot, int start, int length)
    {
        if (start < 0 || length < 0 || start > snapshot.Length)
            return null;
        length = Math.Min(length, snapshot.Length - start);
        return snapshot.CreateTrackingSpan(start, length, SpanTrackingMode.EdgeExclusive);
    }

    void RaiseChanged(ITrackingSpan range)
    {
        var snapshot = _Buffer.CurrentSnapshot;
        var span = range == null ? new SnapshotSpan(snapshot, 0, snapshot.Length) : range.GetSpan(snapshot);
        MarkChanged?.Invoke(this, new SnapshotSpanEventArgs(span));
    }
}
