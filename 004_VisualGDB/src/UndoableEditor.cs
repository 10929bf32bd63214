/*
 * Adds undoable editing on top of the read-only browser. Every change is wrapped in an EditCommand
 * whose Redo applies it and whose Undo reverses it, using text captured while applying. Execute
 * runs a new command, drops the redo history and pushes the command on the undo stack; Undo and
 * Redo then move commands between the two stacks. Each command reports what it changed through
 * OnSingleLineChanged or OnRangeChanged, which raise LineChanged or RangeChanged and set Modified.
 * Commands also take a snapshot of the caret, anchor and selection flag when built, so that
 * undoing restores them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using TextPosition = TextDocument.TextPosition;
using LineEnding = TextDocument.LineEnding;

public class UndoableEditor : ReadonlyTextBrowser
{
    private bool m_modified;
    private IContainer m_components;
    private Stack<EditCommand> m_undoStack = new Stack<EditCommand>();
    private Stack<EditCommand> m_redoStack = new Stack<EditCommand>();
    /// <summary>
    /// Passed to InsertText for multi-line edits; undo reinserts removed text with this turned off.
    /// </summary>
    protected bool preserveIndent = true;

    public UndoableEditor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// While true, ChangeText ignores every request, though ChangeTextCore still works for
    /// subclasses.
    /// </summary>
    public bool NotificationsSuppressed { get; set; }

    /// <summary>
    /// Editor and Lines both return the same Document object.
    /// </summary>
    private TextEditor Editor
    {
        get
        {
            return Document;
        }
    }

    protected TextEditor Lines
    {
        get
        {
            return Document;
        }
    }

    public event ModifiedChangedHandler ModifiedChanged;
    public event LineChangedHandler LineChanged;
    public event RangeChangedHandler RangeChanged;

    public bool Modified
    {
        get { return m_modified; }
        // ModifiedChanged is raised only when the value actually changes.
        set
        {
            if (value == m_modified)
                return;

            m_modified = value;
            OnModifiedChanged();
        }
    }

    /// <summary>
    /// The command is applied through Redo before it is recorded, so every command on the undo
    /// stack has already captured what it replaced. A new edit makes the old redo history
    /// unreachable, so that history is cleared.
    /// </summary>
    private void Execute(EditCommand command)
    {
        command.Redo(this);
        if (m_redoStack.Count > 0)
            m_redoStack.Clear();
        m_undoStack.Push(command);
    }

    /// <summary>
    /// Does nothing when there is nothing to undo; otherwise the undone command becomes redoable.
    /// </summary>
    public void Undo()
    {
        if (m_undoStack.Count > 0)
        {
            EditCommand command = m_undoStack.Pop();
            command.Undo(this);
            m_redoStack.Push(command);
            InvalidateView();
        }
    }

    public void Redo()
    {
        if (m_redoStack.Count > 0)
        {
            EditCommand command = m_redoStack.Pop();
            command.Redo(this);
            m_undoStack.Push(command);
        }
        // The view is invalidated even when the redo stack was empty.
        InvalidateView();
    }

    private void DeleteRange(TextPosition start, TextPosition end)
    {
        if (start.Line == end.Line)
        {
            Editor.ReplaceInLine(start.Line, start.Column, end.Column - start.Column, "", LineEnding.CarriageReturnLineFeed);
        }
        else
        {
            Editor.ReplaceInLine(start.Line, start.Column, -1, "", LineEnding.CarriageReturnLineFeed);
            Editor.ReplaceInLine(end.Line, 0, end.Column, "", LineEnding.CarriageReturnLineFeed);
            int removedLines = end.Line - start.Line - 1;
            if (removedLines != 0)
                Editor.RemoveLines(start.Line + 1, removedLines);
            ((ILineRefresher)Editor).RefreshLine(start.Line);
        }
        MoveCursorTo(start, ReadonlyTextBrowser.CursorMoveHint.Unspecified);
        selectionActive = false;
    }

    public virtual void ChangeText(TextPosition start, TextPosition end, bool insertOnly, string text)
    {
        if (NotificationsSuppressed)
            return;
        ChangeTextCore(start, end, insertOnly, text);
    }

    /// <summary>
    /// Normalizes the request, then chooses the command. Text with no line breaks that replaces
    /// within one line becomes a ReplaceTextEdit; anything else becomes a RangeEdit over the
    /// positions put in order.
    /// </summary>
    protected void ChangeTextCore(TextPosition start, TextPosition end, bool insertOnly, string text)
    {
        // An insert ignores end, so nothing gets replaced.
        if (insertOnly)
            end = start;
        // In CenteredMode, CRLF and LF breaks are stripped from the text.
        if (CenteredMode)
            text = text.Replace("\r\n", "").Replace("\n", "");
        // A column of -1 stands for the end of that line.
        if (start.Column == -1)
            start.Column = GetLineText(start.Line).Length;
        if (end.Column == -1)
            end.Column = GetLineText(end.Line).Length;

        // When the request deletes only the line break at the end of start's line, the part of the
        // next line's start that matches start's tab prefix is deleted too, so the joined text
        // does not repeat it. Example: prefix "\t\t" and next line "\t\tfoo" give common = 2, so
        // end moves to column 2 and "foo" follows start's text directly.
        if (text == "" && end.Column == 0 && end.Line == start.Line + 1 && start.Column == Lines.GetLineText(start.Line).Length)
        {
            string prefix = GetTabPrefixOfLine(start.Line);
            string nextLine = Lines.GetLineText(end.Line);
            int common = 0;
            for (; common < Math.Min(nextLine.Length, prefix.Length); common++)
            {
                if (nextLine[common] != prefix[common])
                    break;
            }
            end.Column = common;
        }

        // The columns may come in either order: column 7 to column 3 becomes a replacement at
        // column 3 with length 4.
        if (start.Line == end.Line && text.IndexOfAny(new char[] { '\r', '\n' }) == -1)
        {
            Execute(new EditCommand.ReplaceTextEdit(this, start.Line, Math.Min(start.Column, end.Column), Math.Abs(start.Column - end.Column), text));
            return;
        }

        TextPosition first, last;
        // An insert uses start for both ends; otherwise the earlier position becomes first.
        if (insertOnly)
        {
            first = last = start;
        }
        else if (start < end)
        {
            first = start;
            last = end;
        }
        else
        {
            first = end;
            last = start;
        }
        Execute(new EditCommand.RangeEdit(this, first, last, text, preserveIndent));
    }

    /// <summary>
    /// A positive amount adds that many tabs to each selected line; a negative one removes up to
    /// that many indent levels.
    /// </summary>
    public void ChangeIndent(int amount)
    {
        Execute(new EditCommand.IndentEdit(this, amount));
    }

    /// <summary>
    /// Returns the column of prefix when it is the first non-blank text of line, else -1. Example:
    /// "  // x" with "//" gives 2. The loop bound keeps Substring inside the line, so a line
    /// shorter than the prefix or made only of blanks gives -1.
    /// </summary>
    private static int FindCommentPrefix(string line, string prefix)
    {
        for (int i = 0; i < line.Length - prefix.Length + 1; i++)
        {
            if (line[i] != ' ' && line[i] != '\t')
            {
                if (line.Substring(i, prefix.Length) != prefix)
                    break;
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The topmost line of the cursor or selection decides. If it lacks the prefix, every covered
    /// line gets one inserted at column 0; otherwise each covered line loses the prefix where it is
    /// the first non-blank text.
    /// </summary>
    public void ToggleComment(string prefix)
    {
        int line = CursorPosition.Line;
        if (HasSelection && SelectionAnchor.Line < line)
            line = SelectionAnchor.Line;

        if (FindCommentPrefix(Lines.GetLineText(line), prefix) == -1)
        {
            Execute(new EditCommand.InsertLinesEdit(this, prefix));
            return;
        }
        Execute(new EditCommand.RemoveTextEdit(this, prefix));
    }

    /// <summary>
    /// Pulls the cursor back to the end of its line if the change left it past the end, then
    /// notifies listeners and marks the buffer modified.
    /// </summary>
    protected virtual void OnSingleLineChanged(int lineNumber, int column, int oldLength, int newLength)
    {
        if (lineNumber == CursorPosition.Line)
        {
            string text = Lines.GetLineText(lineNumber);
            if (CursorPosition.Column > text.Length)
                SetCursorColumn(text.Length);
        }

        if (LineChanged != null)
            LineChanged(this, lineNumber, column, oldLength, newLength);
        Modified = true;
    }

    protected virtual void OnRangeChanged(TextPosition start, TextPosition oldEnd, TextPosition newEnd)
    {
        if (RangeChanged != null)
            RangeChanged(this, start, oldEnd, newEnd);
        Modified = true;
    }

    protected virtual void OnModifiedChanged()
    {
        if (ModifiedChanged != null)
            ModifiedChanged(this, m_modified);
    }

    /// <summary>
    /// Commands hold line and column positions, so both histories are dropped along with the
    /// layout.
    /// </summary>
    protected override void ResetLayout()
    {
        base.ResetLayout();
        m_undoStack.Clear();
        m_redoStack.Clear();
    }

    /// <summary>
    /// Leaves the redo stack untouched.
    /// </summary>
    protected void ClearUndoStack()
    {
        m_undoStack.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && m_components != null)
            m_components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        m_components = new Container();
    }

    /// <summary>
    /// Base for undoable edits; its private constructor lets only nested types derive from it. The
    /// constructor records overwrite mode, caret, anchor and, in wasModified,
    /// editor.selectionActive rather than the modified flag. RestoreCaret puts the selection state
    /// back first, then the caret.
    /// </summary>
    private abstract class EditCommand
    {
        protected TextPosition caret;
        protected TextPosition anchor;
        protected bool wasModified;
        protected bool wasExtending;

        public abstract void Undo(UndoableEditor editor);
        public abstract void Redo(UndoableEditor editor);

        private EditCommand(UndoableEditor editor)
        {
            wasExtending = editor.OverwriteMode;
            caret = editor.CursorPosition;
            wasModified = editor.selectionActive;
            anchor = editor.SelectionAnchor;
        }

        protected void RestoreCaret(UndoableEditor editor)
        {
            editor.SetSelection(wasModified, anchor);
            editor.MoveCursorTo(caret, ReadonlyTextBrowser.CursorMoveHint.Unspecified);
        }

        /// <summary>
        /// Replacement within one line. Redo stores what ReplaceInLine returns as m_oldText, and
        /// Undo swaps m_newText.Length characters back to it. Execute always runs Redo first, so
        /// m_oldText is set before any Undo.
        /// </summary>
        public class ReplaceTextEdit : EditCommand
        {
            private string m_oldText;
            private string m_newText;
            private int m_line;
            private int m_column;
            private int m_length;

            public ReplaceTextEdit(UndoableEditor editor, int line, int column, int length, string text) : base(editor)
            {
                m_newText = text;
                m_line = line;
                m_length = length;
                m_column = column;
            }

            public override void Undo(UndoableEditor editor)
            {
                editor.Editor.ReplaceInLine(m_line, m_column, m_newText.Length, m_oldText, LineEnding.CarriageReturnLineFeed);
                editor.OnSingleLineChanged(m_line, m_column, m_newText.Length, m_oldText.Length);
                RestoreCaret(editor);
            }

            public override void Redo(UndoableEditor editor)
            {
                m_oldText = editor.Editor.ReplaceInLine(m_line, m_column, m_length, m_newText, LineEnding.CarriageReturnLineFeed);
                editor.OnSingleLineChanged(m_line, m_column, m_oldText.Length, m_newText.Length);
                editor.selectionActive = false;
                // The caret goes right after the inserted text: column 4 plus 3 characters gives
                // column 7.
                editor.SetCursorColumn(m_column + m_newText.Length);
                editor.InvalidateLine(m_line);
                editor.RecalculateLayout();
            }
        }

        /// <summary>
        /// Replacement between the positions m_start and m_oldEnd, which ChangeTextCore has already
        /// put in order.
        /// </summary>
        public class RangeEdit : EditCommand
        {
            private TextPosition m_start;
            private TextPosition m_oldEnd;
            private TextPosition m_newEnd;
            private string m_removedText;
            private string m_text;
            private bool m_preserveIndent;

            public RangeEdit(UndoableEditor editor, TextPosition start, TextPosition end, string text, bool preserveIndent) : base(editor)
            {
                m_start = start;
                m_oldEnd = end;
                m_text = text;
                m_preserveIndent = preserveIndent;
            }

            /// <summary>
            /// Captures the text being removed before deleting it, then inserts the new text;
            /// InsertText's returned position becomes m_newEnd, the end of what is now there. With
            /// no new text, the range collapses to m_start.
            /// </summary>
            public override void Redo(UndoableEditor editor)
            {
                TextPosition position = caret;
                if (m_start != m_oldEnd)
                {
                    m_removedText = editor.Editor.GetTextBetween(m_start, m_oldEnd, null);
                    editor.DeleteRange(m_start, m_oldEnd);
                }
                if (m_text != null && m_text != "")
                {
                    position = editor.Editor.InsertText(m_start, m_text, m_preserveIndent);
                    m_newEnd = position;
                }
                else
                {
                    m_newEnd = position = m_start;
                }
                editor.OnRangeChanged(m_start, m_oldEnd, m_newEnd);
                editor.RecalculateLayout();
                editor.MoveCursorTo(position, ReadonlyTextBrowser.CursorMoveHint.Unspecified);
                editor.InvalidateView();
                editor.selectionActive = false;
            }

            /// <summary>
            /// Deletes the inserted range, puts the captured text back with indent preservation off
            /// so it returns unchanged, and reports the change with the old and new ends swapped.
            /// </summary>
            public override void Undo(UndoableEditor editor)
            {
                if (m_start != m_newEnd)
                    editor.DeleteRange(m_start, m_newEnd);
                if (m_removedText != null && m_removedText != "")
                    editor.Editor.InsertText(m_start, m_removedText, false);
                editor.OnRangeChanged(m_start, m_newEnd, m_oldEnd);
                RestoreCaret(editor);
            }
        }

        /// <summary>
        /// Indents or unindents the lines that were selected when the command was built.
        /// </summary>
        public class IndentEdit : EditCommand
        {
            private int m_amount;
            private ReadonlyTextBrowser.LineRange m_range;
            private string[] m_removed;

            public IndentEdit(UndoableEditor editor, int amount) : base(editor)
            {
                m_range = editor.SelectedLines;
                m_amount = amount;
            }

            private void Apply(UndoableEditor editor, int amount)
            {
                if (amount > 0)
                {
                    // A positive amount puts that many tabs at column 0 of each line.
                    string tabs = new string('\t', amount);
                    for (int line = m_range.First; line <= m_range.Last; line++)
                    {
                        editor.Editor.ReplaceInLine(line, 0, 0, tabs, LineEnding.CarriageReturnLineFeed);
                        editor.OnSingleLineChanged(line, 0, 0, tabs.Length);
                        editor.InvalidateLine(line);
                        editor.RecalculateLayout();
                    }
                    return;
                }

                if (amount < 0)
                {
                    // One removed prefix per line, indexed by line minus First and kept for Undo.
                    m_removed = new string[m_range.Count];
                    for (int line = m_range.First; line <= m_range.Last; line++)
                    {
                        // The appended blank and tab mean that reads just past the real text find
                        // a blank and then a tab.
                        string text = editor.Editor.GetLineText(line) + " \t";
                        int position = 0;
                        // Each step removes one indent level: a single tab, or a run of up to
                        // TabSize blanks; any other character ends the scan. Example with TabSize
                        // 4: "    x" scans to position 4.
                        for (int step = 0; step < -amount; step++)
                        {
                            if (text[position] == '\t')
                            {
                                position++;
                            }
                            else
                            {
                                if (text[position] != ' ')
                                    break;
                                for (int space = 0; space < editor.TabSize; space++)
                                {
                                    if (text[++position] != ' ')
                                        break;
                                }
                            }
                        }
                        // Clamping to the real line length keeps the added characters out of the
                        // removal. Example: line "  " with TabSize 4 scans "   \t" to position 3,
                        // which is clamped to 2.
                        if (position >= text.Length - 2)
                            position = text.Length - 2;

                        m_removed[line - m_range.First] = editor.Editor.ReplaceInLine(line, 0, position, "", LineEnding.CarriageReturnLineFeed);
                        editor.OnSingleLineChanged(line, 0, position, 0);
                        editor.InvalidateLine(line);
                        editor.RecalculateLayout();
                    }
                }
            }

            public override void Redo(UndoableEditor editor)
            {
                Apply(editor, m_amount);
            }

            /// <summary>
            /// An unindent is undone by reinserting the saved prefixes; an indent is undone by
            /// running Apply with the opposite amount, which removes the tabs it added.
            /// </summary>
            public override void Undo(UndoableEditor editor)
            {
                if (m_amount < 0)
                {
                    for (int line = m_range.First; line <= m_range.Last; line++)
                    {
                        editor.Editor.ReplaceInLine(line, 0, 0, m_removed[line - m_range.First], LineEnding.CarriageReturnLineFeed);
                        editor.OnSingleLineChanged(line, 0, 0, m_removed[line - m_range.First].Length);
                    }
                }
                else
                {
                    Apply(editor, -m_amount);
                }
                RestoreCaret(editor);
            }
        }

        /// <summary>
        /// Inserts the prefix at column 0 of each covered line.
        /// </summary>
        public class InsertLinesEdit : EditCommand
        {
            private string m_prefix;
            private int m_firstLine;
            private int m_lastLine;

            public InsertLinesEdit(UndoableEditor editor, string prefix) : base(editor)
            {
                m_prefix = prefix;
                if (wasModified)
                {
                    if (caret.Line < anchor.Line)
                    {
                        m_firstLine = caret.Line;
                        m_lastLine = anchor.Column == 0 ? anchor.Line - 1 : anchor.Line;
                    }
                    else
                    {
                        m_firstLine = anchor.Line;
                        m_lastLine = caret.Column == 0 ? caret.Line - 1 : caret.Line;
                    }
                    return;
                }
                m_firstLine = m_lastLine = caret.Line;
            }

            public override void Redo(UndoableEditor editor)
            {
                for (int line = m_firstLine; line <= m_lastLine; line++)
                {
                    editor.Editor.ReplaceInLine(line, 0, 0, m_prefix, LineEnding.CarriageReturnLineFeed);
                    editor.OnSingleLineChanged(line, 0, 0, m_prefix.Length);
                }
                editor.InvalidateView();
            }

            public override void Undo(UndoableEditor editor)
            {
                for (int line = m_firstLine; line <= m_lastLine; line++)
                {
                    // Removes prefix.Length characters at column 0, matching what Redo inserted.
                    editor.Editor.ReplaceInLine(line, 0, m_prefix.Length, "", LineEnding.CarriageReturnLineFeed);
                    editor.OnSingleLineChanged(line, 0, m_prefix.Length, 0);
                }
                RestoreCaret(editor);
            }
        }

        /// <summary>
        /// Covers the same line range as InsertLinesEdit and removes the prefix where it is the
        /// first non-blank text of a line.
        /// </summary>
        public class RemoveTextEdit : EditCommand
        {
            private string m_prefix;
            private int m_firstLine;
            private int m_lastLine;
            private int[] m_offsets;

            public RemoveTextEdit(UndoableEditor editor, string prefix) : base(editor)
            {
                m_prefix = prefix;
                if (wasModified)
                {
                    if (caret.Line < anchor.Line)
                    {
                        m_firstLine = caret.Line;
                        m_lastLine = anchor.Column == 0 ? anchor.Line - 1 : anchor.Line;
                    }
                    else
                    {
                        m_firstLine = anchor.Line;
                        m_lastLine = caret.Column == 0 ? caret.Line - 1 : caret.Line;
                    }
                    return;
                }
                m_firstLine = m_lastLine = caret.Line;
            }

            public override void Redo(UndoableEditor editor)
            {
                // Offsets are recomputed on every Redo and remembered per line, with -1 for lines
                // lacking the prefix, so Undo reinserts at the same columns and skips lines left
                // untouched.
                m_offsets = new int[m_lastLine - m_firstLine + 1];
                for (int line = m_firstLine; line <= m_lastLine; line++)
                {
                    int offset = FindCommentPrefix(editor.Lines.GetLineText(line), m_prefix);
                    m_offsets[line - m_firstLine] = offset;
                    if (offset != -1)
                    {
                        editor.Editor.ReplaceInLine(line, offset, m_prefix.Length, "", LineEnding.CarriageReturnLineFeed);
                        editor.OnSingleLineChanged(line, offset, m_prefix.Length, 0);
                    }
                }
                editor.InvalidateView();
            }

            public override void Undo(UndoableEditor editor)
            {
                for (int line = m_firstLine; line <= m_lastLine; line++)
                {
                    int offset = m_offsets[line - m_firstLine];
                    if (offset == -1)
                        continue;
                    editor.Editor.ReplaceInLine(line, offset, 0, m_prefix, LineEnding.CarriageReturnLineFeed);
                    editor.OnSingleLineChanged(line, offset, 0, m_prefix.Length);
                }
                RestoreCaret(editor);
            }
        }
    }

    private enum EditMode : int
    {
        Normal = 0,
        Alternate = 1,
        Extended = 2,
    }

    /// <summary>
    /// Listeners get the column where the change began on the line, plus its old and new lengths.
    /// </summary>
    public delegate void LineChangedHandler(UndoableEditor sender, int lineNumber, int column, int oldLength, int newLength);
    public delegate void RangeChangedHandler(UndoableEditor sender, TextPosition start, TextPosition oldEnd, TextPosition newEnd);
    public delegate void ModifiedChangedHandler(UndoableEditor sender, bool modified);
}
