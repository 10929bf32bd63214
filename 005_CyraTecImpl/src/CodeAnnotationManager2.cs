/*
 * Keeps a per-source cache of code annotations for one C++ file and answers editor queries from
 * it. Each public query first brings the language service up to date and calls UpdateEntries,
 * which rebuilds an entry when the synchronization version or that source's own version changed,
 * or when a Clang-dependent alignment is still pending. Each entry pairs an annotation collection
 * with a LocationMapper that converts between editor coordinates and file offsets. GetAnnotations
 * merges these entries with annotations from the context set by SetContext into per-line panels,
 * and GetAdornments asks anchor sources for over-line adornments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalmeZa;
using MeldeTia.Tools;
using VisualGDB.Backend.Annotations.Public;
using CppProjectEngine.Annotations;
using ZalmeZa.Editor.Coordinates;

internal class CodeAnnotationManager2 : ManagerBase
{
    /// <summary>
    /// Analyzer supplied through SetContext; GetAnnotations reads its annotations directly, apart
    /// from the per-source entries.
    /// </summary>
    ClangSourceAnalyzer context;
    /// <summary>
    /// Set when function-body annotations could not be aligned because no Clang context was
    /// available; it forces the next UpdateEntries to rebuild even if the version has not moved.
    /// </summary>
    bool resolvePending;

    public event Action Changed;
    public event Action Refreshed;

    public void SetContext(ClangSourceAnalyzer g)
    {
        context = g;
        Changed?.Invoke();
    }
    /// <summary>
    /// One entry per annotation source; entries for disposed sources are removed on the next
    /// update.
    /// </summary>
    Dictionary<DocumentItem, AnnotationEntry> entries = new Dictionary<DocumentItem, AnnotationEntry>();
    /// <summary>
    /// Last synchronization VersionID seen by UpdateEntries, starting at -1 as an unset marker.
    /// </summary>
    int lastVersion = -1;
    public class AnnotationEntry
    {
        public LocationMapper Locator;
        public AnnotationCollection Annotations;
        public int Version = -1;
    }
    readonly CppFileSession session;

    public CodeAnnotationManager2(CppFileSession l)
    {
        session = l;
    }

    void SyncAnnotationManager()
    {
        session.LanguageService.EnsureUpdated();
    }

    /// <summary>
    /// Returns false without doing anything when the version is unchanged and nothing is pending;
    /// otherwise it prunes disposed sources, refreshes stale entries and returns true.
    /// </summary>
    bool UpdateEntries()
    {
        SyncAnnotationManager();
        int k = session.LanguageService.SynchronizationManager.VersionID;
        if (lastVersion == k && !resolvePending)
            return false;

        lastVersion = k;
        resolvePending = false;
        // Keys are copied to an array first because removing from the dictionary while enumerating
        // its keys would throw.
        foreach (var x in entries.Keys.ToArray())
            if (x.IsDisposed)
                entries.Remove(x);

        foreach (var willUse in session.LanguageService.SynchronizationManager.AllAnnotationSources)
        {
            // Every source gets an entry, even one with no annotations, so HasAnnotations can see
            // anchor sources whose Annotations is null.
            var l = entries.GetOrInsertNew(willUse);
            // A source still waiting for Clang is rebuilt on every update until alignment
            // succeeds.
            if (l.Version != willUse.Version || willUse.CxRequiredToResolveAnnotations)
            {
                using (var tu = session.AcquireParseResult(false, false))
                {
                    l.Locator = null;

                    // A document that is not an IAnnotationProvider2 yields the default set, whose
                    // null Records leaves anns null, so the entry ends up with null Annotations.
                    var allAnnotationsForSource = (willUse.Document as IAnnotationProvider2)?.GetAnnotations(session.FilePath) ?? default(CodeAnnotationSet);
                    var anns = allAnnotationsForSource.Records?.ToList();
                    if ((anns?.Count ?? 0) > 0)
                    {
                        if (allAnnotationsForSource.AlignmentMode == AnnotationAlignmentMode.FunctionBodySets)
                        {
                            // Alignment needs a parsed translation unit; tu itself may be null.
                            if (tu?.Session?.Context != null)
                            {
                                willUse.CxRequiredToResolveAnnotations = false;
                                try
                                {
                                    using (Logger.PerformanceTrace("aligning function annotations to Clang-reported locations"))
                                        AlignBySourceCoordinates(tu.Session.Context, anns);
                                }
                                catch (Exception ex) { Logger.Exception2(ex, "failef"); }
                            }
                            else
                            {
                                // Without a context the annotations are kept unaligned, and both
                                // flags make later updates retry.
                                willUse.CxRequiredToResolveAnnotations = true;
                                resolvePending = true;
                            }
                        }

                        l.Locator = new LocationMapper();
                        l.Annotations = new AnnotationCollection(anns);
                    }
                    else
                        l.Annotations = null;

                    // Even with no annotations, an anchor that always uses Clang locations gets a
                    // mapper, which GetAdornments needs to convert its span.
                    if (l.Locator == null)
                        if ((willUse.Document as AnnotationAnchor)?.GetMode(session.FilePath) == AnchorMode.AlwaysUseCxSourceLocations)
                            l.Locator = new LocationMapper();
                }
                l.Version = willUse.Version;
            }
        }
        return true;
    }

    /// <summary>
    /// Moves each annotation that falls strictly inside a symbol's range to that range's start. The
    /// sort below reorders the caller's list in place, and the collection built from it keeps that
    /// order.
    /// </summary>
    void AlignBySourceCoordinates(ClangSourceAnalyzer tu, List<CodeAnnotationRecord> anns)
    {
        if (anns.Count == 0)
            return;

        anns.Sort((a, b) => a.Location.CompareTo(b.Location));

        var h = tu.SymbolIndex;
        if (h == null)
            return;

        // Flattens every symbol node from every line. The two-pointer walk below treats this array
        // as ordered by start.
        var sortedRanges = h.Lines.SelectMany(l => l.Items.Select(n => new AnnotationSpan { Node = n })).ToArray();
        var positions = sortedRanges.Select(r => new ClangSourceAnalyzer.AddressedItem<int, AnnotationSpan>(r.Node.Range.StartOffset, r)).ToList();
        var rangeends = sortedRanges.Select(r => new ClangSourceAnalyzer.AddressedItem<int, AnnotationSpan>(r.Node.Range.EndOffset, r)).ToList();

        // Fills in the Start and End coordinates of each span from its offsets, using the
        // analyzer's line pairing.
        foreach (var v in tu.PairWithSourceLines(positions))
            v.Payload.Start = v.Address.Key;

        foreach (var v in tu.PairWithSourceLines(rangeends))
            v.Payload.End = v.Address.Key;

        // j only moves forward, so a span can claim at most one annotation. With spans [10,50) and
        // [60,90): an annotation at 30 moves to 10 and advances j to 1; a later one at 40 stays,
        // because 60 is not before 40.
        for (int j = 0, r = 0; r < anns.Count; r++)
        {
            var i = anns[r].Location;

            // An annotation that cannot be resolved is left as it is, and j does not move.
            if (!tu.TryResolveSource(ref i, LocationMapper.MappingMode.Start))
                continue;

            while (j < sortedRanges.Length && sortedRanges[j].End <= i)
                j++;

            if (j < sortedRanges.Length && sortedRanges[j].Start < i)
            {
                var actual = tu.MapToOriginal(sortedRanges[j].Start, LocationMapper.MappingMode.Start);
                if(actual.Valid)
                    anns[r] = new CodeAnnotationRecord { Annotation = anns[r].Annotation, Location = actual };
            }

            // Passes over the span just used, or one starting exactly at the annotation, so the
            // next annotation cannot reuse it.
            if (j < sortedRanges.Length && sortedRanges[j].Start <= i)
                j++;
        }
    }

    private class AnnotationSpan
    {
        public SymbolIndexBuilder.SourceTree.TreeNode Node;
        public SourceCoordinates Start, End;
    }

    /// <summary>
    /// Returns null rather than an empty list when no annotation falls in the given ranges.
    /// </summary>
    public List<LineGroup> GetAnnotations(SourceRange[] unsaved)
    {
        SyncAnnotationManager();
        var v = context;
        UpdateEntries();

        Dictionary<int, Dictionary<object, CodeAnnotationRecord>> lines = new Dictionary<int, Dictionary<object, CodeAnnotationRecord>>();
        // Context annotations are skipped while the file is shown in a diff.
        if (v?.Annotations != null && !session.LanguageService.IsOpenedInDiff)
            foreach (var check in unsaved.EnsureNotNull())
            {
                SourceCoordinates l = check.Start, l1 = check.End;
                if (v.TryResolveSource(ref l, LocationMapper.MappingMode.Start) && v.TryResolveSource(ref l1, LocationMapper.MappingMode.End))
                    foreach (var ann in v.Annotations.FindInRange(new SourceRange(l, l1)).EnsureNotNull())
                    {
                        var start = ann.Location;
                        if (v.TryNormalize(ref start, LocationMapper.MappingMode.Start))
                        {
                            var perLine = lines.GetOrInsertNew(start.Line);
                            CodeAnnotationRecord rec;
                            // Keeps one annotation per TypeKey on each line, the one with the
                            // highest InTypePriority. The strict comparison means the first one
                            // seen wins a tie, so context annotations beat entry annotations of
                            // equal priority.
                            if (!perLine.TryGetValue(ann.Annotation.TypeKey, out rec) || rec.Annotation.InTypePriority < ann.Annotation.InTypePriority)
                                perLine[ann.Annotation.TypeKey] = ann;
                        }
                    }
            }

        foreach (var entry in entries.Values)
            if (entry.Locator != null && entry.Annotations != null)
            {
                // Exceptions are caught per entry, so one failing source does not drop annotations
                // from the others.
                try
                {
                    foreach (var check in unsaved.EnsureNotNull())
                    {
                        SourceCoordinates l = check.Start, i = check.End;
                        if (entry.Locator.ConvertToFileOffsets(ref l, false, LocationMapper.MappingMode.Start) && entry.Locator.ConvertToFileOffsets(ref i, false, LocationMapper.MappingMode.End))
                            foreach (var ann in entry.Annotations.FindInRange(new SourceRange(l, i)).EnsureNotNull())
                            {
                                var start = ann.Location;
                                // Maps the stored file offset back to a current editor location;
                                // an invalid result drops the annotation.
                                start = entry.Locator.ConvertToActualLocations(start, LocationMapper.MappingMode.Start, false, false);
                                if (start.Valid)
                                {
                                    var perLine = lines.GetOrInsertNew(start.Line);
                                    CodeAnnotationRecord rec;
                                    if (!perLine.TryGetValue(ann.Annotation.TypeKey, out rec) || rec.Annotation.InTypePriority < ann.Annotation.InTypePriority)
                                        perLine[ann.Annotation.TypeKey] = new CodeAnnotationRecord { Annotation = ann.Annotation, Location = start };
                                }
                            }
                    }
                }
                catch (Exception ex) { Logger.Exception2(ex, "failed to collect code annotations"); }
            }

        if (lines.Count == 0)
            return null;

        List<LineGroup> rs = new List<LineGroup>();
        // Builds one panel per line, with that line's annotations ordered by SortOrder.
        foreach (var v1 in lines)
            rs.Add(new CodeAnnotationPanel(v1.Value.OrderBy(v2 => v2.Value.Annotation.SortOrder).Select(vw => vw.Value)));
        return rs;
    }

    public bool HasAnnotations
    {
        get
        {
            SyncAnnotationManager();
            UpdateEntries();
            // True when any cached source is an anchor, whether or not it currently holds
            // annotations.
            return entries.FirstOrDefault(i => i.Key.Document is AnnotationAnchor).Key != null;
        }
    }

    public void Refresh()
    {
        SyncAnnotationManager();
        // Changed fires only when the update actually rebuilt something; Refreshed fires on every
        // call.
        if (UpdateEntries())
            Changed?.Invoke();
        Refreshed?.Invoke();
    }

    public void RaiseChanged()
    {
        Changed?.Invoke();
    }

    public void Render(ITextBuffer v, ISmartTagSpanProvider tlc)
    {
        SyncAnnotationManager();
        UpdateEntries();
        // Passes the edited line counts to every mapper so stored locations keep tracking the
        // text.
        foreach (var u in entries.Values)
            u.Locator?.NotifyDocumentChanging(tlc.StartLine, tlc.OldLineCount, tlc.NewLineCount);
    }

    public List<Adornment> GetAdornments(SourceRange span)
    {
        SyncAnnotationManager();
        UpdateEntries();
        List<Adornment> list = new List<Adornment>();
        foreach (var u in entries)
        {
            var annotationSource = u.Key.Document as AnnotationAnchor;
            if (annotationSource != null)
            {
                var mode = annotationSource.GetMode(this.session.FilePath);
                // NeverUseCxSourceLocations anchors are queried with the raw span even when they
                // have no mapper.
                if (u.Value.Locator != null || mode == AnchorMode.NeverUseCxSourceLocations)
                {
                    var v = u.Value;
                    try
                    {
                        var start = span.Start;
                        var end = span.End;
                        // Only AlwaysUseCxSourceLocations anchors convert the span; if either end
                        // fails to convert, that source is skipped.
                        if (mode == AnchorMode.AlwaysUseCxSourceLocations && (!v.Locator.ConvertToFileOffsets(ref start, false, LocationMapper.MappingMode.Start) || !v.Locator.ConvertToFileOffsets(ref end, false, LocationMapper.MappingMode.End)))
                            continue;

                        var adornment = annotationSource.GetOverLineAdornmentForFirstMatchingLine(this.session.FilePath, start.Line, end.Line);
                        if (adornment != null)
                            list.Add(adornment);
                    }
                    catch (Exception ex) { Logger.Exception2(ex, "failed to collect code annotations"); }
                }
            }
        }
        return list;
    }
}
