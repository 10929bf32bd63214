/*
 * Keeps, for each line of a TextDocument, a list of spans produced by a caller-supplied
 * LineScanner, and pairs opening and closing marker spans across lines. A scanner state is passed
 * from each line to the next, and each Line records the state it started with. After an edit,
 * Reparse can therefore stop once a line's recorded start state equals the newly computed one.
 * Pairing runs in two stages: a stack walk over the edited range (MatchRange), then a directional
 * search (FindPair) for whatever stayed unpaired. Markers that still find no partner are kept in
 * m_pending and retried on the next edit.
 */
using System;
using System.Collections.Generic;

using TextPosition = TextDocument.TextPosition;

public class SpanTracker
{
    private TextDocument m_document;
    /// <summary>
    /// Pass counter increased by each ResolvePairs; a span whose Stamp equals it has already been
    /// searched from in the current pass.
    /// </summary>
    private int m_stamp;
    /// <summary>
    /// One Line per document line, indexed by line number; ApplyLineChange keeps each entry's
    /// LineNumber equal to its index.
    /// </summary>
    private List<Line> m_lines = new List<Line>();
    /// <summary>
    /// Marker spans left without a partner after the last pairing pass; ResolvePairs empties it,
    /// retries each span and refills it with the ones that fail again.
    /// </summary>
    private SpanSet m_pending = new SpanSet();

    public SpanTracker(TextDocument document, LineScanner scanner)
    {
        SetDocument(document, scanner);
    }

    public TextDocument Document
    {
        get { return m_document; }
    }

    /// <summary>
    /// Leaves the document null, so ParseAll returns with no lines until SetDocument supplies one.
    /// </summary>
    public SpanTracker()
    {
    }

    /// <summary>
    /// The new Line's revision is the incoming state, and the scanner updates state for the next
    /// line through the out parameter. With no scanner, or when it returns false, a non-empty line
    /// gets one plain span over all its text, at the level held in state after the call; an empty
    /// line gets no spans.
    /// </summary>
    private Line CreateLine(int lineNumber, LineScanner scanner, string text, ref int state)
    {
        Line line = new Line(lineNumber, state);
        if (scanner == null || !scanner(state, text, line, out state))
        {
            if (text.Length > 0)
                line.AddSpan(state, 0, text.Length);
        }
        return line;
    }

    /// <summary>
    /// Rebuilds every line from scratch with state starting at 0, then pairs markers over the whole
    /// document and discards the unmatched ones instead of keeping them pending.
    /// </summary>
    public void ParseAll(LineScanner scanner)
    {
        m_lines.Clear();
        m_pending = new SpanSet();
        if (m_document == null)
            return;

        int state = 0;
        int lineNumber = 0;
        foreach (string text in m_document)
            m_lines.Add(CreateLine(lineNumber++, scanner, text, ref state));
        MatchAll(null);
    }

    private int Reparse(int firstLine, int lastLine, LineScanner scanner, SpanSet pending)
    {
        if (firstLine >= m_lines.Count)
            return 0;

        int state = m_lines[firstLine].revision;
        int line = firstLine;
        for (; line < m_document.Index; line++)
        {
            if (line > lastLine && state == m_lines[line].revision)
                break;
            // Invalidating the old line first sends the partners of its paired spans to pending so
            // they get paired again.
            if (m_lines[line] != null)
                m_lines[line].Invalidate(pending);
            m_lines[line] = CreateLine(line, scanner, m_document.GetLineText(line), ref state);
        }
        // Stack-matches only firstLine..lastLine, then retries everything pending.
        ResolvePairs(firstLine, lastLine, pending);
        return line - firstLine;
    }

    /// <summary>
    /// Reparses one line plus however many following lines its new end state affects, and returns
    /// that count.
    /// </summary>
    public int ParseLine(int line, LineScanner scanner)
    {
        return Reparse(line, line, scanner, m_pending);
    }

