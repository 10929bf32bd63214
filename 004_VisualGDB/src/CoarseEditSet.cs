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
    private readonly CoarseTextEdit[] _edits;

    public CoarseEditSet(IEnumerable<CoarseTextEdit> edits)
    {
        // The sequence is copied once, so later changes to the source do not affect this set. A
        // null sequence throws.
        CoarseTextEdit[] editArray = edits != null ? edits.ToArray() : null;
        if (editArray == null)
            throw new ArgumentNullException(nameof(edits));
        _edits = editArray;
    }

    /// <summary>
    /// Rewrites NewLines in place. CoarseTextEdit is a struct, but the loop's copies share the
    /// NewLines arrays, so the stored edits change.
    /// </summary>
    public void ApplyInlineEdits(CompletionRequest request)
    {
        var runs = new List<DocumentRun>();
        foreach (var edit in _edits)
        {
            if (edit.NewLines == null)
                continue;

            for (int i = 0; i < edit.NewLines.Length; i++)
            {
                if (request.j.a)
                    request.c(i, edit.NewLines[i], runs);
                else
                    request.h(i, edit.NewLines[i], runs);

                if (runs.Count > 0)
                {
                    string line = edit.NewLines[i];
                    foreach (var run in runs)
                        line = line.Substring(0, run.d.InclusiveStart.CharOffset) + run.f + line.Substring(run.d.ExclusiveEnd.CharOffset);
                    edit.NewLines[i] = line;
                    // Runs are collected for one line and cleared before the next.
                    runs.Clear();
                }
            }
        }
    }

    public ChangeSet ApplyToText(string text, string fileName)
    {
        CoarseTextEdit[] sortedEdits = _edits.OrderBy(e => e.Start).ThenBy(e => e.Limit).ToArray();
        TextFormat format = TextFormat.a;

        // This shortcut handles ReplaceEntireFile, whose int.MaxValue Limit cannot serve as a real
        // line range.
        if (sortedEdits.Length == 1 && sortedEdits[0].Start == 0 && sortedEdits[0].Limit == int.MaxValue)
            return new ChangeSet(text, string.Join("\n", sortedEdits[0].NewLines), format);

        int lastLimit = -1;
        List<TextLine> lines = TextLine.f(text).ToList();
        var spans = new List<TextLayout.LineSpan>();
        int lineOffset = 0;

        foreach (var edit in sortedEdits)
        {
            // After sorting, ranges must not overlap. An edit may start exactly at the previous
            // Limit.
            if (edit.Start < lastLimit)
                throw new Exception(string.Format("Found overlapping edits to {0}: lines {1}..{2} after {3}", fileName, edit.Start + 1, edit.Limit, lastLimit + 1));

            lastLimit = edit.Limit;
            TextLine[] newLines = DataExtensions.ArraySelect<string, TextLine>(edit.NewLines, l => TextLine.h(l, false));

            if (newLines.Length == 0)
            {
                spans.Add(new TextLayout.LineSpan { c = edit.Start, d = edit.Start + lineOffset, g = edit.DeletedA });
                lines.RemoveRange(edit.Start + lineOffset, edit.DeletedA);
            }
            else if (edit.Start != edit.Limit)
            {
                string oldText = TextLine.l(DataExtensions.Slice<TextLine>(lines, edit.Start + lineOffset, edit.DeletedA));
                string newText = string.Join("\n", edit.NewLines);
                lines.RemoveRange(edit.Start + lineOffset, edit.DeletedA);

                // The replaced block is diffed to record finer spans. The diff's line counts must
                // agree with the edit's.
                var diff = new ChangeSet.TextDiff(oldText, newText);
                if (diff.d.a != edit.DeletedA)
                    throw new Exception("Inconsistent line counts");
                if (diff.b.a != edit.InsertedB)
                    throw new Exception("Inconsistent line counts");

                foreach (var span in diff.c)
                    spans.Add(new TextLayout.LineSpan { c = edit.Start + span.c, d = edit.Start + lineOffset + span.d, g = span.g, j = span.j });
            }
            else
            {
                spans.Add(new TextLayout.LineSpan { c = edit.Start, d = edit.Start + lineOffset, j = edit.InsertedB });
            }

            lines.InsertRange(edit.Start + lineOffset, newLines);
            lineOffset += edit.InsertedB - edit.DeletedA;
        }

        return new ChangeSet(ChangeSet.e1(text), ChangeSet.e1(TextLine.l(lines)), TextDiffHelper.MergeAdjacent(spans), format);
    }
}
