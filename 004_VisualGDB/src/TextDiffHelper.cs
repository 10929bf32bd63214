/*
 * Turns diff spans into edit data. CreateDiffFragment builds replacement text from lines of the
 * second document, and Tokenize splits a string into word-like tokens. MapRange turns spans
 * counted in tokens into character offsets. SplitByPredicate and MergeAdjacent shorten span
 * sequences by joining neighbours. ExpandEditPairs and DiffCursor walk spans in order to rebuild
 * the pairs of indices between them.
 */
using System;
using System.Collections.Generic;
using System.Text;

public static class TextDiffHelper
{
    /// <summary>
    /// Joins the text of frag.j lines of bLocations starting at line frag.d, then picks the range
    /// of aLocations it replaces. The run's format is Default when preferDeletedItems is set and
    /// Modified otherwise.
    /// </summary>
    public static DocumentRun CreateDiffFragment(TextLayout.LineSpan frag, qr1 aLocations, qr1 bLocations, bool preferDeletedItems)
    {
        StringBuilder modified = new StringBuilder();
        // Holds the g value of the last copied line so it can be cut from the end of the text in
        // the frag.a == aLocations.a case.
        int lastDeletedLength = 0;

        for (int i = 0; i < frag.j; i++)
        {
            var docLine = bLocations.b[frag.d + i];
            modified.Append(docLine.d(bLocations.g, qw5.a));
            lastDeletedLength = docLine.g;
        }

        ZalmeZa.Editor.Coordinates.SourceCoordinates end, newEnd;

        // Here the range ends at the f value of line aLocations.a - 1 instead of at column 0 of a
        // following line, so the trailing g characters of the last copied line are dropped.
        if (frag.a == aLocations.a)
        {
            end = new ZalmeZa.Editor.Coordinates.SourceCoordinates(aLocations.a - 1, aLocations.b[aLocations.a - 1].f);
            modified.Length -= lastDeletedLength;
            // With no lines copied, the range starts at the end of the line before frag.c; when
            // frag.c is 0 there is no such line, so this throws.
            if (frag.j == 0)
            {
                if (frag.c == 0)
                    throw new Exception("Deleting the only document line is not allowed");
                newEnd = new ZalmeZa.Editor.Coordinates.SourceCoordinates(frag.c - 1, aLocations.b[frag.c - 1].f);
            }
            else if (frag.g == 0)
            {
                newEnd = end;
                string toInsert;
                // The range is empty at end, so the separator (line frag.d - 1's e result, or "\n"
                // at frag.d 0) is put first to start the copied lines on a new line.
                if (frag.d > 0)
                    toInsert = bLocations.b[frag.d - 1].e(bLocations.g);
                else
                    toInsert = "\n";
                modified.Insert(0, toInsert);
            }
            else
            {
                newEnd = new ZalmeZa.Editor.Coordinates.SourceCoordinates(frag.c, 0);
            }
        }
        else
        {
            // The range runs from column 0 of frag.c to column 0 of frag.a, so the text needs a
            // closing '\n' to keep the next line separate; empty text stays empty and the run only
            // deletes.
            if (modified.Length > 0 && modified[modified.Length - 1] != '\n')
                modified.Append("\n");
            newEnd = new ZalmeZa.Editor.Coordinates.SourceCoordinates(frag.c, 0);
            end = new ZalmeZa.Editor.Coordinates.SourceCoordinates(frag.a, 0);
        }

        return new DocumentRun(new ZalmeZa.Editor.Coordinates.SourceRange(newEnd, end), modified.ToString(),
            preferDeletedItems ? ContentFormat.Default : ContentFormat.Modified);
    }

    /// <summary>
    /// A run of Lower, Upper or Digit characters forms one token, while each Whitespace or Other
    /// character is its own token because the check below never skips those kinds. "getValue"
    /// traces to "get" then "Value": at 'a', prevIndex is 3 == i - 1 after 'V', so no cut is made.
    /// identifiersOnly drops whitespace tokens.
    /// </summary>
    public static IEnumerable<Token> Tokenize(string text, int lineNumber = 0, bool identifiersOnly = false)
    {
        if (string.IsNullOrEmpty(text))
            yield break;

        CharKind? prevCls = null;
        int prevIndex = 0;

        for (int i = 0; i < text.Length; i++)
        {
            CharKind cls = GetCharKind(text[i]);
            if (cls == prevCls && prevCls != CharKind.Other && prevCls != CharKind.Whitespace)
                continue;

            if (!(prevCls == CharKind.Upper && cls == CharKind.Lower && prevIndex == i - 1) && i > prevIndex)
            {
                //  Uppercase character followed by the lower-case one should be combined together
                if (!identifiersOnly || prevCls != CharKind.Whitespace)
                    yield return new Token(lineNumber, prevIndex, i - prevIndex, text);

                prevIndex = i;
            }

            prevCls = cls;
        }

        // Emits the last open token, which the loop never yields itself.
        if (prevIndex < text.Length && (!identifiersOnly || prevCls != CharKind.Whitespace))
            yield return new Token(lineNumber, prevIndex, text.Length - prevIndex, text);
    }