    /// <summary>
    /// Brings m_lines in step with an edit that replaced oldCount lines at firstLine with newCount
    /// lines, then reparses. Removed Line objects are invalidated before removal so that their
    /// partners go to pending. Example: oldCount 3 and newCount 1 remove the entries at firstLine
    /// and firstLine + 1, and the third old line moves up to firstLine.
    /// </summary>
    public void ApplyLineChange(int firstLine, int oldCount, int newCount, LineScanner scanner)
    {
        if (oldCount > newCount)
        {
            for (int i = 0; i < oldCount - newCount; i++)
                m_lines[firstLine + i].Invalidate(m_pending);
            m_lines.RemoveRange(firstLine, oldCount - newCount);
        }
        else if (oldCount < newCount)
        {
            int added = newCount - oldCount;
            // Placeholders start with revision 0, so after an insertion the reparse begins at
            // firstLine with state 0.
            m_lines.InsertRange(firstLine, new Line[added]);
            for (int i = firstLine; i < firstLine + added; i++)
                m_lines[i] = new Line(i, 0);
        }

        // Renumbering moves every span on these lines as well, since Span.LineNumber reads through
        // its Line.
        for (int i = firstLine; i < m_lines.Count; i++)
            m_lines[i].LineNumber = i;

        // The end passed is the index right after the last new line.
        Reparse(firstLine, firstLine + newCount, scanner, m_pending);
    }

    public List<Span> GetSpans(int line)
    {
        return m_lines[line].Spans;
    }

    public int LineCount
    {
        get { return m_lines.Count; }
    }

    /// <summary>
    /// A span whose inclusive Start..End range holds the column wins first; otherwise mode picks a
    /// fallback. Nearest and Preceding take the span that ends at or before the column and whose
    /// next span, if any, starts at or after it; Starting takes the first span starting at or after
    /// the column. Example: spans [0,3] and [5,8] at column 4 give 0 for Preceding and 1 for
    /// Starting.
    /// </summary>
    public int FindSpanIndex(List<Span> spans, int column, SearchMode mode)
    {
        for (int i = 0; i < spans.Count; i++)
        {
            if (spans[i].Start <= column && spans[i].End >= column)
                return i;
        }

        for (int i = 0; i < spans.Count; i++)
        {
            switch (mode)
            {
                case SearchMode.Nearest:
                case SearchMode.Preceding:
                    if (spans[i].End <= column && (i == spans.Count - 1 || spans[i + 1].Start >= column))
                        return i;
                    break;
                case SearchMode.Starting:
                    if (spans[i].Start >= column)
                        return i;
                    break;
                case SearchMode.Containing:
                    if (spans[i].Start < column && spans[i].End >= column)
                        return i;
                    break;
            }
        }

        // Reached when no gap matched, for instance a column before the first span; Preceding then
        // still returns the last span, and every other case returns -1.
        if (mode == SearchMode.Preceding && spans.Count != 0)
            return spans.Count - 1;
        return -1;
    }

    /// <summary>
    /// Null for a line outside the tracked range or when FindSpanIndex finds nothing.
    /// </summary>
    public Span FindSpanAt(int line, int column, SearchMode mode)
    {
        if (line < 0 || line >= m_lines.Count)
            return null;

        Line lineObj = m_lines[line];
        int index = FindSpanIndex(lineObj.Spans, column, mode);
        if (index != -1)
            return lineObj.Spans[index];
        return null;
    }

    public Span FindSpan(int line, int column)
    {
        return FindSpanAt(line, column, SearchMode.Preceding);
    }

    private void MatchAll(SpanSet unmatched)
    {
        MatchRange(unmatched, 0, m_lines.Count - 1);
    }

    /// <summary>
    /// Clears the pairs of every span in the range, then walks marker spans in order with a stack.
    /// Openings are pushed, and a closing pairs with the popped top when their MarkerIds agree. A
    /// closing met with an empty stack or a differing top goes to unmatched, as do the openings
    /// still on the stack at the end. With unmatched null, those spans are simply left without a
    /// pair; plain spans are ignored.
    /// </summary>
    private void MatchRange(SpanSet unmatched, int firstLine, int lastLine)
    {
        Stack<Span> openSpans = new Stack<Span>();
        for (int line = firstLine; line <= lastLine; line++)
        {
            foreach (Span span in m_lines[line].Spans)
                span.Unpair();
        }

        for (int line = firstLine; line <= lastLine; line++)
        {
            foreach (Span span in m_lines[line].Spans)
            {
                if (span.Kind != Span.SpanKind.Marker)
                    continue;

                if (span.IsOpening)
                {
                    openSpans.Push(span);
                }
                else if (openSpans.Count == 0)
                {
                    if (unmatched != null)
                        unmatched.Add(span);
                }
                else
                {
                    Span opening = openSpans.Pop();
                    if (opening.MarkerId != span.MarkerId)
                    {
                        if (unmatched != null)
                            unmatched.Add(span);
                    }
                    else
                    {
                        span.PairWith(opening);
                    }
                }
            }
        }

        if (unmatched != null)
        {
            while (openSpans.Count > 0)
                unmatched.Add(openSpans.Pop());
        }
    }

