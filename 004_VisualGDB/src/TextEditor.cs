/*
 * Extends the line store with editing: inserting text that may contain line breaks, replacing
 * within a line, and merging or removing lines. All of these change the inherited Lines list and
 * its Line objects in place. InsertText splits the new text with SplitLines, breaks the target
 * line at the insert column with ChangeLineEnding, then joins the first and last new pieces onto
 * the two halves. The ILineRefresher members merge a line with the next one or clear every line.
 */
using System;
using System.Collections.Generic;

public class TextEditor : TextDocument, ILineRefresher
{
    public TextEditor()
    {
    }

    /// <summary>
    /// Every string becomes one Line with the same ending; nothing splits them, so a string
    /// containing a break character stays a single line.
    /// </summary>
    public TextEditor(IEnumerable<string> lines, TextDocument.LineEnding ending)
    {
        foreach (string line in lines) {
            this.Lines.Add(new TextDocument.Line(line, ending));
        }
    }
    
    /// <summary>
    /// The column just past the text of the last line; an empty list gives (0, 0).
    /// </summary>
    public TextDocument.TextPosition EndPosition
    {
        get {
            if (this.Index != 0) {
                return new TextDocument.TextPosition(this.GetLineText(this.Index - 1).Length, this.Index - 1);
            }
            
            return new TextDocument.TextPosition(0, 0);
        }
    }

    /// <summary>
    /// Text without break characters goes into the line, and the position after it is returned.
    /// Otherwise, inserting "ab\ncd" at column 2 of "xyzw" (CRLF) splits it into "xy" with LF and
    /// "zw" with CRLF, appends "ab", and prefixes "cd", giving "xyab" and "cdzw". It returns (2,
    /// 1), just after "cd". With keepBreaks, every inserted piece takes the target line's ending.
    /// </summary>
    public TextDocument.TextPosition InsertText(TextDocument.TextPosition position, string lines, bool keepBreaks = false)
    {
        if (lines.IndexOfAny(TextDocument.LineBreakChars) == -1)
        {
            this.ReplaceInLine(position.Line, position.Column, 0, lines, TextDocument.LineEnding.CarriageReturnLineFeed);
            return new TextDocument.TextPosition(position.Column + lines.Length, position.Line);
        }

        List<TextDocument.Line> newLines = TextDocument.SplitLines(lines);

        if (newLines.Count < 1)
            return position;

        if (keepBreaks) {
            if (position.Line >= 0 && position.Line < this.Lines.Count) {
                TextDocument.LineEnding lineType = this.Lines[position.Line].Ending;

                foreach (TextDocument.Line line in newLines) {
                    line.Ending = lineType;
                }
            }
        }

        // Emptying a lone blank line makes the inserted pieces the whole document:
        // ChangeLineEnding then does nothing, and ReplaceInLine and AddLineCore add each piece as
        // a new line.
        if (this.Lines.Count == 1 && this.GetLineText(0).Length == 0) {
            this.Lines.Clear();
        }

        this.ChangeLineEnding(position.Line, position.Column, newLines[0].Ending);
        this.ReplaceInLine(position.Line, position.Column, 0, newLines[0].GetText(), newLines[0].Ending);
        // Middle pieces go in one by one after the first, leaving position.Line on the last one
        // inserted.
        for (int i = 1; i < newLines.Count - 1; ++i) {
            this.AddLineCore(++position.Line, newLines[i].GetText(), newLines[i].Ending);
        }

        string restLine = newLines[newLines.Count - 1].GetText();
        // When no line follows, as after emptying a blank document above, the last piece becomes a
        // new line; otherwise it is put in front of the tail that ChangeLineEnding split off.
        if (position.Line + 1 == this.Lines.Count) {
            this.AddLineCore(position.Line + 1, restLine, newLines[newLines.Count-1].Ending);
        } else{
            ReplaceInLine(position.Line + 1, 0, 0, restLine, newLines[0].Ending);
        }

        return new TextDocument.TextPosition(newLines[newLines.Count - 1].GetText().Length, position.Line + 1);
    }

    /// <summary>
    /// Overwrites every line's ending, including Default ones, so Describe then no longer falls
    /// back to DefaultLineEnding.
    /// </summary>
    public void SetLineEnding(TextDocument.LineEnding ending)
    {
        foreach (TextDocument.Line line in Lines) {
            line.Ending = ending;
        }
    }

    /// <summary>
    /// Replaces count characters of the line from column on (-1 or past the end: up to the end)
    /// and returns the text removed. A line just past the last one is added with the given
    /// ending; an existing line keeps its own.
    /// </summary>
    public string ReplaceInLine(int line, int column, int count, string text, TextDocument.LineEnding ending)
    {
        if (line == this.Lines.Count) {
            this.AddLineCore(line, text, ending);
            return "";
        }

        return this.Lines[line].ReplaceRange(column, count, text);
    }

    /// <summary>
    /// line may equal the line count, which appends at the end.
    /// </summary>
    void AddLineCore(int line, string text, TextDocument.LineEnding ending)
    {
        this.Lines.Insert(line, new TextDocument.Line(text, ending));
    }

    /// <summary>
    /// Breaks the line at column: the text before it stays with the given ending, the text after it
    /// becomes the next line with the line's old ending.
    /// </summary>
    void ChangeLineEnding(int line, int column, TextDocument.LineEnding ending)
    {
        if (line < 0 || line >= this.Lines.Count)
            return;

        TextDocument.Line target = this.Lines[line];
        string tail = target.ReplaceRange(column, -1, "");
        this.Lines.Insert(line + 1, new TextDocument.Line(tail, target.Ending));
        target.Ending = ending;
    }

    /// <summary>
    /// first and count must describe lines inside the list, as List.RemoveRange requires.
    /// </summary>
    public void RemoveLines(int first, int count)
    {
        this.Lines.RemoveRange(first, count);
    }

    /// <summary>
    /// Undoes a break: the next line's text is appended to this line, its ending is taken over, and
    /// the next line is removed. The last line, or a line outside the document, is left alone.
    /// </summary>
    void ILineRefresher.RefreshLine(int line)
    {
        if (line < 0 || line + 1 >= this.Lines.Count)
            return;

        TextDocument.Line next = this.Lines[line + 1];
        this.Lines[line].ReplaceRange(-1, 0, next.GetText());
        this.Lines[line].Ending = next.Ending;
        this.Lines.RemoveAt(line + 1);
    }

    void ILineRefresher.Clear()
    {
        this.Lines.Clear();
    }
}