    /// <summary>
    /// Only ASCII letters and digits are grouped; any other non-whitespace character, including
    /// non-ASCII letters, falls to Other. '_' counts as Upper, so it can begin a joined run.
    /// </summary>
    static CharKind GetCharKind(char ch)
    {
        if (ch >= 'a' && ch <= 'z')
            return CharKind.Lower;
        if (ch >= 'A' && ch <= 'Z' || ch == '_')
            return CharKind.Upper;
        if (ch >= '0' && ch <= '9')
            return CharKind.Digit;
        if (char.IsWhiteSpace(ch))
            return CharKind.Whitespace;
        return CharKind.Other;
    }

    /// <summary>
    /// Folds a span into the pending one when every position in the gap between them passes
    /// isIdentifierLine. The gap runs from the pending span's a up to the next span's c. For
    /// example, with a gap of positions 5 and 6, both passing, matched is 2 and g and j each grow
    /// by 2 plus the next span's own values. An empty gap gives matched 0, so the spans stay
    /// separate.
    /// </summary>
    public static IEnumerable<TextLayout.LineSpan> SplitByPredicate(IEnumerable<TextLayout.LineSpan> original, int lineNumber, Func<int, bool> isIdentifierLine)
    {
        int position = 0;
        TextLayout.LineSpan fragment = default(TextLayout.LineSpan);

        foreach (var diffFragment in original)
        {
            int matched = 0, unmatched = 0;

            // The gap is scanned only once a non-empty span is pending; before that, position just
            // moves to each span's a.
            if (fragment.g > 0 || fragment.j > 0)
            {
                for (; position < diffFragment.c; position++)
                {
                    if (isIdentifierLine(position))
                        matched++;
                    else
                        unmatched++;
                }
            }

            if (matched > 0 && unmatched == 0)
            {
                fragment.j += matched + diffFragment.j;
                fragment.g += matched + diffFragment.g;
            }
            else
            {
                if (fragment.g > 0 || fragment.j > 0)
                    yield return fragment;

                fragment = diffFragment;
            }

            position = diffFragment.a;
        }

        if (fragment.g > 0 || fragment.j > 0)
            yield return fragment;
    }

    /// <summary>
    /// c and d take the Offset of the token at that index, or letterIndexA/letterIndexB when the
    /// index is past the last token. g and j become the End of the token at a - 1 (or lmd - 1)
    /// minus that start, or 0 for an empty side. With tokens "foo" 0..3, " " 3..4 and "bar" 4..7,
    /// c=2, a=3 and g=1 map to c=4 and g=7-4=3.
    /// </summary>
    public static TextLayout.LineSpan MapRange(TextLayout.LineSpan a, Token[] interletedA, Token[] interletedB, int letterIndexA, int letterIndexB)
    {
        TextLayout.LineSpan ret = new TextLayout.LineSpan
        {
            c = a.c >= interletedA.Length ? letterIndexA : interletedA[a.c].Offset,
            d = a.d >= interletedB.Length ? letterIndexB : interletedB[a.d].Offset,
        };

        ret.g = a.g == 0 ? 0 : interletedA[a.a - 1].End - ret.c;
        ret.j = a.j == 0 ? 0 : interletedB[a.lmd - 1].End - ret.d;
        return ret;
    }

    /// <summary>
    /// Nothing is stored until the first span, because the default value has h false. Spans whose c
    /// and d equal the stored span's a and lmd are summed into it. Any other span must have c
    /// greater than the stored a, or the order is broken and this throws.
    /// </summary>
    public static IEnumerable<TextLayout.LineSpan> MergeAdjacent(IEnumerable<TextLayout.LineSpan> fragments)
    {
        TextLayout.LineSpan locationPair = default(TextLayout.LineSpan);

        foreach (var nextFragment in fragments)
        {
            if (locationPair.h && locationPair.a == nextFragment.c && locationPair.lmd == nextFragment.d)
            {
                //  Join adjacent modifications
                locationPair.g += nextFragment.g;
                locationPair.j += nextFragment.j;
                continue;
            }

            if (locationPair.h)
            {
                if (nextFragment.c <= locationPair.a)
                    throw new Exception("Inconsistent diff records");

                yield return locationPair;
            }

            locationPair = nextFragment;
        }

        if (locationPair.h)
            yield return locationPair;
    }

