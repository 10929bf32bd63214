/*
 * Holds a fixed array of line-range edits for one file and either rewrites their inserted lines in
 * place or applies all of them to the file's text as one ChangeSet. ApplyInlineEdits writes into
 * the NewLines arrays that the edits themselves hold, so calling it before ApplyToText makes the
 * rewritten lines part of the resulting text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using MeldeTia.Tools;

/// <summary>
/// A set of coarse text edits that can be applied to the text of a single file
/// </summary>
public class CoarseEditSet
{
    /// <summary>
    /// Kept in the order given; ApplyToText sorts a separate copy.
    /// </summary>
    private readonly CoarseTextEdit[] _edits;

    public CoarseEditSet(IEnumerable<CoarseTextEdit> edits)
    {
        // The sequence is enumerated once into an array, so a lazy source is not re-run on each
        // use.
        CoarseTextEdit[] editArray = edits != null ? edits.ToArray() : null;
        if (editArray == null)
            throw new ArgumentNullException(nameof(edits));
        _edits = editArray;
    }

    public void ApplyInlineEdits(CompletionRequest request)
    {
        var runs = new List<DocumentRun>();
        foreach (var edit in _edits)
        {
            if (edit.NewLines == null)
                continue;

            for (int i = 0; i < edit.NewLines.Length; i++)
            {
                // For each new line the request fills runs with indentation replacements, using
                // the tab or space variant as the request's indentation setting says; i is the
                // line's index within this edit.
                if (request.Indentation.UseTabs)
                    request.GetTabIndentationRuns(i, edit.NewLines[i], runs);
                else
                    request.GetSpaceIndentationRuns(i, edit.NewLines[i], runs);

                if (runs.Count > 0)
                {
                    string line = edit.NewLines[i];
                    // Each run replaces the characters from its inclusive start offset up to its
                    // exclusive end offset with its text; runs is cleared afterwards because the
                    // list is reused for the next line.
                    foreach (var run in runs)
                        line = line.Substring(0, run.Range.InclusiveStart.CharOffset) + run.Text + line.Substring(run.Range.ExclusiveEnd.CharOffset);
                    edit.NewLines[i] = line;
                    runs.Clear();
                }
            }
        }
    }

    /// <summary>
    /// The changes that the edits make to the text (the built ChangeSet compares the text before
    /// and after them line by line).
    /// </summary>
    public ChangeSet ApplyToText(string text, string fileName)
    {
        // Sorting by Start, then Limit, applies edits top to bottom and lets the overlap check
        // compare only against the previous edit's Limit.
        CoarseTextEdit[] sortedEdits = _edits.OrderBy(e => e.Start).ThenBy(e => e.Limit).ToArray();

        // A lone edit covering 0..int.MaxValue, as ReplaceEntireFile builds, replaces the text
        // outright, because removing int.MaxValue lines below would throw.
        if (sortedEdits.Length == 1 && sortedEdits[0].Start == 0 && sortedEdits[0].Limit == int.MaxValue)
            return new ChangeSet(text, string.Join("\n", sortedEdits[0].NewLines));

        int lastLimit = -1;
        // CRLF is folded to LF and the result is joined with LF; null text is treated as empty,
        // which gives one empty line.
        List<string> lines = (text ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        // lineOffset is the net count of lines added so far; it moves later starts past earlier
        // edits, e.g. edit 2..4 with one new line gives offset -1, so a later edit at 6 lands at
        // index 5.
        int lineOffset = 0;

        foreach (var edit in sortedEdits)
        {
            // An edit starting before the previous Limit overlaps it, while an edit starting
            // exactly at it is allowed; the message shows one-based line numbers.
            if (edit.Start < lastLimit)
                throw new Exception(string.Format("Found overlapping edits to {0}: lines {1}..{2} after {3}", fileName, edit.Start + 1, edit.Limit, lastLimit + 1));

            lastLimit = edit.Limit;
            lines.RemoveRange(edit.Start + lineOffset, edit.DeletedA);
            lines.InsertRange(edit.Start + lineOffset, edit.NewLines);
            lineOffset += edit.InsertedB - edit.DeletedA;
        }

        return new ChangeSet(text, string.Join("\n", lines));
    }
}
