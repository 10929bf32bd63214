/*
 * Keeps a list of editor-anchored ranges, each paired with a value, in step with a freshly
 * computed set of ranges. TrackedRange pins a range's start and exclusive end to editor anchors,
 * so its coordinates follow later edits. TrackedItem adds the value, a hierarchical key and a
 * nesting flag. ApplyRanges merges a new sorted set of ranges into the existing list in one pass:
 * an item whose coordinates match exactly is kept, and other items are created or disposed. When
 * asked, it also derives path-like keys from the nesting of the ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using MeldeTia.Tools;

public class TrackedRange : TrackableBase, ITrackedObject, IDisposable
{
	readonly AnnotationEntry _IncludedStart;
	readonly AnnotationEntry _ExcludedEnd;

	public AnnotationEntry StartAnchor { get { return _IncludedStart; } }
	public AnnotationEntry EndAnchor { get { return _ExcludedEnd; } }

	public TrackedRange(ISourceEditor editor, SourceRange range)
	{
		// With a null editor both anchors stay null, so StartCoordinates and EndCoordinates read
		// Invalid and GetSpan returns default positions.
		_IncludedStart = editor != null ? editor.ResolveSymbol(range.InclusiveStart, ItemKind.Primary, this) : null;
		_ExcludedEnd = editor != null ? editor.ResolveSymbol(range.ExclusiveEnd, ItemKind.Secondary, this) : null;
	}

	public CopyRange GetSpan()
	{
		return new CopyRange(StartAnchor?.GetPosition() ?? default(CharPosition), EndAnchor?.GetPosition() ?? default(CharPosition));
	}

	public SourceCoordinates StartCoordinates { get { return StartAnchor?.Coordinates ?? SourceCoordinates.Invalid; } }
	public SourceCoordinates EndCoordinates { get { return EndAnchor?.Coordinates ?? SourceCoordinates.Invalid; } }
	public SourceRange Range { get { return new SourceRange(StartCoordinates, EndCoordinates); } }

	public virtual void Dispose()
	{
		StartAnchor?.Dispose();
		EndAnchor?.Dispose();
	}
}

/// <summary>
/// Range hides the base SourceRange with the stored value, so coordinates need a cast to
/// TrackedRange, as ApplyRanges does. Key and IsNested are set inside the assembly, by ApplyRanges.
/// </summary>
public class TrackedItem<TUnderlyingType> : TrackedRange
{
	public TrackedItem(ISourceEditor editor, SourceRange range, TUnderlyingType underlyingType, string key = null) : base(editor, range)
	{
		Range = underlyingType;
		Key = key;
	}

	TUnderlyingType _UnderlyingType;
	string _Key;
	bool _IsNested;

	public new virtual TUnderlyingType Range { get { return _UnderlyingType; } set { _UnderlyingType = value; } }

	public string Key
	{
		get { return _Key; }
		internal set { _Key = value; }
	}

	public bool IsNested
	{
		get { return _IsNested; }
		internal set { _IsNested = value; }
	}
}

public abstract class RangeCollectionBase<TUnderlyingType> : IDisposable
{
	protected readonly ISourceEditor document;
	protected abstract TrackedItem<TUnderlyingType> CreateItem(TUnderlyingType value, SourceRange range, string key);

	public bool IsEmpty { get { return L.Count == 0; } }
	protected IEnumerable<TrackedItem<TUnderlyingType>> Items { get { return L; } }
	List<TrackedItem<TUnderlyingType>> L = new List<TrackedItem<TUnderlyingType>>();

	public RangeCollectionBase(ISourceEditor editor)
	{
		document = editor;
	}

	//Returns True if the list has changed
	protected bool ApplyRanges(IEnumerable<RangeEntry> ienum, bool disambiguateIDs = false)
	{
		// Ranges without a valid start are dropped, and the rest are sorted by start and then by
		// end. L keeps this order from the previous call, so both lists can be walked together.
		RangeEntry[] ranges = ienum.EnsureNotNull().Where(r => r.Range.InclusiveStart.Valid).OrderBy(r => r.Range.InclusiveStart, SourceCoordinates.Comparer).ThenBy(r => r.Range.ExclusiveEnd, SourceCoordinates.Comparer).ToArray();

		List<UniqueKeyNode> idm = null;
		UniqueKeyNode idTracker = null;
		if (disambiguateIDs)
		{
			idm = new List<UniqueKeyNode>();
			idTracker = new UniqueKeyNode();
		}

		List<TrackedItem<TUnderlyingType>> newList = new List<TrackedItem<TUnderlyingType>>(ranges.Count()) { Capacity = ranges.Count() };
		bool changed = false;

		int oldListIndex = 0;
		foreach (var r in ranges)
		{
			// Old items that became invalid or start before the current range can't match it or
			// any later range, so they are disposed here.
			while (oldListIndex < L.Count)
			{
				var oldRange = ((TrackedRange)L[oldListIndex]).Range;
				if (oldRange.IsValid && !(L[oldListIndex].StartCoordinates < r.Range.InclusiveStart))
					break;
				L[oldListIndex++].Dispose();
				changed = true;
			}

			// idm holds the open enclosing ranges, ordered by end with the largest first. Entries
			// ending at or before this start are trimmed from the tail, which leaves the innermost
			// enclosing range last.
			if (idm != null)
			{
				int firstStart = -1;
				for (int i = idm.Count - 1; i >= 0; i--)
				{
					if (!(idm[i].Position <= r.Range.InclusiveStart))
						break;
					firstStart = i;
				}
				if (firstStart >= 0)
					idm.RemoveRange(firstStart, idm.Count - firstStart);
			}

			UniqueKeyNode id = null;
			// The parent is the innermost enclosing node, or the root if there is none. With the
			// default null label, top-level keys become "#1" and "#2", and a child of the first
			// becomes "#1/#1".
			if (idm != null)
				id = new UniqueKeyNode(idm.LastOrDefault() ?? idTracker, GetLabel(r.Value));

			TrackedItem<TUnderlyingType> created;
			// Only an exact start-and-end match is reused. An old item with the same start but a
			// different end is left for a later range or for the final disposal loop.
			if (oldListIndex < L.Count && L[oldListIndex].StartCoordinates == r.Range.InclusiveStart && L[oldListIndex].EndCoordinates == r.Range.ExclusiveEnd)
			{
				created = L[oldListIndex++];
				created.Range = r.Value;
				created.Key = id?.Path;
				newList.Add(created);
			}
			else
			{
				newList.Add(created = CreateItem(r.Value, r.Range, id?.Path));
				changed = true;
			}

			// Checked before this range is added, so it is true only when some earlier range still
			// encloses it.
			created.IsNested = idm != null && idm.Count > 0;

			if (idm != null)
			{
				bool inserted = false;
				id.Item = created;
				id.Position = r.Range.ExclusiveEnd;
				// Inserts after the last entry whose end is not before this one, which keeps ends
				// descending. If every entry ends earlier, the new entry goes to the front.
				for (int i = idm.Count; i > 0; i--)
				{
					if (r.Range.ExclusiveEnd <= idm[i - 1].Position)
					{
						idm.Insert(i, id);
						inserted = true;
						break;
					}
				}
				if (!inserted)
					idm.Insert(0, id);
			}
		}


		while (oldListIndex < L.Count)
		{
			L[oldListIndex++].Dispose();
			changed = true;
		}

		// With nothing created or disposed, L stays as it is. Reused items already had their value
		// and key updated in place.
		if (changed)
			L = newList;

		return changed;
	}

	protected virtual string GetLabel(TUnderlyingType r)
	{
		return null;
	}

	public void Dispose()
	{
		ActionDisposable.DisposeAll(L);
		L.Clear();
	}

	protected struct RangeEntry
	{
		public TUnderlyingType Value;
		public SourceRange Range;
		public RangeEntry(TUnderlyingType value, SourceRange range)
		{
			Value = value;
			Range = range;
		}
		public RangeEntry WithRange(SourceRange newRange)
		{
			return new RangeEntry(Value, newRange);
		}
	}

	/// <summary>
	/// One node of the key tree. Position is the range's exclusive end, and Names counts labels
	/// among this node's children.
	/// </summary>
	class UniqueKeyNode
	{
		public TrackedItem<TUnderlyingType> Item;
		public SourceCoordinates Position;
		Dictionary<string, int> Names;
		public readonly string Path;
		public UniqueKeyNode()
		{
		}
		public UniqueKeyNode(UniqueKeyNode ancestor, string id)
		{
			if (id == null)
				id = "";

			var s = ancestor;
			if (s.Names == null)
				s.Names = new Dictionary<string, int>();
			int count;
			// The first use of a label gets count 1 and stays bare. A repeat becomes "label#2",
			// and an empty label always takes a suffix, like "#1".
			ancestor.Names.TryGetValue(id, out count);
			ancestor.Names[id] = ++count;
			if (string.IsNullOrEmpty(id) || count > 1)
				id = string.Format("{0}#{1}", id, count);

			if (ancestor.Path == null)
				Path = id;
			else
				Path = ancestor.Path + "/" + id;
		}
		public override string ToString()
		{
			return string.Format("{0} => {1}", Item, Position);
		}
	}
}