    /// <summary>
    /// Searches forward from an opening or backward from a closing, across line boundaries, for the
    /// nearest marker of the other direction with the same MarkerId. A marker of the same direction
    /// is treated as nested: its own pair is found, recursively if needed, and the search jumps
    /// past that pair. If the nested marker cannot be paired, this span cannot be either.
    /// Other-direction markers with a different MarkerId are stepped over, and reaching either end
    /// of the document returns false.
    /// </summary>
    private bool FindPair(Span span, Queue<Span> queue)
    {
        // The stamp stops a span from being searched twice in one pass, which ends any endless
        // recursion between nested markers.
        if (span.Stamp == m_stamp)
            return false;
        span.Stamp = m_stamp;

        int step = span.IsOpening ? 1 : -1;
        int lineIndex = span.LineNumber;
        int index = span.SpanIndex + step;
        while (true)
        {
            Line line = m_lines[lineIndex];
            // Past the end of a line, go to the first span of the next line; an empty line fails
            // this same check and is passed over.
            if (index >= line.Spans.Count)
            {
                index = 0;
                if (++lineIndex < m_lines.Count)
                    continue;
                return false;
            }

            // Before the start of a line, go to the last span of the previous line; an empty line
            // yields -1 and is passed over on the next turn.
            if (index < 0)
            {
                if (--lineIndex < 0)
                    return false;
                index = m_lines[lineIndex].Spans.Count - 1;
                continue;
            }

            Span candidate = line.Spans[index];
            if (candidate.Kind == Span.SpanKind.Marker)
            {
                if (candidate.IsOpening == span.IsOpening)
                {
                    if (candidate.Pair == null && !FindPair(candidate, queue))
                        return false;
                    lineIndex = candidate.Pair.LineNumber;
                    index = candidate.Pair.SpanIndex + (candidate.IsOpening ? 1 : -1);
                    continue;
                }
                if (candidate.MarkerId == span.MarkerId && candidate.IsOpening != span.IsOpening)
                {
                    // The candidate's old partner is queued so that it looks for a new pair in
                    // this same pass.
                    candidate.Detach(queue);
                    span.PairWith(candidate);
                    return true;
                }
            }
            index += step;
        }
    }

    /// <summary>
    /// Stack-matches the edited range, merges in every pending span, then gives each unmatched
    /// marker a directional search under a new stamp. Spans that Detach pushes onto the queue
    /// during these searches are handled in the same loop. Whatever still has no pair ends up in
    /// pending for the next call.
    /// </summary>
    private void ResolvePairs(int firstLine, int lastLine, SpanSet pending)
    {
        SpanSet unmatched = new SpanSet();
        MatchRange(unmatched, firstLine, lastLine);
        while (pending.Count > 0)
            unmatched.Add(pending.TakeOne());
        m_stamp++;

        Queue<Span> queue = unmatched.ToQueue();
        while (queue.Count > 0)
        {
            Span span = queue.Dequeue();
            // Spans on invalidated lines (LineNumber -1) are skipped. A span left without a pair
            // goes to pending.
            if (span.Pair == null && span.LineNumber != -1 && !FindPair(span, queue))
            {
                pending.Add(span);
                continue;
            }
        }
    }

    /// <summary>
    /// Replaces the document and rebuilds all lines and pairs; pending spans from the old document
    /// are dropped.
    /// </summary>
    public void SetDocument(TextDocument document, LineScanner scanner)
    {
        m_pending.Clear();
        m_document = document;
        ParseAll(scanner);
        MatchAll(null);
    }

