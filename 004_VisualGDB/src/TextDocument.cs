/*
 * Holds text as a list of lines, each keeping its text, its own line ending and a count of its
 * tabs. It converts between character indexes and display columns, where a tab advances to the
 * next multiple of the tab size. LoadText or LoadFile replaces the whole list with the result of
 * SplitLines, and the nested Line class carries the per-line edits that the derived editor builds
 * on. Describe, which ToString also returns, joins the lines back with their endings and
 * substitutes DefaultLineEnding for lines marked Default. TextPosition orders positions by line
 * and then column, and LineEnumerator walks the line texts for foreach.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Windows;

public class TextDocument : ISourceReference, IEnumerable<string>, IIndexedSource
{
    public enum LineEnding
    {
        CarriageReturn = 0,
        LineFeed = 1,
        CarriageReturnLineFeed = 2,
        Default = 3
    }

    public enum WrapMode
    {
        None = 0,
        Word = 1,
        Character = 2
    }

    public delegate string LineEndingSelector(int line);

    /// <summary>
    /// SplitLines breaks on these characters, and InsertText checks for them to decide whether an
    /// insert stays on one line.
    /// </summary>
    protected static readonly char[] LineBreakChars = { '\r', '\n' };

    #region TextLines
    /// <summary>
    /// The tab count k1 is kept in step with the text m1: the constructor, SetText and ReplaceRange
    /// all call UpdateTabCount after the text changes, while assigning Ending does not touch
    /// either.
    /// </summary>
    protected class Line
    {
        string m1;

        public LineEnding Ending;
        
        int k1 = 0;

        /// <summary>
        /// This is the number of characters the ending adds; Default counts as zero, so
        /// GetLineLength of a Default line is its text length alone.
        /// </summary>
        public int EndingLength {
            get {
                switch (Ending) {
                    case LineEnding.CarriageReturn:
                        return 1;
                    case LineEnding.CarriageReturnLineFeed:
                        return 2;
                    case LineEnding.LineFeed:
                        return 1;
                    default:
                        return 0;
                }
            }
        }
        
        public Line(string text, LineEnding ending)
        {
            m1 = text;
            Ending = ending;
            UpdateTabCount();
        }

        void UpdateTabCount()
        {
            int i = 0;
            for (int j = 0; j < m1.Length; ++j) {
                if (m1[j] == '\t')
                    i++;
            }
            k1 = i;
        }

        public override string ToString()
        {
            return m1;
        }

        /// <summary>
        /// Every tab counts as a full tabSize columns rather than advancing to the next stop, so
        /// "a\t" with tabSize 4 gives 1 + 4 = 5, while Measure ends it at column 4; GetMaxLineWidth
        /// uses this count.
        /// </summary>
        public int GetWidth(int tabSize)
        {
            return m1.Length + k1 * (tabSize - 1);
        }

        public string GetText()
        {
            return m1;
        }

        /// <summary>
        /// Walks the characters, adding 1 for each character or the distance to the next multiple
        /// of tabSize for a tab. With countAll it finds the character index at display column
        /// findThis; otherwise it returns the column where index findThis starts. Running off the
        /// end sets incomplete and returns the line length or the total width. With tabSize 4 and
        /// "a\tb", index 2 starts at column 4, and column 2 falls inside the tab, so index 1 is
        /// returned.
        /// </summary>
        private int Measure(int tabSize, int findThis, bool countAll, out bool incomplete)
        {
            incomplete = false;

            int width = 0;
            int k = 0;
            while (true) {
                if (countAll) {
                    if (width == findThis)
                        return k;
                    if (width > findThis) {
                        // Even though there is no character at findThis, return the index
                        // of the nearest previous character.
                        return k - 1;
                    }
                }
                else {
                    if (findThis <= k)
                        return width;
                }

                if (k >= m1.Length) {
                    incomplete = true;

                    if (countAll) 
                        return k;

                    return width;
                }

                if (m1[k] == '\t') {
                    // With tabSize 4, a tab at width 1 adds 3 to reach 4, and a tab at width 4
                    // adds a full 4 to reach 8.
                    width += tabSize - (width % tabSize);
                }
                else {
                    width += 1;
                }
                ++k;
			}
        }

        public int GetIndexForColumn(int tabSize, int column, out bool incomplete)
        {
            return Measure(tabSize, column, true, out incomplete);
        }

        public int GetColumnForIndex(int tabSize, int index, out bool incomplete)
        {
            incomplete = false;
            int c = Measure(tabSize, index, false, out incomplete);
            return c;
        }
        
        private void NotifyChange(bool after, int column, int count)
        {
        }
        
        public void SetText(string text)
        {
            NotifyChange(false, 0, this.m1.Length);
            m1 = text;
            NotifyChange(true, 0, this.m1.Length);
            UpdateTabCount();
        }
        
        /// <summary>
        /// Column -1 or past the length means the end of the line, and count -1 or reaching past
        /// the end means up to the end, so ReplaceRange(-1, 0, s) appends s and ReplaceRange(c, -1,
        /// "") cuts everything from c. Returns the removed text, or "" when nothing was removed.
        /// </summary>
        public string ReplaceRange(int column, int count, string with)
        {
            if (column == -1 || column > m1.Length) {
                column = m1.Length;
            }
                
            if (count == -1 || count >= m1.Length - column) {
                count = m1.Length - column;
            }

            string removed = "";

            // Removal comes before insertion, so the new text lands where the removed span began.
            if (count != 0) {
                NotifyChange(false, column, count);
                removed = m1.Substring(column, count);
                m1 = m1.Remove(column, count);
            }

            if (with.Length != 0) {
                NotifyChange(true, column, with.Length);
                m1 = m1.Insert(column, with);
            }

            UpdateTabCount();
            return removed;
        }
    }
    #endregion
    
    protected List<Line> Lines {
        get { return lines; }
    }
    
    /// <summary>
    /// The widest line by GetWidth; an empty list gives 0.
    /// </summary>
    public int GetMaxLineWidth(int tabSize)
    {
        int width = 0;
        foreach (Line tl in this.lines) {
            int lineWidth = tl.GetWidth(tabSize); 
            if (lineWidth > width)
                width = lineWidth;
        }
        
        return width;
    }

    void OnBeforeLoad()
    {
    }
    
    public string GetLineText(int line)
    {
        // Out-of-range lines read as empty, which lets LineEnumerator's Current work before the
        // first MoveNext.
        if (line >= this.lines.Count || line < 0) return "";
        return this.lines[line].GetText();
    }
    
    /// <summary>
    /// Returns only the ending characters of the line ("" for Default), not its text; a line
    /// outside the document yields default_value.
    /// </summary>
    public string GetLineWithEnding(int line, string default_value = "\r\n")
    {
        if (line >= this.lines.Count || line < 0) return default_value;
        return LineEndingToString(this.lines[line].Ending);
    }

    /// <summary>
    /// Text length plus EndingLength, so "ab" with CRLF gives 4; lines outside the document give 0.
    /// </summary>
    public int GetLineLength(int Line)
    {
        if (Line >= this.lines.Count || Line < 0) return 0;
        return this.lines[Line].GetText().Length + this.lines[Line].EndingLength;
    }

    /// <summary>
    /// Index is the number of lines, the bound used by LineEnumerator and TextEditor.
    /// </summary>
    public int Index {
        get { return lines.Count; }
    }

    /// <summary>
    /// Reads the whole file and decodes it as ASCII, so any byte above 127 becomes '?'. Any
    /// exception returns false, and the existing lines are left as they were.
    /// </summary>
    public bool LoadFile(string file)
    {
        try {
            System.IO.FileStream fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            using (fs) {

                byte[] buf = new byte[fs.Length];
                fs.Read(buf, 0, (int)fs.Length);

                return LoadText(System.Text.Encoding.ASCII.GetString(buf));
            }
        }
        catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Cuts at each \r, \n or \r\n pair, giving each line the ending that followed it. The piece
    /// after the last break becomes a final line even when empty, taking the previous line's
    /// ending, or Default if it is the only line. So "a\r\nb\n" gives "a" CRLF, "b" LF and "" LF,
    /// and "" gives one empty Default line; the result is never empty.
    /// </summary>
    protected static List<Line> SplitLines(string data)
    {
        int nextIndex = 0;
        List<Line> lines = new List<Line>();

        while (true) {
            int lineBreakAt = data.IndexOfAny(LineBreakChars, nextIndex);
            string ln;

            if (lineBreakAt == -1) {
                ln = data.Substring(nextIndex);
                lines.Add(new Line(ln, lines.Count == 0 ? LineEnding.Default : lines[lines.Count - 1].Ending));
                return lines;
            }
            else {
                LineEnding ending = LineEnding.Default;
                int skipThis = lineBreakAt;

                if (data[skipThis] == '\r') {
                    // \r followed by \n counts as one CRLF ending; the bounds check keeps a
                    // trailing \r from reading past the end.
                    if (skipThis < data.Length - 1 && data[skipThis + 1] == '\n') {
                        skipThis += 1;
                        ending = LineEnding.CarriageReturnLineFeed;
                    }
                    else {
                        ending = LineEnding.CarriageReturn;
                    }
                }
                else {
                    ending = LineEnding.LineFeed;
                }
                
                ln = data.Substring(nextIndex, lineBreakAt - nextIndex);
                lines.Add(new Line(ln, ending));
                // skipThis points at the last character of the ending, so the next line starts
                // right after it.
                nextIndex = skipThis + 1;
            }
        }
    }

    public bool LoadText(string text)
    {
        OnBeforeLoad();
        
        // The whole list is replaced at once; nothing from the previous content is kept.
        this.lines = SplitLines(text);

        return true;
    }

    public override string ToString()
    {
        return Describe();
    }

    /// <summary>
    /// Argument order does not matter, since the earlier position becomes the start. Across lines,
    /// each line before end.Line is followed by the string getLineEnding returns for it, or "\r\n"
    /// when there is no selector or it returns null; the stored endings are not used. On the last
    /// line, only the columns before end.Column are taken.
    /// </summary>
    public string GetTextBetween(TextPosition first, TextPosition second, LineEndingSelector getLineEnding = null)
    {
        TextPosition start, end;

        if (first < second)
        {
            start = first;
            end = second;
        }
        else
        {
            start = second;
            end = first;
        }

        // On a single line, both columns must lie within that line's text for Substring.
        if (start.Line == end.Line)
        {
            return this.lines[start.Line].GetText().Substring(start.Column, end.Column - start.Column);
        }

        StringBuilder text = new StringBuilder();

        string firstEnding = getLineEnding != null ? getLineEnding(start.Line) : null;
        if (firstEnding == null)
            firstEnding = "\r\n";
        text.Append(this.lines[start.Line].GetText().Substring(start.Column) + firstEnding);

        // Capping at the line count means an end.Line past the document takes all remaining whole
        // lines, and the check below then skips the partial last line.
        int lineEnd = Math.Min(end.Line, lines.Count);
        for (int l = start.Line + 1; l < lineEnd; ++l) {
            string ending = getLineEnding != null ? getLineEnding(l) : null;
            if (ending == null)
                ending = "\r\n";
            text.Append(this.lines[l].GetText() + ending);
        }

        if (end.Line < this.lines.Count) {
            int chars = end.Column;
            text.Append(this.lines[end.Line].GetText().Substring(0, chars));
        }

        return text.ToString();
    }

    /// <summary>
    /// Returns the text from the first character starting at or after display column, with
    /// overshoot holding how far past column it starts and index holding its position. For "\tx"
    /// with tabSize 4 and column 2, the tab spans columns 0 to 3, so "x" at column 4 comes back
    /// with overshoot 2 and index 1. Column 0 returns the whole text, and a column that no
    /// character reaches gives null.
    /// </summary>
    public static string SliceAtColumn(string text, int column, int tabSize, out int overshoot, out int index)
    {
        overshoot = 0;
        index = 0;
        if (column == 0)
            return text;

        int k = 0;
        int width = 0;
        for (; k < text.Length; k++) {
            if (width >= column) {
                overshoot = width - column;
                index = k;
                return text.Substring(k);
            }

            if (text[k] == '\t')
                width += tabSize - width % tabSize;
            else
                width++;
        }

        return null;
    }

    /// <summary>
    /// line must exist, since the Lines indexer is used without a range check.
    /// </summary>
    public string SliceLine(int line, int column, int tabSize, out int overshoot, out int index)
    {
        return SliceAtColumn(this.Lines[line].GetText(), column, tabSize, out overshoot, out index);
    }

    public int GetColumnAt(int line, int index, int tabSize)
    {
        bool incomplete;
        return GetColumnAtChecked(line, index, tabSize, out incomplete);
    }

    /// <summary>
    /// A line outside the document returns column 0 and leaves incomplete true.
    /// </summary>
    public int GetColumnAtChecked(int line, int index, int tabSize, out bool incomplete)
    {
        incomplete = true;
        if (line >= this.Lines.Count || line < 0)
            return 0;
        return this.Lines[line].GetColumnForIndex(tabSize, index, out incomplete);
    }

    public int GetIndexAt(int line, int column, int tabSize)
    {
        bool incomplete;
        return GetIndexAtChecked(line, column, tabSize, out incomplete);
    }

    /// <summary>
    /// Only a line at or past the count is caught here; it returns 0 with incomplete true.
    /// </summary>
    public int GetIndexAtChecked(int line, int column, int tabSize, out bool incomplete)
    {
        incomplete = true;
        if (line >= this.Lines.Count)
            return 0;
        return this.Lines[line].GetIndexForColumn(tabSize, column, out incomplete);
    }

    public TextPosition GetPositionAtOffset(int offset)
    {
        int lineStart = 0;
        for (int l = 0; l < this.Lines.Count; l++) {
            int length = this.Lines[l].GetText().Length + (this.Lines[l].Ending == LineEnding.CarriageReturnLineFeed ? 2 : 1);
            int nextStart = lineStart + length;
            if (nextStart > offset)
                return new TextPosition(offset - lineStart, l);
            lineStart = nextStart;
        }

        return default(TextPosition);
    }

    ISourceReference IIndexedSource.Source
    {
        get { return this; }
    }
    
    public static string LineEndingToString(LineEnding type)
    {
        switch (type) {
            case LineEnding.CarriageReturn:
                return "\r";
            case LineEnding.LineFeed:
                return "\n";
            case LineEnding.CarriageReturnLineFeed:
                return "\r\n";
            default:
                return "";
        }
    }

    /// <summary>
    /// No ending is written after the last line, so text loaded from "a\n" (lines "a" LF and "" LF)
    /// comes back as "a\n". The capacity of 80 per line is only an initial guess.
    /// </summary>
    public string Describe()
    {
        StringBuilder rv = new StringBuilder(lines.Count * 80);

        for (int k = 0; k < lines.Count; ++k) {
            Line ln = lines[k];

            rv.Append(ln.GetText());
            if (k != lines.Count - 1) {
                LineEnding ending = ln.Ending;
                if (ending == LineEnding.Default)
                    ending = this.DefaultLineEnding;
                rv.Append(LineEndingToString(ending));
            }
        }

        return rv.ToString();
    }

    public struct TextPosition
    {
        public int Column;
        public int Line;
        
        public TextPosition(int column, int line)
        {
            this.Column = column;
            this.Line = line;
        }

        public TextPosition(TextPosition pos)
        {
            this.Column = pos.Column;
            this.Line = pos.Line;
        }

        /// <summary>
        /// Empty marks "no position" with both fields at -1, which IsValid tests for.
        /// </summary>
        public static readonly TextPosition Empty = new TextPosition { 
            Column = -1, 
            Line = -1 
        };

        /// <summary>
        /// == and != compare both fields, while &lt; and &gt; order by line and then column;
        /// GetTextBetween relies on &lt; to choose its start.
        /// </summary>
        public static bool operator ==(TextPosition p1, TextPosition p2)
        {
            return p1.Column == p2.Column && p1.Line == p2.Line;
        }

        public static bool operator !=(TextPosition p1, TextPosition p2)
        {
            return p1.Column != p2.Column || p1.Line != p2.Line;
        }

        public static bool operator <(TextPosition p1, TextPosition p2)
        {
            if (p1.Line < p2.Line) return true;
            if (p1.Line > p2.Line) return false;
            return p1.Column < p2.Column;
        }

        public static bool operator >(TextPosition p1, TextPosition p2)
        {
            if (p1.Line > p2.Line)
                return true;
            else if (p1.Line < p2.Line)
                return false;
            else if (p1.Column > p2.Column)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // The line goes into the upper bits and the column into the lower bits, so
            // TextPosition(3, 2) hashes to (2 << 16) ^ 3 = 131075.
            return (Line << 16) ^ Column;
        }

        public override bool Equals(object o)
        {
            if (o == null) return false;
            if (object.ReferenceEquals(o, this)) return true;
            if (!(o is TextPosition)) return false;

            return this == (TextPosition)o;
        }
        
        public override string ToString()
        {
            return String.Format("Line {0}, Char  {1}", Line, Column);
        }

        public bool IsValid {
            get { return Line != -1 && Column != -1; }
        }

        /// <summary>
        /// Column 0 on any line after the first counts as the previous line: (0, 3) gives 2, (5, 3)
        /// gives 3 and (0, 0) gives 0.
        /// </summary>
        public int LineIndex {
            get {
                if (Column == 0 && Line > 0) 
                    return Line - 1;

                return Line;
            }
        }
    }

    public IEnumerator<string> GetEnumerator()
    {
        return new LineEnumerator(this);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public string this[int i]
    {
        get { return this.Lines[i].GetText(); }
    }

    /// <summary>
    /// Describe substitutes this for every line whose ending is Default.
    /// </summary>
    public LineEnding DefaultLineEnding = LineEnding.CarriageReturnLineFeed;

    private List<Line> lines = new List<Line>();

    public TextDocument()
    {
    }

    /// <summary>
    /// Each read goes through GetLineText, so the enumerator reflects the document as it is at that
    /// moment rather than a copy.
    /// </summary>
    private class LineEnumerator : IEnumerator<string>
    {
        TextDocument document;
        int index = -1;
        public LineEnumerator(TextDocument document)
        {
            this.document = document;
        }

        #region IEnumerator<string> Members

        public string Current
        {
            // Before the first MoveNext the generic Current is null, while the non-generic one
            // returns "" because GetLineText maps -1 to empty.
            get { if (index != -1) return document.GetLineText(index); return null; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region IEnumerator Members

        object System.Collections.IEnumerator.Current
        {
            get { return document.GetLineText(index); }
        }

        public bool MoveNext()
        {
            // Stops once the last line has been reached; an empty document returns false on the
            // first call.
            if (index >= document.Index - 1) {
                return false;
            }

            index++;
            return true;
        }

        public void Reset()
        {
            index = -1;
        }

        #endregion
    }
}
