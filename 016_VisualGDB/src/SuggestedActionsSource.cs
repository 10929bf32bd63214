/*
 * Turns the smart tags whose regions meet a requested editor range into light-bulb action sets,
 * one set per tag holding only its enabled actions. Each mark change that the tag source reports
 * makes the editor query again. The constructor subscribes to those changes and Dispose
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalleRio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;

/// <summary>
/// The light bulb of a C/C++ view (made by SuggestedActionsFactory): the actions of the smart
/// tags whose spans meet the range the editor asks about, one set per tag.
/// </summary>
class SuggestedActionsSource : ISuggestedActionsSource
{
    readonly SmartTagSource _Source;

    public event EventHandler<EventArgs> SuggestedActionsChanged;

    public SuggestedActionsSource(SmartTagSource source)
    {
        _Source = source;
        // A null source is allowed: every query then finds no regions, and there is nothing to
        // unsubscribe.
        if (source != null)
            source.MarkChanged += OnMarkChanged;
    }

    void OnMarkChanged(object sender, SnapshotSpanEventArgs e)
    {
        SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
    }

    IEnumerable<SmartTagSource.HighlightRegion> GetRegions(SnapshotSpan range)
    {
        if (_Source == null)
            return Enumerable.Empty<SmartTagSource.HighlightRegion>();
        return _Source.TryGetMarkerAtSpan(new NormalizedSnapshotSpanCollection(range), false);
    }

    public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
    {
        var sets = new List<SuggestedActionSet>();
        foreach (var region in GetRegions(range))
        {
            // A tag whose Actions is null counts as having none, and disabled actions are dropped;
            // a tag left with no actions adds no set, so the result can be empty.
            var actions = (region.Tag.Actions ?? Enumerable.Empty<IUniversalSmartTagAction>()).Where(a => a.Enabled).Select(a => (ISuggestedAction)new SuggestedAction(a)).ToArray();
            if (actions.Length > 0)
                sets.Add(new SuggestedActionSet(actions));
        }
        return sets;
    }

    public Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
    {
        // Applies the same test as GetSuggestedActions without building the sets, so both agree on
        // whether the light bulb shows; the task is already complete when returned.
        return Task.FromResult(GetRegions(range).Any(r => r.Tag.Actions?.Any(a => a.Enabled) ?? false));
    }

    public bool TryGetTelemetryId(out Guid telemetryId)
    {
        telemetryId = Guid.Empty;
        return false;
    }

    public void Dispose()
    {
        if (_Source != null)
            _Source.MarkChanged -= OnMarkChanged;
    }
}