    /// <summary>
    /// Unordered set of spans held as dictionary keys; adding a span twice keeps a single entry.
    /// </summary>
    public class SpanSet
    {
        private Dictionary<Span, bool> m_items = new Dictionary<Span, bool>();

        public SpanSet()
        {
        }

        public void Add(Span span)
        {
            m_items[span] = true;
        }

        /// <summary>
        /// Removes and returns whichever key the enumeration yields first, so the order is not
        /// defined; callers only take while Count is above zero.
        /// </summary>
        public Span TakeOne()
        {
            IEnumerator<Span> enumerator = m_items.Keys.GetEnumerator();
            enumerator.MoveNext();
            Span span = enumerator.Current;
            m_items.Remove(span);
            return span;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        internal void Clear()
        {
            m_items.Clear();
        }

        /// <summary>
        /// Copies the current members into a new queue, so later changes to the set do not affect
        /// it.
        /// </summary>
        public Queue<Span> ToQueue()
        {
            return new Queue<Span>(m_items.Keys);
        }
    }

    /// <summary>
    /// Read-only description of a fold marker that marker spans carry; priority is 1 on every
    /// instance.
    /// </summary>
    public class FoldMarker
    {
        public readonly MarkerSide startSide;
        public readonly MarkerSide endSide;
        public readonly bool isInclusive;
        public readonly bool isVisible;
        public readonly MarkerKind kind;
        public readonly string placeholderText;
        public readonly int priority = 1;

        public FoldMarker(MarkerSide startSide, MarkerSide endSide, bool isInclusive, MarkerKind kind, string placeholderText, bool isVisible)
        {
            this.startSide = startSide;
            this.endSide = endSide;
            this.isInclusive = isInclusive;
            this.kind = kind;
            this.placeholderText = placeholderText;
            this.isVisible = isVisible;
        }

        public static FoldMarker Ellipsis = new FoldMarker(MarkerSide.Both, MarkerSide.Both, false, MarkerKind.Dotted, "...", true);
        public static FoldMarker Collapsed = new FoldMarker(MarkerSide.Start2, MarkerSide.Start2, false, MarkerKind.Shown, null, false);

        public enum MarkerSide : int
        {
            Start2 = 0,
            End = 1,
            Both = 2,
        }

        public enum MarkerKind : int
        {
            Hidden2 = 0,
            Shown = 1,
            Dotted = 2,
            Solid = 3,
        }
    }

    /// <summary>
    /// One document line's spans, filled in by the scanner through ILineSink. revision is the
    /// scanner state the line was parsed from, which Reparse compares to decide where to stop. A
    /// LineNumber of -1 marks a line that has been invalidated.
    /// </summary>
    internal class Line : ILineSink
    {
        public int LineNumber;
        public readonly int revision;
        /// <summary>
        /// Once Close has run, AddSpan and AddMarkerSpan ignore further calls.
        /// </summary>
        private bool m_open = true;
        private List<Span> m_spans = new List<Span>();

        public Line(int lineNumber, int revision)
        {
            LineNumber = lineNumber;
            this.revision = revision;
        }

        public void Close()
        {
            m_open = false;
        }

        /// <summary>
        /// Zero-length plain spans are accepted and start after end throws; SpanIndex records the
        /// span's position in this line's list.
        /// </summary>
        public void AddSpan(int level, int start, int end)
        {
            if (!m_open)
                return;
            if (start > end)
                throw new ArgumentException();
            m_spans.Add(new Span(this, level, start, end, m_spans.Count));
        }

        /// <summary>
        /// Marker spans must cover at least one character, so start equal to end throws.
        /// </summary>
        public void AddMarkerSpan(int level, int start, int end, int markerId, bool isOpening, FoldMarker marker)
        {
            if (!m_open)
                return;
            if (start >= end)
                throw new ArgumentException();
            m_spans.Add(new Span(this, level, start, end, markerId, isOpening, m_spans.Count, marker));
        }

        public List<Span> Spans
        {
            get { return m_spans; }
        }

        /// <summary>
        /// Marks the line dead, hands each paired span's partner to pending and closes every span,
        /// so any span still referenced elsewhere reports IsClosed.
        /// </summary>
        public void Invalidate(SpanSet pending)
        {
            LineNumber = -1;
            foreach (Span span in m_spans)
            {
                span.Detach(pending);
                span.Close();
            }
        }

