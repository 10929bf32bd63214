/// <summary>
/// Converts character offsets in a SourceText into editor coordinates by sending them to
/// TranslateOffsets in one batch. TranslateRanges gathers the start and end offsets of each entity
/// range with non-negative bounds and of each segment fragment. It tags each offset with its target
/// object and a marker kind, translates them all together, and writes each returned coordinate back
/// onto its target. ResolveCoordinates does the same for a single offset.
/// </summary>
public static class RangeTranslation
{
 public static ZalmeZa.Editor.Coordinates.SourceCoordinates ResolveCoordinates(SourceText text, int offset)
 {
  // A single pair with a zero payload; only the first result's coordinates are used, and Invalid
  // is returned when the call yields null or an empty list.
  var ranges = new System.Collections.Generic.List<SourceText.Pair<int, int>>{new SourceText.Pair<int, int>(offset, 0)};
  var results = text.TranslateOffsets(ranges, ToggleMode.Disabled, null);
  if (results == null || results.Count == 0)
   return ZalmeZa.Editor.Coordinates.SourceCoordinates.Invalid;
  return results[0].Key.Coordinates;
 }

 /// <summary>
 /// Links an offset to the object that receives its translated coordinate, with Kind choosing which
 /// property of that object is set.
 /// </summary>
 private struct MarkedPosition { public SourceRange2 Target; public MarkerKind Kind; }

 private enum MarkerKind
 {
  Start, End, Inner, Outer,
 }

 public static Entity[] TranslateRanges(Document2 document, SourceText text, ProgressLogger log, out Segment2[] segments, bool filterEndMarkers, bool includeInnerMarkers = false)
 {
  var ranges = new System.Collections.Generic.List<SourceText.Pair<int, MarkedPosition>>();
  var translated = new System.Collections.Generic.List<Entity>();
  log?.LogMessage(LogSeverity.Info, string.Format("Translating {0} entity ranges...", document.Entities.Ranges.Count));
  foreach (var r in document.Entities.Ranges)
   if (r.StartOffset >= 0 && r.EndOffset >= 0)
   {
    var entity = new Entity(document, r);
    ranges.Add(new SourceText.Pair<int, MarkedPosition>(r.StartOffset, new MarkedPosition { Target = entity, Kind = MarkerKind.Start }));
    ranges.Add(new SourceText.Pair<int, MarkedPosition>(r.EndOffset, new MarkedPosition { Target = entity, Kind = MarkerKind.End }));
    if (includeInnerMarkers)
    {
     // Inner markers are measured inward from the range ends: start 100 with InnerStartDelta 4
     // gives 104, and end 200 with InnerEndDelta 3 gives 197. A negative delta skips that marker.
     if (r.InnerStartDelta >= 0)
      ranges.Add(new SourceText.Pair<int, MarkedPosition>(r.StartOffset + r.InnerStartDelta, new MarkedPosition { Target = entity, Kind = MarkerKind.Inner }));
     if (r.InnerEndDelta >= 0)
      ranges.Add(new SourceText.Pair<int, MarkedPosition>(r.EndOffset - r.InnerEndDelta, new MarkedPosition { Target = entity, Kind = MarkerKind.Outer }));
    }
    translated.Add(entity);
   }
  // segments stays null when the document has no segments, and a segment whose Fragments is null
  // gets an empty fragment array.
  segments = null;
  if (document.Segments != null)
  {
   segments = new Segment2[document.Segments.Length];
   for (var i = 0; i < document.Segments.Length; i++)
   {
    var segment = segments[i] = new Segment2 { Definition = document.Segments[i], Fragments = new Fragment[document.Segments[i].Fragments?.Length ?? 0] };
    for (var j = 0; j < segment.Fragments.Length; j++)
    {
     var fragment = new Fragment { Data = document.Segments[i].Fragments[j], Parent = segment };
     ranges.Add(new SourceText.Pair<int, MarkedPosition>(fragment.Data.StartOffset, new MarkedPosition { Target = fragment, Kind = MarkerKind.Start }));
     ranges.Add(new SourceText.Pair<int, MarkedPosition>(fragment.Data.EndOffset, new MarkedPosition { Target = fragment, Kind = MarkerKind.End }));
     segment.Fragments[j] = fragment;
    }
   }
  }

  // All entity and fragment markers go through one call, and a predicate matching End markers is
  // passed only when filterEndMarkers is set. Each result's Kind picks the target property: Start
  // and End map to the same names, Inner sets Anchor, and Outer sets Cursor.
  foreach (var r in text.TranslateOffsets(ranges, ToggleMode.Disabled, filterEndMarkers ? new System.Predicate<MarkedPosition>(a => a.Kind == MarkerKind.End) : null))
  {
   var kx = r.Value;
   if (kx.Kind == MarkerKind.Start) kx.Target.Start = r.Key.Coordinates;
   else if (kx.Kind == MarkerKind.End) kx.Target.End = r.Key.Coordinates;
   else if (kx.Kind == MarkerKind.Inner) kx.Target.Anchor = r.Key.Coordinates;
   else if (kx.Kind == MarkerKind.Outer) kx.Target.Cursor = r.Key.Coordinates;
  }

  // Runs after all coordinates are written, logging each entity's offsets, one-based location
  // text, name and address.
  if (log != null)
   foreach (var r in translated)
    log?.LogMessage(LogSeverity.Info, string.Format("    ({0,6} .. {1,6}) => ({2}) | {3} (0x{4:x8})", r.Range.StartOffset, r.Range.EndOffset, r.Location.OneBasedText, r.Name, r.Range.Address));

  return translated.ToArray();
 }
}