    /// <summary>
    /// Before each block, indices are paired one to one up to block.c. Then come g (A, -1) pairs
    /// from c and j (-1, B) pairs from d, and both indices jump to a and lmd. With countA 4 and a
    /// block c=2, g=1, d=2, j=2, a=3, lmd=4, the pairs are (0,0), (1,1), (2,-1), (-1,2), (-1,3),
    /// (3,4).
    /// </summary>
    public static IEnumerable<EditPair> ExpandEditPairs(IEnumerable<TextLayout.LineSpan> blocks, int countA, int countB)
    {
        int indexA = 0, indexB = 0;

        foreach (var block in blocks)
        {
            while (indexA < block.c)
                yield return new EditPair(indexA++, indexB++);

            for (int i = 0; i < block.g; i++)
                yield return new EditPair(block.c + i, -1);

            for (int i = 0; i < block.j; i++)
                yield return new EditPair(-1, block.d + i);

            indexA = block.a;
            indexB = block.lmd;
        }

        // Only countA bounds the trailing matched pairs; countB is not read.
        while (indexA < countA)
            yield return new EditPair(indexA++, indexB++);
    }

    enum CharKind
    {
        Lower = 0,
        Upper = 1,
        Digit = 2,
        Whitespace = 3,
        Other = 4
    };

    public struct Token
    {
        public readonly int Index, Offset, Length;
        public readonly string Text;

        public Token(int index, int offset, int length, string text)
        {
            this.Index = index;
            this.Offset = offset;
            this.Length = length;
            // Substring throws if offset and length fall outside text, so Tokenize always passes
            // in-range bounds.
            this.Text = text.Substring(offset, length);
        }

        public override string ToString()
        {
            return string.Format("[L={0}] {1}", Index, Text);
        }

        public int End
        {
            get
            {
                return Offset + Length;
            }
        }
    }

    public struct EditPair
    {
        public readonly int IndexA, IndexB;

        /// <summary>
        /// Index -1 marks the side that has no counterpart.
        /// </summary>
        public bool IsMatched { get { return IndexA >= 0 && IndexB >= 0; } }

        public EditPair(int indexA, int indexB)
        {
            this.IndexA = indexA;
            this.IndexB = indexB;
        }

        public override string ToString()
        {
            if (IndexA < 0)
                return string.Format("Inserted to B@{0}", IndexB);
            if (IndexA >= 0 && IndexB < 0)
                return string.Format("Deleted from A@{0}", IndexA);
            if (IsMatched)
                return string.Format("{0} => {1}", IndexA, IndexB);
            else
                return string.Empty;
        }
    }

    public struct MatchBlock
    {
        public int StartA, StartB;
        public int Count;

        public MatchBlock(int startA, int startB, int count)
        {
            this.StartA = startA;
            this.StartB = startB;
            this.Count = count;
        }

        /// <summary>
        /// Calls handler once per pair (StartA + i, StartB + i); a default block has Count 0 and
        /// calls nothing.
        /// </summary>
        public void InvokeEach(IndexPairAction handler)
        {
            for (int i = 0; i < Count; i++)
                handler(StartA + i, StartB + i);
        }

        public override string ToString()
        {
            return Count != 0 ? string.Format("@A={0}, B={1}", StartA, StartB) : "(empty)";
        }
    }

    public delegate void IndexPairAction(int indexA, int indexB);

    public struct DiffCursor
    {
        int aExpected;
        int bExpected;

        /// <summary>
        /// Returns the matched run from the previous span's a and lmd up to this fragment's c,
        /// using the same length on both sides. An empty block comes back when there is no gap, so
        /// spans must be passed in order.
        /// </summary>
        public MatchBlock Advance(TextLayout.LineSpan fragment)
        {
            MatchBlock ret = new MatchBlock();

            if (aExpected < fragment.c)
                ret = new MatchBlock(aExpected, bExpected, fragment.c - aExpected);

            aExpected = fragment.a;
            bExpected = fragment.lmd;

            return ret;
        }

        public MatchBlock AdvanceByOne(int aMatchedStart, int bMatchedStart)
        {
            // Wraps both starts in a span with one item on each side and hands it to Advance.
            return Advance(new TextLayout.LineSpan { c = aMatchedStart, d = bMatchedStart, j = 1, g = 1 });
        }

        public MatchBlock TakeGapBefore(int aTotalLength, int bTotalLength)
        {
            // Returns the trailing matched run up to aTotalLength; bTotalLength is not read.
            if (aExpected < aTotalLength)
                return new MatchBlock(aExpected, bExpected, aTotalLength - aExpected);
            return new MatchBlock();
        }
    }
}