        int ILineSink.Index2
        {
            get { return LineNumber; }
        }
    }

    /// <summary>
    /// A column range on one line, either plain or a marker carrying a MarkerId and a direction.
    /// Its line number is read through its Line, so renumbering a Line moves all of its spans at
    /// once.
    /// </summary>
    public class Span
    {
        internal readonly Line Line;
        private bool m_closed;
        public SpanKind Kind;
        public int level;
        public const int DefaultLevel = 0;
        public bool IsOpening;
        private Span m_pair;
        public readonly int SpanIndex;
        public readonly FoldMarker Marker;
        public int Start;
        public int End;
        /// <summary>
        /// The last ResolvePairs pass in which FindPair searched from this span.
        /// </summary>
        public int Stamp;

        public bool IsClosed
        {
            get { return m_closed; }
        }

        public int MarkerId = -1;

        internal Span(Line line, int level, int start, int end, int spanIndex)
        {
            Line = line;
            Kind = SpanKind.Plain;
            this.level = level;
            Start = start;
            End = end;
            SpanIndex = spanIndex;
        }

        internal Span(Line line, int level, int start, int end, int markerId, bool isOpening, int spanIndex, FoldMarker marker)
            : this(line, level, start, end, spanIndex)
        {
            Kind = SpanKind.Marker;
            MarkerId = markerId;
            IsOpening = isOpening;
            Marker = marker;
        }

        public override string ToString()
        {
            return string.Format("Line {3}, {0} - {1}, length {2}", Start, End, End - Start, LineNumber);
        }

        public int LineNumber
        {
            get { return Line.LineNumber; }
        }

        public TextPosition StartPosition
        {
            get { return new TextPosition(Start, LineNumber); }
        }

        public TextPosition EndPosition
        {
            get { return new TextPosition(End, LineNumber); }
        }

        public Span Pair
        {
            get { return m_pair; }
        }

        /// <summary>
        /// Clears the back-reference of this span's previous partner, then links the two spans both
        /// ways; the other span's previous partner is left as it was.
        /// </summary>
        internal void PairWith(Span other)
        {
            if (m_pair != null)
                m_pair.m_pair = null;
            m_pair = other;
            other.m_pair = this;
        }

        /// <summary>
        /// Clears only this side; the partner's reference stays until that span is unpaired too.
        /// </summary>
        internal void Unpair()
        {
            m_pair = null;
        }

        /// <summary>
        /// Breaks the pairing on both sides and, when the partner's line is still live, hands the
        /// partner to target so it gets paired again: it is added to a SpanSet or enqueued on a
        /// Queue&lt;Span&gt;. Any other target type throws InvalidOperationException, but only when
        /// there is a live partner to hand over.
        /// </summary>
        internal void Detach(object target)
        {
            if (m_pair != null)
            {
                if (m_pair.Line.LineNumber != -1)
                {
                    if (target is SpanSet)
                        ((SpanSet)target).Add(m_pair);
                    else if (target is Queue<Span>)
                        ((Queue<Span>)target).Enqueue(m_pair);
                    else
                        throw new InvalidOperationException();
                }
                m_pair.m_pair = null;
            }
            m_pair = null;
        }

        internal void Close()
        {
            m_closed = true;
        }

        public enum SpanKind : int
        {
            Plain = 0,
            Marker = 1,
        }
    }

    /// <summary>
    /// What a LineScanner writes into; Line is the implementation used here, and Index2 reports its
    /// line number.
    /// </summary>
    public interface ILineSink
    {
        void AddSpan(int level, int start, int end);
        void AddMarkerSpan(int level, int start, int end, int markerId, bool isOpening, FoldMarker marker);
        int Index2 { get; }
    }

    /// <summary>
    /// Scans one line, given the state left by the previous line, writes spans to sink and returns
    /// the state for the next line through newState.
    /// </summary>
    public delegate bool LineScanner(int state, string text, ILineSink sink, out int newState);

    /// <summary>
    /// The fallback rule FindSpanIndex applies when no span contains the column.
    /// </summary>
    public enum SearchMode : int
    {
        Nearest = 0,
        Starting = 1,
        Containing = 2,
        Preceding = 3,
    }
}
