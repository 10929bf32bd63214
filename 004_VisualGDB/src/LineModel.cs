/*
 * Turns a list of logical document lines into the list of lines actually shown, folding collapsed
 * regions and inline replacements into CollapsedBlock entries and placing lines supplied by
 * augmentation sets before their host lines. When neither forced nor carrying a structural
 * augmentation, the logical list is served as-is and a line's index is its LineNumber. In
 * augmented mode GetVisibleLines rebuilds the visible list lazily whenever visibleLines has been
 * set to null, assigning VisualIndex and Owner to every line it places. Line-list events,
 * augmentation sets and SetForced drop or patch that list and raise Changed. CursorNavigator and
 * the highlight providers keep positions and per-line statuses in whichever index space is
 * current, using generation counters so consumers notice rebuilds and mode switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

internal class LineModel : TextEditorBase, IDisassemblyView, IAugmentableView, ScrollBarColorSource {
	/// <summary>
	/// The list GetVisibleLines builds in augmented mode, indexed by VisualIndex.
	/// </summary>
	class VisibleLineList : List<CollectionItem>, IItemCollection
	{
		/// <summary>
		/// Replaces oldCount items starting at index with the items, overwriting the overlap first.
		/// Example: with index=5 and oldCount=3, 5 items overwrite 5..7 and insert two at 8, while 1
		/// item overwrites 5 and removes 6..7.
		/// </summary>
		public void ReplaceRange(int index, int oldCount, CollectionItem[] items)
		{
			int count = items.Length;
			int num = Math.Min(oldCount, count);
			for (int i = 0; i < num; i++)
			{
				base[index + i] = items[i];
			}
			// At most one of the insert and remove branches runs; when the counts match, the
			// overwrite loop alone does the whole replacement.
			if (count > oldCount)
			{
				InsertRange(index + num, items.Skip(num).ToArray());
			}
			else if (count < oldCount)
			{
				RemoveRange(index + count, oldCount - count);
			}
		}
	}

	/// <summary>
	/// Scroll state over the current visible lines. The position is an index into whichever list
	/// GetVisibleLines returns, so a line to jump to is parked in pendingLine and turned into an
	/// index by Resolve once the list is up to date.
	/// </summary>
	private class CursorNavigator : IScrollable
	{
		private LineModel owner;

		/// <summary>
		/// An index into the current visible list, not a line number, so it goes stale when that
		/// list is rebuilt.
		/// </summary>
		private double position;

		/// <summary>
		/// Set by the LineIndex setter and Refresh, and taken exactly once by Resolve through
		/// Interlocked.Exchange.
		/// </summary>
		private IInstructionNode pendingLine;

		public double Count
		{
			get
			{
				return owner.GetVisibleLines().Count;
			}
		}

		public IInstructionNode FirstVisibleLine
		{
			get
			{
				// The fractional part of the position is dropped. An index past the end, for
				// example after the list shrank, falls back to the last line, or to null when the
				// list is empty.
				int num = (int)position;
				IItemCollection zr = owner.GetVisibleLines();
				if (num >= 0 && num < zr.Count)
				{
					return zr[num];
				}
				return zr.LastOrDefault();
			}
		}

		public string LineIndex
		{
			get
			{
				IItemCollection zr = owner.GetVisibleLines();
				// Skips entries with a negative LineNumber. Example: at position 2, with
				// LineNumber -1 at index 2 and 7 at index 3, this returns "7". It returns "0" if
				// none is found.
				for (int i = (int)position; i < zr.Count; i++)
				{
					int y = zr[i].LineNumber;
					if (y >= 0)
					{
						return y.ToString();
					}
				}
				return 0.ToString();
			}
			set
			{
				// Only records the logical line, so the position moves on the next Resolve. Text
				// that doesn't parse, and numbers outside the logical list, are ignored.
				if (int.TryParse(value, out var result) && result >= 0 && result < owner.lines.Count)
				{
					pendingLine = owner.lines[result];
				}
			}
		}

		public bool IsAtStart
		{
			get
			{
				// Resolves first so that a pending jump is counted before comparing with zero.
				Resolve();
				return position == 0.0;
			}
		}

		double IScrollable.Position
		{
			get
			{
				Resolve();
				return position;
			}
			set
			{
				// Does not clear pendingLine, so a line still pending overrides this value on the
				// next read.
				position = value;
			}
		}

		public CursorNavigator(LineModel model)
		{
			owner = model;
		}

		public void Sync(SteppedRange range)
		{
			// The range is not used; only a pending line is resolved.
			Resolve();
		}

		public void Resolve()
		{
			CollectionItem obj = Interlocked.Exchange(ref pendingLine, null) as CollectionItem;
			if (obj == null)
			{
				return;
			}
			// Fetched before GetIndexIn because a rebuild is what assigns the VisualIndex that
			// GetIndexIn reads in augmented mode.
			IItemCollection zr = owner.GetVisibleLines();
			int num = obj.GetIndexIn(owner);
			if (num >= 0 && num < zr.Count)
			{
				position = num;
				return;
			}
			// Reached when the line is folded into a block (VisualIndex -1) or out of range. Line
			// numbers of 0 or below leave the position unchanged.
			int y = obj.LineNumber;
			if (y <= 0)
			{
				return;
			}
			// Lands on the first visible entry whose LineNumber reaches the target. Example:
			// visible numbers 10, 30, 45 and a target of 40 put the position at index 2.
			for (int i = 0; i < zr.Count; i++)
			{
				num = zr[i].LineNumber;
				if (num >= y)
				{
					position = i;
					break;
				}
			}
		}

		/// <summary>
		/// An explicit move discards any pending jump. The result is clamped to 0..Count, so an
		/// index of 3 with delta -5 gives 0.
		/// </summary>
		public void MoveBy(IInstructionNode line, int delta)
		{
			CollectionItem obj = line as CollectionItem;
			if (obj != null)
			{
				pendingLine = null;
				IItemCollection zr = owner.GetVisibleLines();
				int val = obj.GetIndexIn(owner) + delta;
				val = Math.Max(0, val);
				val = Math.Min(zr.Count, val);
				position = val;
			}
		}

		/// <summary>
		/// Captures the current first visible line before the index space changes, as SetForced
		/// does, so Resolve can find it again after the rebuild. A jump that is already pending is
		/// kept.
		/// </summary>
		internal void Refresh()
		{
			if (pendingLine == null)
			{
				pendingLine = FirstVisibleLine;
			}
		}
	}

	/// <summary>
	/// Base of every entry in the logical and visible lists. It carries a logical LineNumber, a
	/// VisualIndex, the block it is folded into, and one LineElement2 slot per augmentation set.
	/// </summary>
	public abstract class CollectionItem : IInstructionNode, DocumentLine
	{
		private int lineNumber;

		private LinePresenterBase annotation;

		private IInstructionNode parent;

		/// <summary>
		/// -1 means the line has no entry of its own in the visible list, for example because it is
		/// folded into a block.
		/// </summary>
		private int visualIndex = -1;

		/// <summary>
		/// The CollapsedBlock this line is folded into; null while the line is shown on its own.
		/// </summary>
		private CollectionItem owner;

		/// <summary>
		/// One entry per augmentation slot index, created on the first SetSlot.
		/// </summary>
		private MeldeTia.Collections.CompactArray<LineElement2> slots;

		private TextFragmentFlags flags;

		public abstract System.Collections.Generic.IList<TokenMark> GetElements();

		public virtual int LineNumber
		{
			get
			{
				return lineNumber;
			}
			internal set
			{
				lineNumber = value;
			}
		}

		public virtual int FragmentIndex => LineNumber;

		public LinePresenterBase Presenter
		{
			get
			{
				return annotation;
			}
			set
			{
				annotation = value;
			}
		}

		public virtual string DisplayNumber
		{
			get
			{
				// One-based for display, so LineNumber 0 shows as "1".
				return $"{LineNumber + 1}";
			}
		}

		public virtual IInstructionNode Parent
		{
			get
			{
				return parent;
			}
			internal set
			{
				parent = value;
			}
		}

		/// <summary>
		/// Folded lines resolve against their block's elements. With OffsetSide.End an offset on a
		/// boundary belongs to the token it ends, and with OffsetSide.Start to the token it starts.
		/// Example: for tokens of length 3 and 4 at offset 3, side End gives the first token at 3 and
		/// side Start gives the second at 0. An offset past the end gives the last token at its length,
		/// and an empty line gives a null token at 0.
		/// </summary>
		public CharPosition GetTokenAt(int offset, OffsetSide side = OffsetSide.End)
		{
			CollectionItem m = Owner ?? this;
			System.Collections.Generic.IList<TokenMark> list = m.GetElements();
			if (list.Count == 0)
			{
				return new CharPosition(m, null, 0);
			}
			int num = 0;
			for (int i = 0; i < list.Count; i++)
			{
				TokenMark ni = list[i];
				if (side == OffsetSide.Start && num >= offset)
				{
					return new CharPosition(m, ni, offset - num);
				}
				// An IBoundaryMarker of kind LineElement.a.a sitting exactly at the offset takes
				// precedence over the text around it.
				if (num == offset && ni is IBoundaryMarker { Side: LineElement.a.a })
				{
					return new CharPosition(m, ni, offset - num);
				}
				num += ni.Length;
				// offset - (num - Length) is the offset from this token's start. Example: tokens
				// of lengths 3 and 4, offset 5, side End: after the second token num is 7, so the
				// result is the second token at 5 - 3 = 2.
				if (side == OffsetSide.End && num >= offset)
				{
					return new CharPosition(m, ni, offset - (num - ni.Length));
				}
				if (i == list.Count - 1)
				{
					return new CharPosition(m, ni, ni.Length);
				}
			}
			return default(CharPosition);
		}

		/// <summary>
		/// Visual indices are positions in the augmented visible list, and LineNumber is the
		/// position in the logical list. GetIndexIn picks whichever matches the list
		/// GetVisibleLines currently returns.
		/// </summary>
		public int GetIndex(bool visual)
		{
			if (visual)
			{
				return VisualIndex;
			}
			return LineNumber;
		}

		public int GetIndexIn(LineModel model)
		{
			return GetIndex(model.IsAugmented);
		}

		public int EndColumn
		{
			get
			{
				// Yields 0 when the line is empty or its last element is not a ColumnNode.
				return (GetElements().LastOrDefault() as ColumnNode)?.EndColumn ?? 0;
			}
		}

		public int VisualIndex
		{
			protected get
			{
				return visualIndex;
			}
			set
			{
				visualIndex = value;
			}
		}

		internal CollectionItem Owner
		{
			get
			{
				return owner;
			}
			set
			{
				owner = value;
			}
		}

		public virtual System.Collections.Generic.IEnumerable<LineElement2> GetSpans(bool all)
		{
			// The base ignores all. It returns null when no slot was ever set, and leaves out
			// empty slots.
			return slots?.WhereNotNull();
		}

		public virtual LineStatus2 Highlight
		{
			get
			{
				return LineStatus2.None;
			}
		}

		public TextFragmentFlags Flags
		{
			get
			{
				return flags;
			}
			private set
			{
				flags = value;
			}
		}

		internal void AddFlags(TextFragmentFlags added)
		{
			// Flags are only ever added here; nothing in this class removes them.
			Flags |= added;
		}

		internal void SetSlot(int slot, LineElement2 element)
		{
			(slots ?? (slots = new MeldeTia.Collections.CompactArray<LineElement2>(1024, 4, 3))).ProvideSlot(slot) = element;
		}

		internal void ClearSlot(int slot)
		{
			// When slots is null the lifted comparison is false, so clearing a line that never had
			// slots does nothing.
			if (slot >= 0 && slot < slots?.Length)
			{
				slots[slot] = null;
			}
		}
	}

	/// <summary>
	/// Used as trailingLine, holding slots for line numbers past the end of the document. Only its
	/// inserted lines are placed in the visible list, so GetElements is never needed for it there.
	/// </summary>
	private class PlaceholderLine : CollectionItem
	{
		public override System.Collections.Generic.IList<TokenMark> GetElements()
		{
			throw new NotSupportedException();
		}
	}

	internal abstract class CollapsibleLine : CollectionItem
	{
		public abstract bool ContainsCoordinate(CollectionItem line, SourceCoordinates coordinates);

		public abstract void Expand();

		public abstract void ResetCache();
	}

	/// <summary>
	/// One visible entry standing for one or more logical lines. entries is an ordered list of
	/// pieces, each either a slice of a logical line between two annotation entries or a standalone
	/// element such as a region placeholder or an inline replacement's element. GetElements
	/// flattens them into one token list.
	/// </summary>
	internal class CollapsedBlock : CollapsibleLine, EditorLine, IInstructionNode, IStyleRunSource
	{
		private System.Collections.Generic.List<BlockEntry> entries = new System.Collections.Generic.List<BlockEntry>();

		/// <summary>
		/// Lines that contributed slices, in order. AddChild skips a line equal to the last one
		/// added.
		/// </summary>
		private System.Collections.Generic.List<CollectionItem> lines = new System.Collections.Generic.List<CollectionItem>();

		/// <summary>
		/// Only runs whose style was not yet ready when the elements were built.
		/// </summary>
		private System.Collections.Generic.List<StyleRun> styleRuns;

		/// <summary>
		/// Every logical line folded into this block, added by AddLine. This can include lines that
		/// contributed no slice.
		/// </summary>
		private System.Collections.Generic.List<CollectionItem> members = new System.Collections.Generic.List<CollectionItem>();

		private LineStatus2? cachedHighlight = null;

		private System.Collections.Generic.List<TokenMark> elements;

		private ICollapsibleRegion target;

		public override int LineNumber
		{
			get
			{
				// Taken from the first sliced line, or 0 when there is none. The setter ignores
				// assignments because the value is derived.
				return lines.FirstOrDefault()?.LineNumber ?? 0;
			}
			internal set
			{
			}
		}

		public override IInstructionNode Parent
		{
			get
			{
				return lines.FirstOrDefault()?.Parent;
			}
			internal set
			{
			}
		}

		public override void Expand()
		{
			// Drops both caches, so the next GetElements rebuilds the tokens from entries.
			elements = null;
			cachedHighlight = null;
		}

		public override void ResetCache()
		{
			cachedHighlight = null;
		}

		public override LineStatus2 Highlight
		{
			get
			{
				// Cached as the highest Highlight among all members, by the enum's ordering, until
				// Expand or ResetCache.
				if (!cachedHighlight.HasValue)
				{
					LineStatus2 oh = LineStatus2.None;
					foreach (CollectionItem item in members)
					{
						if (item.Highlight > oh)
						{
							oh = item.Highlight;
						}
					}
					cachedHighlight = oh;
				}
				return cachedHighlight.Value;
			}
		}

		public ICollapsibleRegion Target
		{
			get
			{
				return target;
			}
			set
			{
				target = value;
			}
		}

		/// <summary>
		/// Consecutive elements sharing a style form one StyleRun whose End advances. Elements
		/// whose style is ready are left out of the token list, and runs whose style isn't ready
		/// are kept in styleRuns. Line slices keep the tokens from the first ColumnNode starting at
		/// or after the start offset, up to but excluding the first ColumnNode starting at or after
		/// the end offset.
		/// </summary>
		public override System.Collections.Generic.IList<TokenMark> GetElements()
		{
			if (elements == null)
			{
				elements = new System.Collections.Generic.List<TokenMark>();
				styleRuns = null;
				StyleRun run = null;
				foreach (BlockEntry item in entries)
				{
					if (item.Element != null)
					{
						// A change of style, including to or from null, closes the current run.
						if (item.BlockStyle != run?.Style)
						{
							run = null;
							if (item.BlockStyle != null)
							{
								run = new StyleRun(item.BlockStyle, item.Element);
								if (!item.BlockStyle.IsReady)
								{
									(styleRuns = styleRuns ?? new System.Collections.Generic.List<StyleRun>()).Add(run);
								}
							}
						}
						else if (run != null)
						{
							run.End = item.Element;
						}
						if (run?.Style?.IsReady != true)
						{
							elements.Add(item.Element);
						}
					}
					else if (item.Line != null)
					{
						run = null;
						// A missing start means the line's beginning and a missing end means its
						// end. Example: start 4 and end 10 over ColumnNodes at 0, 4, 7 and 10 keep
						// the ones at 4 and 7.
						int num = item.StartEntry?.Coordinates.CharOffset ?? 0;
						int num2 = item.EndEntry?.Coordinates.CharOffset ?? int.MaxValue;
						bool flag = false;
						foreach (TokenMark item2 in item.Line.GetElements())
						{
							if (item2 is ColumnNode node)
							{
								if (node.StartOffset >= num)
								{
									flag = true;
								}
								if (node.StartOffset >= num2)
								{
									break;
								}
							}
							if (flag)
							{
								elements.Add(item2);
							}
						}
					}
				}
			}
			return elements;
		}

		/// <summary>
		/// True when the coordinate lies on this line and inside one of its visible slices. Both
		/// bounds are inclusive, and a missing or negative bound means the line's start or end.
		/// Example: a slice 0..4 contains offsets 0 through 4 but not 5.
		/// </summary>
		public override bool ContainsCoordinate(CollectionItem line, SourceCoordinates coordinates)
		{
			foreach (BlockEntry item in entries)
			{
				if (item.Line != line || coordinates.Line != line.LineNumber)
				{
					continue;
				}
				int num = item.StartEntry?.Coordinates.CharOffset ?? (-1);
				if (num < 0)
				{
					num = 0;
				}
				int num2 = item.EndEntry?.Coordinates.CharOffset ?? (-1);
				if (num2 < 0)
				{
					num2 = int.MaxValue;
				}
				if (coordinates.CharOffset >= num && coordinates.CharOffset <= num2)
				{
					return true;
				}
			}
			return false;
		}

		public void AddChild(CollectionItem line, AnnotationEntry start, AnnotationEntry end)
		{
			// Several slices of one line in a row add the line only once, while each slice still
			// gets its own entry.
			if (line != lines.LastOrDefault())
			{
				lines.Add(line);
			}
			entries.Add(new BlockEntry
			{
				Line = line,
				StartEntry = start,
				EndEntry = end
			});
		}

		public void AddElement(TokenMark element, IReadinessState style = null)
		{
			// Null elements are ignored.
			if (element != null)
			{
				entries.Add(new BlockEntry
				{
					Element = element,
					BlockStyle = style
				});
			}
		}

		public System.Collections.Generic.IEnumerable<AnnotationEntry> GetTokens()
		{
			// Only lines that contributed slices are asked for annotation entries, not every
			// member.
			return lines.OfType<EditorLine>().SelectMany((EditorLine line) => line.GetTokens().EnsureNotNull());
		}

		public System.Collections.Generic.IEnumerable<IStyleRun> GetStyles()
		{
			// Null when no run is waiting for its style. Otherwise a copy of the list is returned.
			return styleRuns?.ToArray();
		}

		internal void AddLine(CollectionItem line)
		{
			members.Add(line);
		}

		public override System.Collections.Generic.IEnumerable<LineElement2> GetSpans(bool all)
		{
			// With all false only the first member's spans are reported; with all true the spans
			// of every member are joined.
			if (!all)
			{
				return members.FirstOrDefault()?.GetSpans(all) ?? new LineElement2[0];
			}
			return members.SelectMany((CollectionItem member) => member.GetSpans(all).EnsureNotNull());
		}

		/// <summary>
		/// A run of adjacent block elements sharing a style. Start stays on the first element and
		/// End moves as further elements join.
		/// </summary>
		private class StyleRun : IStyleRun
		{
			private readonly IReadinessState style;

			private readonly TokenMark start;

			private TokenMark end;

			public IReadinessState Style => style;

			public TokenMark Start => start;

			public TokenMark End
			{
				get
				{
					return end;
				}
				set
				{
					end = value;
				}
			}

			public StyleRun(IReadinessState runStyle, TokenMark first)
			{
				style = runStyle;
				start = (End = first);
			}
		}

		/// <summary>
		/// Either Line with its StartEntry and EndEntry is set (a slice), or Element with an
		/// optional BlockStyle is.
		/// </summary>
		private struct BlockEntry
		{
			public CollectionItem Line;

			public AnnotationEntry StartEntry;

			public AnnotationEntry EndEntry;

			public TokenMark Element;

			public IReadinessState BlockStyle;
		}
	}

	/// <summary>
	/// Where a ColumnNode sits on its owning line. Valid only when both Offset and Column are
	/// non-negative, and the constructor gives (0, 0).
	/// </summary>
	internal struct SourceAnchor
	{
		public IInstructionNode Owner;

		public int Offset;

		public int Column;

		public bool IsValid
		{
			get
			{
				if (Offset >= 0)
				{
					return Column >= 0;
				}
				return false;
			}
		}

		public SourceAnchor(IInstructionNode owner)
		{
			Owner = owner;
			Offset = (Column = 0);
		}

		public override string ToString()
		{
			return $"(off={Offset}, col={Column})";
		}
	}

	internal abstract class ColumnNode : TokenMark, LineElement, ILocatableElement
	{
		protected readonly Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer document;

		private readonly string text;

		private IPresenterHolder style;

		/// <summary>
		/// Starts invalid, so Site, and with it every offset and column property below, throws
		/// until a site is assigned.
		/// </summary>
		private SourceAnchor site = new SourceAnchor
		{
			Offset = -1,
			Column = -1
		};

		public abstract int Length { get; }

		public abstract int Width { get; }

		public string Text => text;

		/// <summary>
		/// Flags come from the owning line, or None before a site is assigned.
		/// </summary>
		public TextFragmentFlags Flags => site.Owner?.Flags ?? TextFragmentFlags.None;

		public IPresenterHolder ExtensionData
		{
			get
			{
				return style;
			}
			set
			{
				style = value;
			}
		}

		internal SourceAnchor Site
		{
			get
			{
				if (!site.IsValid)
				{
					throw new System.InvalidOperationException("The element is not attached to a site yet");
				}
				return site;
			}
			set
			{
				site = value;
			}
		}

		public int StartOffset => Site.Offset;

		public int StartColumn => Site.Column;

		public int EndOffset => StartOffset + Length;

		public int EndColumn => StartColumn + Width;

		public ColumnNode(Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer buffer, string content)
		{
			document = buffer;
			// Creations are counted only for buffers that are DocumentRenderer instances.
			if (buffer is DocumentRenderer renderer)
			{
				renderer.CreatedElementCount++;
			}
			text = content;
		}

		public abstract ColumnNode Split(int length, int start);

		public SourceCoordinates ToSourceCoordinates(int offset)
		{
			if (Site.Owner is CollectionItem m)
			{
				return new SourceCoordinates(m.LineNumber, StartOffset + offset);
			}
			return SourceCoordinates.Invalid;
		}

		internal virtual ColumnNode Clone()
		{
			// Shallow copy: the site and style references are shared with the original.
			return (ColumnNode)MemberwiseClone();
		}
	}

	/// <summary>
	/// Finds the position on a given line that best matches one fixed column.
	/// </summary>
	private class PositionResolver : ILocator
	{
		private int column;

		public PositionResolver(int targetColumn)
		{
			column = targetColumn;
		}

		public CharPosition? Resolve(IInstructionNode node)
		{
			if (!(node is CollectionItem m))
			{
				return null;
			}
			System.Collections.Generic.IList<TokenMark> list = m.GetElements();
			if (list.Count == 0)
			{
				return new CharPosition(node, null, 0);
			}
			// The first ColumnNode whose EndColumn reaches the column wins. Text elements get an
			// exact offset, for example column 7 in an element spanning columns 4..10 gives offset
			// 3. Other elements snap to offset 0 at their start column and to 1 anywhere else.
			foreach (ColumnNode item in list.OfType<ColumnNode>())
			{
				if (item.EndColumn >= column)
				{
					if (item is TextElement)
					{
						return new CharPosition(node, item, column - item.StartColumn);
					}
					if (column == item.StartColumn)
					{
						return new CharPosition(node, item, 0);
					}
					return new CharPosition(node, item, 1);
				}
			}
			// A column beyond every element lands at the end of the line's last element.
			return new CharPosition(node, list.LastOrDefault(), list.LastOrDefault().Length);
		}
	}

	/// <summary>
	/// An empty sink passed when NotifyCoordinate expands regions.
	/// </summary>
	public class NullSink : ICollapseChangeSource, sx4
	{
	}

	/// <summary>
	/// One augmentation source. Its slot index picks the same slot in every line's slot array, and
	/// it owns the annotations it tracks and at most one detached document copy. Suspend batches
	/// rebuild requests, and Dispose undoes everything and frees the slot.
	/// </summary>
	private class AugmentationSet : PromptDocumentHandle, IDisposable
	{
		private LineModel owner;

		/// <summary>
		/// Count of live Suspend scopes; rebuilds are deferred while it is non-zero.
		/// </summary>
		private int depth;

		private readonly int slot;

		private readonly DocumentRenderer renderer;

		private DocumentRenderer detachedCopy;

		/// <summary>
		/// Set once a structural element arrives. While any set has it, the owner works in
		/// augmented mode.
		/// </summary>
		private bool isStructural;

		private bool pendingRebuild;

		private System.Collections.Generic.HashSet<System.IDisposable> tracked;

		private IStatusSink statusSink;

		public AugmentationSet(LineModel model, int index, DocumentRenderer documentRenderer)
		{
			owner = model;
			slot = index;
			renderer = documentRenderer;
		}

		public void SetSlot(int line, LineElement2 element)
		{
			// ITargetProvider elements can bring inserted lines, which changes the visible list's
			// layout.
			if (element is ITargetProvider)
			{
				MarkStructural();
			}
			if (line >= 0)
			{
				// Lines at or past the end of the document store into trailingLine. Negative line
				// numbers are ignored.
				if (line >= owner.lines.Count)
				{
					owner.trailingLine.SetSlot(slot, element);
				}
				else
				{
					owner.lines[line]?.SetSlot(slot, element);
				}
			}
		}

		public void SetLineSlot(IInsertedLine line, LineElement2 element)
		{
			if (line is CollectionItem m)
			{
				m.SetSlot(slot, element);
			}
		}

		/// <summary>
		/// Setting the owner's flag switches LineModel to augmented mode. A rebuild is requested on
		/// every call, even when the set is already structural.
		/// </summary>
		private void MarkStructural()
		{
			if (!isStructural)
			{
				owner.hasStructuralAugmentations = true;
			}
			isStructural = true;
			RequestRebuild();
		}

		public void InsertElement(ISourceEditor document, SourceCoordinates position, ITrackedObject trackedObject)
		{
			if (trackedObject is IStructuralAugmentation)
			{
				MarkStructural();
			}
			// Only DocumentRenderer documents are supported. The annotation is tracked so that
			// Dispose disposes it with the set.
			AnnotationEntry item = (document as DocumentRenderer ?? throw new Exception("Unsupported document object")).AddAnnotation(position, ItemKind.None, trackedObject);
			Track(item);
		}

		/// <summary>
		/// While suspended, the request is only remembered for the outermost scope to replay.
		/// </summary>
		private void RequestRebuild()
		{
			if (depth != 0)
			{
				pendingRebuild = true;
				return;
			}
			owner.visibleLines = null;
			owner.RaiseChanged();
		}

		/// <summary>
		/// Nestable. When the last one is disposed, the visible list is rebuilt if a rebuild was
		/// requested, or always when rebuild is true.
		/// </summary>
		public System.IDisposable Suspend(bool rebuild = true)
		{
			depth++;
			return new ActionDisposable(delegate
			{
				// depth is already 0 when RequestRebuild runs, so the request goes through instead
				// of being deferred again.
				if (--depth == 0 && (pendingRebuild || rebuild))
				{
					RequestRebuild();
					pendingRebuild = false;
				}
			});
		}

		public void Track(System.IDisposable item)
		{
			(tracked = tracked ?? new System.Collections.Generic.HashSet<System.IDisposable>()).Add(item);
		}

		/// <summary>
		/// Frees the slot, trims null slots from the end of the list, clears this slot on every
		/// line and the trailing line, disposes tracked items, and recomputes whether any
		/// structural set remains. The visible list is dropped only if this set was structural,
		/// while Changed is raised either way.
		/// </summary>
		public void Dispose()
		{
			ActionDisposable.DisposeAndClear(ref detachedCopy);
			owner.augmentationSets[slot] = null;
			int last;
			// Finds the last live set. Example: [A, null, C] after disposing C trims to [A], so
			// CreateAugmentation's next new slot is 1.
			for (last = owner.augmentationSets.Count - 1; last >= 0 && owner.augmentationSets[last] == null; last--)
			{
			}
			owner.augmentationSets.RemoveRange(last + 1, owner.augmentationSets.Count - (last + 1));
			foreach (CollectionItem item in owner.lines)
			{
				item.ClearSlot(slot);
			}
			owner.trailingLine.ClearSlot(slot);
			ActionDisposable.DisposeAll(System.Threading.Interlocked.Exchange(ref tracked, null));
			owner.hasStructuralAugmentations = owner.augmentationSets.Any((AugmentationSet set) => set?.isStructural ?? false);
			if (owner.ActiveSelection == statusSink)
			{
				owner.ActiveSelection = null;
			}
			if (isStructural)
			{
				owner.visibleLines = null;
			}
			owner.RaiseChanged();
		}

		public void SetActive(IStatusSink sink)
		{
			owner.ActiveSelection = (statusSink = sink);
		}

		public void ApplyFlags(AugmentationChangeFlags flags)
		{
			// AugmentationChangeFlags.e clears the element cache of every block, AugmentationChangeFlags.a drops the visible list, and
			// AugmentationChangeFlags.b bumps styleGeneration for EnumHighlightCache.
			if ((flags & AugmentationChangeFlags.e) != 0)
			{
				// Only blocks in the current visible list are reached; when there is no list,
				// nothing is reset.
				foreach (CollapsedBlock item in owner.visibleLines.EnsureNotNull().OfType<CollapsedBlock>())
				{
					item.Expand();
				}
			}
			if ((flags & AugmentationChangeFlags.a) != 0)
			{
				owner.visibleLines = null;
			}
			if ((flags & AugmentationChangeFlags.b) != 0)
			{
				owner.styleGeneration++;
			}
			// Changed is raised whatever flags were given.
			owner.RaiseChanged();
		}

		public IDetachedDocumentCopy CreateDetachedCopy()
		{
			// A set can own one detached copy; a second request throws.
			if (detachedCopy != null)
			{
				throw new Exception("This augmentation set already has an original document copy");
			}
			return detachedCopy = renderer.CreateDetachedCopy();
		}

		/// <summary>
		/// viewLine indexes the logical line list; that line is copied into the detached copy at
		/// copyLine.
		/// </summary>
		public void ReplaceLine(int viewLine, int copyLine)
		{
			if (detachedCopy == null)
			{
				throw new System.InvalidOperationException("Call CreateDetachedDocumentCopy before calling this method.");
			}
			CollectionItem m = owner.GetLineOrNull(viewLine) ?? throw new System.IndexOutOfRangeException($"Invalid line index {viewLine} out of {owner.lines.Count}");
			detachedCopy.SetLine(copyLine, m);
		}

		/// <summary>
		/// Reached through CompleteAugmentation. It marks the set structural even if no structural
		/// element was added, which keeps the model augmented until the set is disposed.
		/// </summary>
		public void Finish()
		{
			owner.visibleLines = null;
			MarkStructural();
		}
	}

	/// <summary>
	/// Line highlight statuses kept in two run-length maps: logical, indexed by line number, and
	/// visual, indexed by visible position. GetHighlightBlocks serves whichever matches the current
	/// mode, and generation rises on each change.
	/// </summary>
	private class HighlightProvider : LogicalModel<LineStatus2>, IHighlighter<LineStatus2>
	{
		private LineModel owner;

		private int generation;

		private RunLengthMap<LineStatus2> logical = new RunLengthMap<LineStatus2>();

		private RunLengthMap<LineStatus2> visual = new RunLengthMap<LineStatus2>();

		int IHighlighter<LineStatus2>.Generation
		{
			get
			{
				// XOR with a fixed high bit makes the value differ between modes for the same
				// counter, so consumers notice a mode switch.
				return generation ^ (owner.IsAugmented ? 1073741824 : 0);
			}
		}

		public HighlightProvider(LineModel model)
		{
			owner = model;
		}

		public System.Collections.Generic.IEnumerable<EnumSpan<LineStatus2>> GetHighlightBlocks()
		{
			RunLengthMap<LineStatus2> map = (owner.IsAugmented ? visual : logical);
			foreach (RunLengthMap<LineStatus2>.Run2 run in map.GetRuns())
			{
				yield return new EnumSpan<LineStatus2>(run.Value, run.Start, run.Length);
			}
		}

		/// <summary>
		/// Writes highlights as runs of consecutive indices. Example: indices 3, 4, 5, 9 give
		/// ReplaceSpan(3, 3, ...) then ReplaceSpan(9, 1, ...). Lines with a negative index are
		/// skipped. In the logical pass it returns how many lines have no visual index, meaning
		/// they are folded or not yet placed; the visual pass always returns 0.
		/// </summary>
		private static int StoreHighlights(System.Collections.Generic.IEnumerable<CollectionItem> lines, RunLengthMap<LineStatus2> map, bool visualIndices)
		{
			int num = -1;
			System.Collections.Generic.List<LineStatus2> list = new System.Collections.Generic.List<LineStatus2>();
			int num2 = 0;
			foreach (CollectionItem item in lines)
			{
				int num3 = item.GetIndex(visualIndices);
				if (num3 >= 0)
				{
					if (!visualIndices && item.GetIndex(true) < 0)
					{
						num2++;
					}
					LineStatus2 item2 = item.Highlight;
					if (list.Count == 0)
					{
						num = num3;
						list.Add(item2);
					}
					else if (num3 == num + list.Count)
					{
						list.Add(item2);
					}
					else
					{
						map.ReplaceSpan(num, list.Count, list.ToArray());
						num = num3;
						list.Clear();
						list.Add(item2);
					}
					(item.Owner as CollapsibleLine)?.ResetCache();
				}
			}
			if (list.Count > 0)
			{
				map.ReplaceSpan(num, list.Count, list.ToArray());
			}
			return num2;
		}

		public void OnLinesAdded(System.Collections.Generic.IEnumerable<CollectionItem> lines)
		{
			// When any added line has no visual index, the visual map can't be patched line by
			// line, so it is rebuilt from the visible list if one exists. Otherwise the next
			// GetVisibleLines rebuild does it.
			if (StoreHighlights(lines, logical, false) > 0)
			{
				if (owner.visibleLines != null)
				{
					RebuildHighlights(owner.visibleLines);
				}
			}
			else
			{
				StoreHighlights(lines, visual, true);
			}
			generation++;
		}

		internal void ApplyLineChanges(LinesChangedEventArgs args)
		{
			// Null Lines means a whole-document change.
			if (args.Lines == null)
			{
				if (args.HighlightsChanged)
				{
					ResetAll();
				}
			}
			else
			{
				foreach (CollectionItem item in args.Lines)
				{
					// Lines no longer stored at their own number are skipped. Only the logical map
					// is touched here.
					if (args.HighlightsChanged && owner.GetLineOrNull(item.LineNumber) == item)
					{
						logical.SetAt(item.LineNumber, item.Highlight);
					}
				}
			}
			generation++;
		}

		internal void ApplyLineUpdate(LinesReplacedEventArgs args)
		{
			// NewLines must be non-empty. The update applies only if its first new line sits at
			// its own number in the logical list.
			if (owner.GetLineOrNull(args.NewLines[0].LineNumber) == args.NewLines[0])
			{
				logical.ReplaceSpan(args.NewLines[0].LineNumber, args.OldLineCount, args.NewLines.ArraySelect((CollectionItem line) => line.Highlight));
				generation++;
			}
		}

		internal void RebuildHighlights(VisibleLineList visibleLines)
		{
			// Only non-default statuses are stored, both here and in ResetAll.
			visual.SetFromPairs(from pair in Enumerable.Range(0, visibleLines.Count).Select((int i) => new KeyValuePair<int, LineStatus2>(i, visibleLines[i].Highlight))
				where pair.Value != default(LineStatus2)
				select pair);
			generation++;
		}

		internal void ResetAll()
		{
			logical.SetFromPairs(from pair in Enumerable.Range(0, owner.lines.Count).Select(CreateLogicalEntry)
				where pair.Value != default(LineStatus2)
				select pair);
			generation++;
		}

		public void ApplyLine(CollectionItem line)
		{
			// Called from OnLinesReplaced in augmented mode, where GetIndexIn yields the visible
			// position.
			visual.SetAt(line.GetIndexIn(owner), line.Highlight);
			generation++;
		}

		internal void ApplyRange(int start, int count, LineStatus2[] highlights)
		{
			visual.ReplaceSpan(start, count, highlights);
			generation++;
		}

		private KeyValuePair<int, LineStatus2> CreateLogicalEntry(int index)
		{
			return new KeyValuePair<int, LineStatus2>(index, owner.lines[index].Highlight);
		}
	}

	/// <summary>
	/// Wraps a highlighter keyed by logical line. In augmented mode each line is mapped to its
	/// visible position and adjacent lines of the same kind are merged. Adding visibleGeneration
	/// makes every visible-list rebuild change the generation.
	/// </summary>
	private class EnumHighlightProvider<TEnum> : LogicalModel<TEnum>, IHighlighter<TEnum> where TEnum : struct, Enum
	{
		private LineModel owner;

		private IHighlighter<TEnum> source;

		private System.Collections.Generic.IEqualityComparer<TEnum> comparer = System.Collections.Generic.EqualityComparer<TEnum>.Default;

		public int Generation => (source.Generation + owner.visibleGeneration) ^ (owner.IsAugmented ? 1073741824 : 0);

		public EnumHighlightProvider(LineModel model, IHighlighter<TEnum> highlighter)
		{
			owner = model;
			source = highlighter;
		}

		public System.Collections.Generic.IEnumerable<EnumSpan<TEnum>> GetHighlightBlocks()
		{
			if (!owner.IsAugmented)
			{
				return source.GetHighlightBlocks();
			}
			return GetVisualBlocks();
		}

		/// <summary>
		/// A folded line maps to its block's visual index, so several logical lines can share one
		/// index. Lines outside the list map to -1.
		/// </summary>
		private int GetVisualIndex(int lineNumber)
		{
			CollectionItem m = owner.GetLineOrNull(lineNumber);
			if (m == null)
			{
				return -1;
			}
			CollectionItem m2 = m.Owner;
			if (m2 != null)
			{
				return m2.GetIndex(true);
			}
			return m.GetIndex(true);
		}

		private System.Collections.Generic.IEnumerable<EnumSpan<TEnum>> GetVisualBlocks()
		{
			EnumSpan<TEnum> current = new EnumSpan<TEnum>(default(TEnum), 0, 0);
			foreach (EnumSpan<TEnum> block in source.GetHighlightBlocks())
			{
				for (int i = block.Start; i < block.End; i++)
				{
					int index = GetVisualIndex(i);
					if (current.Length != 0 && current.End == index && comparer.Equals(current.Kind, block.Kind))
					{
						current = new EnumSpan<TEnum>(current.Kind, current.Start, current.Length + 1);
					}
					else
					{
						if (current.Length != 0)
						{
							yield return current;
						}
						current = new EnumSpan<TEnum>(block.Kind, index, 1);
					}
				}
			}
			if (current.Length != 0)
			{
				yield return current;
			}
		}
	}

	/// <summary>
	/// Builds its own highlight list from the IEnumSelector spans on lines and their inserted
	/// lines. It is rebuilt when visibleGeneration changes, and Generation rises when the visible
	/// or style generation has moved.
	/// </summary>
	private class EnumHighlightCache<TEnum> : LogicalModel<TEnum>, IHighlighter<TEnum> where TEnum : struct, Enum
	{
		private LineModel owner;

		private System.Collections.Generic.List<EnumHighlightEntry> entries;

		private int generation;

		private int lastVisibleGeneration;

		private int builtGeneration;

		private int lastStyleGeneration;

		private System.Collections.Generic.EqualityComparer<TEnum> comparer = System.Collections.Generic.EqualityComparer<TEnum>.Default;

		public int Generation
		{
			get
			{
				// Reading Generation updates state: it bumps the local counter once for each
				// observed change.
				if (owner.visibleGeneration != lastVisibleGeneration || owner.styleGeneration != lastStyleGeneration)
				{
					generation++;
					lastVisibleGeneration = owner.visibleGeneration;
					lastStyleGeneration = owner.styleGeneration;
				}
				return generation ^ (owner.IsAugmented ? 1073741824 : 0);
			}
		}

		public EnumHighlightCache(LineModel model)
		{
			owner = model;
		}

		public System.Collections.Generic.IEnumerable<EnumSpan<TEnum>> GetHighlightBlocks()
		{
			Update();
			TEnum? kind = null;
			int start = -1;
			int end = -1;
			// Entries come in logical order with inserted lines before their host line. A line
			// without its own index uses its block's index, and entries behind the current span's
			// start are skipped.
			foreach (EnumHighlightEntry item in entries)
			{
				TEnum value = item.Entry.Value;
				int index = item.Line.GetIndexIn(owner);
				if (index < 0)
				{
					index = item.Line.Owner?.GetIndexIn(owner) ?? (-1);
				}
				if (index < 0 || index < start)
				{
					continue;
				}
				// Extends the span while the kind matches and the index is next. Example: K at 3,
				// K at 4, J at 7 yields (K, 3, 2), then (J, 7, 1) after the loop.
				if (comparer.Equals(value, kind.GetValueOrDefault()) && index == end)
				{
					end = index + 1;
					continue;
				}
				if (!comparer.Equals(kind.GetValueOrDefault(), default(TEnum)) && start >= 0)
				{
					yield return new EnumSpan<TEnum>(kind.Value, start, end - start);
				}
				start = index;
				end = index + 1;
				kind = value;
			}
			// No entries leaves kind null, whose default matches default(TEnum), so nothing is
			// yielded.
			if (!comparer.Equals(kind.GetValueOrDefault(), default(TEnum)))
			{
				yield return new EnumSpan<TEnum>(kind.Value, start, end - start);
			}
		}

		private void Update()
		{
			// The list stays valid until the visible list is rebuilt.
			if (entries != null && builtGeneration == owner.visibleGeneration)
			{
				return;
			}
			entries = new System.Collections.Generic.List<EnumHighlightEntry>();
			foreach (CollectionItem line in owner.lines)
			{
				System.Collections.Generic.IEnumerable<LineElement2> spans = line.GetSpans(false);
				if (spans == null)
				{
					continue;
				}
				// Only the first IEnumSelector on each line counts, and default values are not
				// recorded.
				foreach (ITargetProvider provider in spans.OfType<ITargetProvider>())
				{
					foreach (CollectionItem inserted in provider.Targets.EnsureNotNull().OfType<CollectionItem>())
					{
						IEnumSelector<TEnum> selector = inserted.GetSpans(false)?.OfType<IEnumSelector<TEnum>>().FirstOrDefault();
						if (!comparer.Equals(selector == null ? default(TEnum) : selector.Value, default(TEnum)))
						{
							entries.Add(new EnumHighlightEntry(inserted, selector));
						}
					}
				}
				IEnumSelector<TEnum> own = spans.OfType<IEnumSelector<TEnum>>().FirstOrDefault();
				if (!comparer.Equals(own == null ? default(TEnum) : own.Value, default(TEnum)))
				{
					entries.Add(new EnumHighlightEntry(line, own));
				}
			}
			builtGeneration = owner.visibleGeneration;
		}

		public struct EnumHighlightEntry
		{
			public CollectionItem Line;

			public IEnumSelector<TEnum> Entry;

			public EnumHighlightEntry(CollectionItem line, IEnumSelector<TEnum> entry)
			{
				Line = line;
				Entry = entry;
			}

			public override string ToString()
			{
				return $"[l={Line.LineNumber},v={Line.GetIndex(true)}]: {Entry}";
			}
		}
	}

	/// <summary>
	/// Null means the augmented view must be rebuilt on the next GetVisibleLines.
	/// </summary>
	private VisibleLineList visibleLines;

	/// <summary>
	/// The logical lines, returned as the visible list itself when the model is not augmented.
	/// </summary>
	private readonly IItemCollection lines;

	private readonly ISettingWriter<LineModelLogCategory> logWriter;

	private readonly CursorNavigator cursor;

	private bool forced;

	private bool hasStructuralAugmentations;

	/// <summary>
	/// Set whenever the augmented list is served, so the first non-augmented read afterwards resets
	/// every VisualIndex and Owner.
	/// </summary>
	private bool visualIndicesDirty;

	/// <summary>
	/// Incremented on every rebuild; the enum highlighters compare against it.
	/// </summary>
	private int visibleGeneration;

	private int styleGeneration;

	/// <summary>
	/// Null when the model was created without highlight tracking, so every call through it is
	/// skipped.
	/// </summary>
	private HighlightProvider highlights;

	private IStatusSink activeSelection;

	private PlaceholderLine trailingLine = new PlaceholderLine();

	/// <summary>
	/// Indexed by slot; null entries are free slots that CreateAugmentation reuses.
	/// </summary>
	private System.Collections.Generic.List<AugmentationSet> augmentationSets = new System.Collections.Generic.List<AugmentationSet>();

	public override IScrollable Viewport => cursor;

	public LogicalModel<LineStatus2> Highlights => highlights;

	public event System.EventHandler<ViewChangedEventArgs> Changed;

	public IStatusSink ActiveSelection
	{
		get
		{
			return activeSelection;
		}
		set
		{
			activeSelection = value;
			// Changed is raised even when the value is unchanged.
			RaiseChanged();
		}
	}

	private bool IsAugmented => forced || hasStructuralAugmentations;

	public LineModel(IDocumentLineList lines, ISettingWriter<LineModelLogCategory> logWriter, bool trackHighlights)
	{
		cursor = new CursorNavigator(this);
		this.lines = lines;
		lines.LinesChanged += OnLinesChanged;
		lines.LinesReplaced += OnLinesReplaced;
		this.logWriter = logWriter;
		if (trackHighlights)
		{
			// The logical map is seeded from the current lines. The visual map is filled on the
			// first rebuild.
			highlights = new HighlightProvider(this);
			highlights.ResetAll();
		}
	}

	private void OnLinesChanged(object sender, LinesChangedEventArgs args)
	{
		// A whole-document change drops the visible list. Per-line changes keep it, but clear the
		// element cache of each changed line's block so its tokens are rebuilt.
		if (args.Lines == null)
		{
			visibleLines = null;
		}
		else if (visibleLines != null)
		{
			foreach (CollectionItem line in args.Lines)
			{
				(line.Owner as CollapsibleLine)?.Expand();
			}
		}
		highlights?.ApplyLineChanges(args);
	}

	private void OnLinesReplaced(object sender, LinesReplacedEventArgs args)
	{
		// Captured before NotifyCoordinate and compared afterwards, so the in-place patch is
		// attempted only if expanding regions left the same list in place.
		VisibleLineList list = visibleLines;
		if (args.HasHighlights)
		{
			highlights?.ApplyLineUpdate(args);
		}
		// Unfolds any collapsed region that would hide the start or the new end of the edit.
		NotifyCoordinate(args.Change.Replaced.Range.InclusiveStart);
		NotifyCoordinate(args.Change.NewEnd);
		if (list != null && list == visibleLines && IsAugmented)
		{
			// When one line is replaced by one line and args.WithinLine is set, only the owning block's
			// cache and a single highlight need refreshing.
			if (args.OldLineCount == 1 && args.NewLines.Length == 1 && args.WithinLine)
			{
				CollapsibleLine collapsible = args.NewLines[0].Owner as CollapsibleLine;
				collapsible?.Expand();
				highlights?.ApplyLine(collapsible ?? args.NewLines[0]);
				return;
			}
			// The old lines must each be shown on their own, in range, identical at their visible
			// positions, and consecutive. Example: old lines at 5 and 6 are replaced starting at
			// 5, and every entry from 5 to the end is renumbered. Any mismatch falls through to
			// dropping the list.
			if (args.OldLines.Length != 0)
			{
				bool flag = false;
				int num = args.OldLines[0].GetIndexIn(this);
				int num2 = num;
				foreach (CollectionItem obj in args.OldLines)
				{
					int num3 = obj.GetIndexIn(this);
					if (obj.Owner != null || num3 < 0 || num3 >= list.Count || list[num3] != obj || num3 != num2++)
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					list.ReplaceRange(num, args.OldLines.Length, args.NewLines);
					highlights?.ApplyRange(num, args.OldLines.Length, args.NewLines.ArraySelect((CollectionItem line) => line.Highlight));
					for (int j = num; j < list.Count; j++)
					{
						list[j].VisualIndex = j;
					}
					return;
				}
			}
		}
		visibleLines = null;
	}

	public override System.Collections.Generic.IEnumerable<IInstructionNode> EnumerateLines(IInstructionNode start, int offset, int step, bool clampToEnds)
	{
		cursor.Resolve();
		IItemCollection visible = GetVisibleLines();
		CollectionItem line = start as CollectionItem;
		// A null start begins at the first line going forward and the last going backward.
		// Example: start at index 4, offset 1, step 2 yields 5, 7, 9 and so on.
		int index = line != null ? line.GetIndexIn(this) : (step > 0 ? 0 : visible.Count - 1);
		index += offset;
		if (step > 0)
		{
			// With clampToEnds, a start past the end yields just the last line instead of nothing.
			if (index >= visible.Count && clampToEnds && visible.Count > 0)
			{
				yield return visible.LastOrDefault();
				yield break;
			}
			for (int i = index; i < visible.Count; i += step)
			{
				yield return visible[i];
			}
		}
		else
		{
			if (index < 0 && clampToEnds && visible.Count > 0)
			{
				yield return visible[0];
				yield break;
			}
			for (int i = index; i >= 0; i += step)
			{
				yield return visible[i];
			}
		}
	}

	public static System.Collections.Generic.IEnumerable<LineElement> EnumerateParents(IInstructionNode line, LineElement start, int offset, int step)
	{
		if (!(line is CollectionItem item))
		{
			yield break;
		}
		System.Collections.Generic.IList<TokenMark> list = item.GetElements();
		TokenMark from = start as TokenMark;
		// The same walk as EnumerateLines, over one line's token list.
		int index = from != null ? list.IndexOf(from) : (step > 0 ? 0 : list.Count - 1);
		index += offset;
		if (step > 0)
		{
			for (int i = index; i < list.Count; i += step)
			{
				yield return list[i];
			}
		}
		else
		{
			for (int i = index; i >= 0; i += step)
			{
				yield return list[i];
			}
		}
	}

	public override System.Collections.Generic.IEnumerable<LineElement> RenderLine(IInstructionNode line, LineElement start, int offset, int step)
	{
		return EnumerateParents(line, start, offset, step);
	}

	public override int? CompareLocations(CharPosition first, CharPosition second)
	{
		// Called for its side effect of assigning current visual indices before they are compared.
		GetVisibleLines();
		CollectionItem firstLine = first.Line as CollectionItem;
		CollectionItem secondLine = second.Line as CollectionItem;
		if (firstLine == null || secondLine == null)
		{
			return null;
		}
		// Different lines compare by index difference, so the sign alone gives the order. A null
		// result means a line is not a CollectionItem.
		if (firstLine.GetIndexIn(this) != secondLine.GetIndexIn(this))
		{
			return firstLine.GetIndexIn(this) - secondLine.GetIndexIn(this);
		}
		if (first.Element == null && second.Element == null)
		{
			return first.Offset - second.Offset;
		}
		return CompareTokens(first, second, firstLine, secondLine);
	}

	/// <summary>
	/// A position at offset 0 of a token is moved to the end of the previous token so that boundary
	/// positions compare equal. Example: with A of length 3 followed by B, (B, 0) becomes (A, 3). A
	/// missing element means the line's first ColumnNode.
	/// </summary>
	public static int? CompareTokens(CharPosition first, CharPosition second, CollectionItem firstLine, CollectionItem secondLine)
	{
		System.Collections.Generic.IList<TokenMark> firstElements = firstLine.GetElements();
		System.Collections.Generic.IList<TokenMark> secondElements = secondLine.GetElements();
		ColumnNode firstNode = first.Element as ColumnNode ?? firstElements.FirstOrDefault() as ColumnNode;
		ColumnNode secondNode = second.Element as ColumnNode ?? secondElements.FirstOrDefault() as ColumnNode;
		if (firstNode == null || secondNode == null)
		{
			return null;
		}
		int firstIndex = firstElements.IndexOf(firstNode);
		int secondIndex = secondElements.IndexOf(secondNode);
		int firstOffset = first.Offset;
		int secondOffset = second.Offset;
		while (firstIndex > 0 && firstOffset == 0)
		{
			firstOffset = firstElements[--firstIndex].Length;
		}
		while (secondIndex > 0 && secondOffset == 0)
		{
			secondOffset = secondElements[--secondIndex].Length;
		}
		if (firstIndex != secondIndex)
		{
			return firstIndex - secondIndex;
		}
		return firstOffset - secondOffset;
	}

	/// <summary>
	/// Records the column to aim for: the exact column inside text elements, otherwise the
	/// element's start or end column depending on whether the offset is past 0. A missing element
	/// gives column 0.
	/// </summary>
	public ILocator CreateResolver(CharPosition position)
	{
		System.Collections.Generic.IList<TokenMark> elements = (position.Line as CollectionItem)?.GetElements();
		ColumnNode node = position.Element as ColumnNode ?? elements?.FirstOrDefault() as ColumnNode;
		if (node == null)
		{
			return new PositionResolver(0);
		}
		if (node is TextElement)
		{
			return new PositionResolver(node.StartColumn + position.Offset);
		}
		return new PositionResolver(position.Offset > 0 ? node.EndColumn : node.StartColumn);
	}

	public SourceCoordinates GetSourceCoordinates(CharPosition position)
	{
		// Elements owned by an IInsertedLine have no source position.
		if ((position.Element as ColumnNode)?.Site.Owner is IInsertedLine)
		{
			return SourceCoordinates.Invalid;
		}
		// Positions on hidden or collapsed lines have no source coordinates.
		if (position.Line != null && (position.Line.Flags & (TextFragmentFlags.Hidden | TextFragmentFlags.Collapsed)) != 0)
		{
			return SourceCoordinates.Invalid;
		}
		if (position.Element == null && position.Line is CollectionItem line)
		{
			return new SourceCoordinates(line.LineNumber, 0);
		}
		if (position.Element is ILocatableElement located)
		{
			return located.ToSourceCoordinates(position.Offset);
		}
		// For an IBoundaryMarker, walks from its neighbour in the marker's direction to the first element
		// that can be located.
		if (position.Element is IBoundaryMarker marker && position.Line != null)
		{
			int step = marker.Side == LineElement.a.a ? 1 : -1;
			foreach (LineElement candidate in RenderLine(position.Line, position.Element, step, step))
			{
				if (!(candidate is IBoundaryMarker) && candidate is ILocatableElement candidateLocated)
				{
					return candidateLocated.ToSourceCoordinates(position.Offset);
				}
			}
			return SourceCoordinates.Invalid;
		}
		return SourceCoordinates.Invalid;
	}

	public CharPosition GetPosition(SourceCoordinates coordinates)
	{
		// Ensures Owner is current, so lines folded into a block resolve against the block's
		// tokens in GetTokenAt.
		GetVisibleLines();
		if (coordinates.Line >= 0 && coordinates.Line < lines.Count)
		{
			return lines[coordinates.Line]?.GetTokenAt(coordinates.CharOffset, OffsetSide.End) ?? default(CharPosition);
		}
		return default(CharPosition);
	}

	private CollectionItem GetLineOrNull(int index)
	{
		if (index >= 0 && index < lines.Count)
		{
			return lines[index];
		}
		return null;
	}

	/// <summary>
	/// Orders by the start anchors first, then by the end anchors.
	/// </summary>
	public static int CompareRanges(TrackableBase first, TrackableBase second)
	{
		SourceCoordinates start = first.StartAnchor.Coordinates;
		int result = start.CompareTo(second.StartAnchor.Coordinates);
		if (result != 0)
		{
			return result;
		}
		start = first.EndAnchor.Coordinates;
		return start.CompareTo(second.EndAnchor.Coordinates);
	}

	public void SetForced(bool value)
	{
		// Runs before the flag changes so the cursor records its first line in the index space
		// still in use.
		cursor.Refresh();
		forced = value;
		visibleLines = null;
		RaiseChanged();
	}

	private void RaiseChanged()
	{
		Changed?.Invoke(this, new ViewChangedEventArgs(ViewChangeKind.e));
	}

	internal void Invalidate()
	{
		visibleLines = null;
		RaiseChanged();
	}

	private IItemCollection GetVisibleLines()
	{
		if (!IsAugmented)
		{
			if (visualIndicesDirty)
			{
				for (int count = lines.Count, i = 0; i < count; i++)
				{
					lines[i].VisualIndex = i;
					lines[i].Owner = null;
				}
				visualIndicesDirty = false;
			}
			return lines;
		}
		visualIndicesDirty = true;
		if (visibleLines == null)
		{
			CollapsedBlock block = null;
			VisibleLineList result = new VisibleLineList();
			foreach (CollectionItem line in lines)
			{
				AnnotationEntry pendingStart = null;
				foreach (AnnotationEntry entry in (line as EditorLine)?.GetTokens() ?? new AnnotationEntry[0])
				{
					if (entry.Value is ICollapsibleRegion region)
					{
						if (region.IsCollapsed)
						{
							// Opens a fold at a region's start only when no fold is already open.
							// Regions with no end line, or ending on the same line, stay visible.
							if (entry.EventType == ItemKind.Primary && block?.Target == null)
							{
								EditorLine endLine = ((TrackableBase)region).EndAnchor?.Line;
								if (endLine == null || endLine == line)
								{
									continue;
								}
								if (block == null)
								{
									block = StartCollapsedBlock(result, line);
								}
								block.Target = region;
								// The slice runs from the previous boundary on this line, or from
								// its start, up to the region's start.
								block.AddChild(line, pendingStart, ((TrackableBase)region).StartAnchor);
								pendingStart = null;
								block.AddElement(region.Placeholder, null);
								continue;
							}
							// The open region's end closes the fold, and the rest of this line
							// becomes the next slice.
							if (entry.EventType == ItemKind.Secondary && ReferenceEquals(entry.Value, block?.Target))
							{
								block.Target = null;
								pendingStart = ((TrackableBase)region).EndAnchor;
							}
						}
					}
					else if (entry.Value is IInlineReplacement inlay && block?.Target == null)
					{
						if (block == null)
						{
							block = StartCollapsedBlock(result, line);
						}
						block.AddChild(line, pendingStart, entry);
						foreach (TokenMark element in inlay.GetElements().EnsureNotNull())
						{
							block.AddElement(element, inlay.Readiness);
						}
						pendingStart = entry;
					}
				}
				// Adds the line's trailing slice after the last boundary when no fold is still
				// open.
				if (pendingStart != null && block != null && block.Target == null)
				{
					block.AddChild(line, pendingStart, null);
				}
				// A line touched by a block becomes a member. The block closes unless a fold
				// continues onto the next line.
				if (block != null)
				{
					line.VisualIndex = -1;
					line.Owner = block;
					block.AddLine(line);
					if (block.Target == null)
					{
						block = null;
					}
				}
				else
				{
					// Inserted lines of a plain line come right before it.
					AddInsertedLines(result, line);
					line.VisualIndex = result.Count;
					line.Owner = null;
					result.Add(line);
				}
			}
			// Lines inserted past the end of the document go last.
			AddInsertedLines(result, trailingLine);
			// Highlights are rebuilt before the list is published, and the generation bump lets
			// the enum highlighters see the new layout.
			highlights?.RebuildHighlights(result);
			visibleLines = result;
			visibleGeneration++;
			logWriter?.Write(LineModelLogCategory.f, string.Format("Rebuilt {0} visible lines based on {1} logical lines (generation {2}).", result.Count, lines.Count, visibleGeneration));
		}
		return visibleLines;
	}

	private CollapsedBlock StartCollapsedBlock(VisibleLineList list, CollectionItem line)
	{
		// Inserted lines of the block's first line are placed before the block.
		AddInsertedLines(list, line);
		CollapsedBlock block = new CollapsedBlock();
		block.VisualIndex = list.Count;
		list.Add(block);
		return block;
	}

	private void AddInsertedLines(VisibleLineList list, CollectionItem line)
	{
		System.Collections.Generic.IEnumerable<LineElement2> spans = line.GetSpans(false);
		if (spans == null)
		{
			return;
		}
		foreach (ITargetProvider provider in spans.OfType<ITargetProvider>())
		{
			foreach (CollectionItem inserted in provider.Targets.EnsureNotNull().OfType<CollectionItem>())
			{
				// Each inserted line gets the next visible position.
				inserted.VisualIndex = list.Count;
				list.Add(inserted);
			}
		}
	}

	public void NotifyCoordinate(SourceCoordinates coordinates)
	{
		// Acts only on coordinates folded away in a block outside its visible slices.
		if (!IsHiddenCoordinate(coordinates))
		{
			return;
		}
		foreach (ICollapsibleRegion region in GetEnclosingRegions(coordinates).EnsureNotNull())
		{
			// Expands every collapsed region that encloses the coordinate.
			region.SetIsCollapsedWithNotification(false, new NullSink());
		}
	}

	private bool IsHiddenCoordinate(SourceCoordinates coordinates)
	{
		// Only meaningful in augmented mode. Lines not folded into a block are never hidden.
		if (IsAugmented && coordinates.Line >= 0 && coordinates.Line < lines.Count)
		{
			CollectionItem line = lines[coordinates.Line];
			if (line?.Owner is CollapsibleLine owner)
			{
				return !owner.ContainsCoordinate(line, coordinates);
			}
		}
		return false;
	}

	/// <summary>
	/// Walks lines from the top, keeping a stack of open collapsed regions that is pushed on
	/// Primary entries and popped on Secondary ones, and stops once it reaches the coordinate.
	/// Returns null when no line has the coordinate's line number.
	/// </summary>
	private System.Collections.Generic.List<ICollapsibleRegion> GetEnclosingRegions(SourceCoordinates coordinates)
	{
		System.Collections.Generic.List<ICollapsibleRegion> result = new System.Collections.Generic.List<ICollapsibleRegion>();
		foreach (CollectionItem line in lines)
		{
			System.Collections.Generic.IEnumerable<AnnotationEntry> entries = (line as EditorLine)?.GetTokens()?.Where((AnnotationEntry entry) => entry.Value is ICollapsibleRegion);
			bool isTargetLine = line.LineNumber == coordinates.Line;
			if (entries != null)
			{
				foreach (AnnotationEntry entry in entries)
				{
					ICollapsibleRegion region = entry.Value as ICollapsibleRegion;
					if (region == null || !region.IsCollapsed)
					{
						continue;
					}
					// On the target line, regions whose entry sits at or after the offset do not
					// enclose it.
					if (isTargetLine && entry.Coordinates.CharOffset >= coordinates.CharOffset)
					{
						return result;
					}
					if (entry.EventType == ItemKind.Primary)
					{
						result.Add(region);
					}
					else if (entry.EventType == ItemKind.Secondary)
					{
						// A region closing out of order is removed wherever it is in the stack.
						if (result.LastOrDefault() == region)
						{
							result.RemoveAt(result.Count - 1);
						}
						else
						{
							result.Remove(region);
						}
					}
				}
			}
			if (isTargetLine)
			{
				return result;
			}
		}
		return null;
	}

	public PromptDocumentHandle CreateAugmentation(DocumentRenderer renderer)
	{
		// Reuses the first free slot, or appends a new one.
		int? free = augmentationSets.IndexOf((AugmentationSet set) => set == null);
		int slot = free ?? augmentationSets.Count;
		AugmentationSet result = new AugmentationSet(this, slot, renderer);
		if (slot == augmentationSets.Count)
		{
			augmentationSets.Add(result);
		}
		else
		{
			augmentationSets[slot] = result;
		}
		return result;
	}

	public void Highlight(System.Collections.Generic.IEnumerable<CollectionItem> changedLines)
	{
		highlights?.OnLinesAdded(changedLines);
	}

	internal static void CompleteAugmentation(PromptDocumentHandle augmentation)
	{
		(augmentation as AugmentationSet ?? throw new Exception("Unsupported augmentation set")).Finish();
	}

	public LogicalModel<TEnum> CreateColorMap<TEnum>(IHighlighter<TEnum> highlighter) where TEnum : struct, Enum
	{
		// A null highlighter gives a null map.
		if (highlighter == null)
		{
			return null;
		}
		return new EnumHighlightProvider<TEnum>(this, highlighter);
	}

	internal LogicalModel<TEnum> CreateEnumHighlightCache<TEnum>() where TEnum : struct, Enum
	{
		return new EnumHighlightCache<TEnum>(this);
	}
}
