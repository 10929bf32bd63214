using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Applies the edits that a formatter produced (clang-format, format-on-paste) to an open editor
/// as one undo step, then selects the range the formatter reports.
/// </summary>
static class CodeFormatter
{
    /// <summary>
    /// The edits are made from the last to the first, so the ranges of the earlier ones stay
    /// valid. Normalize edits get the line breaks of the line they start on. An editor that cannot
    /// be edited (not an EditorView) is left as it is.
    /// </summary>
    public static void ApplyChangeSet(EditorSession editor, IEnumerable<TextChange> edits, SourceRange? newSelection, string undoTitle)
    {
        var view = editor as EditorView;
        if (view == null || edits == null)
            return;

        var textEditor = editor as TextViewEditor;
        using (textEditor?.BeginCompoundAction(undoTitle))
        {
            foreach (var edit in edits.OrderByDescending(e => e.Range.InclusiveStart.Line).ThenByDescending(e => e.Range.InclusiveStart.CharOffset))
            {
                string text = edit.NewText ?? "";
                if (edit.LineEndings == TextChange.LineEndingMode.Normalize)
                {
                    string newLine = textEditor?.GetNewLineText(edit.Range.InclusiveStart.Line);
                    if (string.IsNullOrEmpty(newLine))
                        newLine = "\r\n";
                    text = text.Replace("\r\n", "\n").Replace("\n", newLine);
                }
                view.ReplaceTextInRange(edit.Range, text);
            }
        }

        if (newSelection.HasValue && textEditor != null)
            textEditor.Selection = newSelection.Value;
    }
}
