/*
 * Turns unified-diff text attached to patch files into line-range edits on the matching documents.
 * ApplyEdits gets patch files from EditMapper.MapPatches and groups them by source path. For each
 * patch file, DiffHunk.Parse splits its diff lines into hunks, and Locate places each hunk in the
 * file's lines, first matching the text exactly and then ignoring leading whitespace. A hunk that
 * cannot be placed at exactly one position raises PatchException, which rejects the whole group.
 * Hunks that were placed are checked again line by line and cut by CreateCoarseTextEdits into
 * CoarseTextEdit ranges that are handed to the EventContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using MeldeTia.Tools;

/// <summary>
/// Decodes unified diff hunks, maps them onto the original files and converts them into coarse text edits
/// </summary>
public class DiffPatcher
{
    public Document[] Files;
    public IDocumentHost Context;

    public DiffPatcher(Document[] files, IDocumentHost context)
    {
        Files = files;
        Context = context;
    }

    /// <summary>
    /// Maps the hunks of every patched file and applies the resulting edits.
    /// Files whose hunks cannot be mapped are reported as rejected edits.
    /// </summary>
    public void ApplyEdits(int excerptLines, Document[] documents, EventContext context, out RejectedEdit[] RejectedEdits)
    {
        var patchFiles = EditMapper.MapPatches(documents, Files);
        var rejectedEdits = new List<RejectedEdit>();

        // Patch files without a source share the default path key and so fall into one group.
        foreach (var currentFile in patchFiles.GroupBy(t => t.Source?.Path ?? default(DocumentPath)))
        {
            var hunksInFile = new List<MappedHunk>();
            bool shouldSkipFile = false;
            foreach (var patchFile in currentFile)
            {
                try
                {
                    hunksInFile.AddRange(MapHunks(patchFile));
                }
                catch (Exception ex)
                {
                    // One failing patch file marks its whole group to be skipped, and a rejection
                    // is recorded for each patch file that failed.
                    shouldSkipFile = true;
                    rejectedEdits.Add(new RejectedEdit(patchFile.Title, ex.Message));
                }
            }

            if (!shouldSkipFile)
            {
                // Edits are built only when every patch file in the group mapped; all collected
                // hunks are checked against the lines of the group's first patch file.
                foreach (var edit in CreateCoarseTextEdits(currentFile.First(), hunksInFile))
                {
                    context.AddEdit(edit);
                }
            }
        }

        RejectedEdits = rejectedEdits.ToArray();
    }

    private MappedHunk[] MapHunks(PatchFile file)
    {
        // The patch file's Targets are read as the diff lines.
        var hunks = DiffHunk.Parse(file.Targets);
        var results = new List<MappedHunk>();
        foreach (var hunk in hunks)
        {
            // A hunk made only of context lines changes nothing, so it is skipped without being
            // located.
            if (hunk.Lines.Any(t => t.Kind != DiffHunk.LineKind.Context))
            {
                var mapping = hunk.Locate(file);
                var exactMatch = mapping as DiffHunk.MappedHunkResult.ExactMatch;
                if (exactMatch != null)
                {
                    results.Add(new MappedHunk(hunk, exactMatch.Position, exactMatch.Indentation));
                }
                else
                {
                    // The rejection text is built from the kind of result; a hunk without an @@
                    // header, made of lines that come before the first @@, is reported as unnamed.
                    string message = string.IsNullOrEmpty(hunk.Header) ? "Unnamed hunk" : "Hunk " + hunk.Header;
                    var ambiguousMatch = mapping as DiffHunk.MappedHunkResult.AmbiguousMatch;
                    if (ambiguousMatch != null)
                    {
                        message += string.Format(" is ambiguous and corresponds to {0} possible locations. Rewrite the edit with more context.", ambiguousMatch.Candidates.Length);
                    }
                    else
                    {
                        var partialMatch = mapping as DiffHunk.MappedHunkResult.PartialMatch;
                        if (partialMatch != null)
                        {
                            message += " could not be mapped to the original file.";
                            // Empty MissingLines means every original line exists somewhere in the
                            // file but no contiguous run matches; when the patch file has a
                            // RelevantRange, the file's lines are described as an excerpt.
                            if (partialMatch.MissingLines.Length == 0)
                                message += " All original lines are found in the file, but not one after another.";
                            else if (file.RelevantRange != null)
                                message += string.Format(" {0} hunk lines were not found in the original file excerpt.", partialMatch.MissingLines.Length);
                            else
                                message += string.Format(" {0} hunk lines do not exist in the original file.", partialMatch.MissingLines.Length);
                        }
                        else
                        {
                            message += " failed to apply.";
                        }
                    }

                    // Throwing stops mapping the rest of this patch file; ApplyEdits catches the
                    // exception and records its message as a RejectedEdit.
                    throw new PatchException(message);
                }
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Takes in a list of already mapped unified diff hunks and converts them into a list of replacement line ranges
    /// </summary>
    private static List<CoarseTextEdit> CreateCoarseTextEdits(PatchFile document, List<MappedHunk> HunksWithLocations)
    {
        var edits = new List<CoarseTextEdit>();
        // Fixed options passed to IndentationInfo.Apply when added lines are re-indented.
        var indentOptions = new IndentOptions(4, false);
        // Hunks are handled in order of starting line, so the edits come out in file order.
        foreach (var hunk in HunksWithLocations.OrderBy(t => t.StartLine.Value))
        {
            IndentationInfo indentation = hunk.IndentDelta;
            // currentLine walks the original file; startLine and endLine hold the pending replaced
            // range [startLine, endLine), with -1 meaning nothing is pending.
            int currentLine = hunk.StartLine.Value;
            int startLine = -1;
            int endLine = -1;
            var newLines = new List<TaggedLine>();

            // Emits the pending range with its collected lines and resets the state; because it
            // runs at every context line and at the end, one hunk can yield several edits
            // separated by unchanged lines.
            void FlushPendingEdit()
            {
                if (startLine >= 0)
                {
                    edits.Add(new CoarseTextEdit(document.Source?.Path ?? default(DocumentPath), startLine, endLine, newLines.ToArray()));
                    startLine = -1;
                    endLine = -1;
                    newLines = new List<TaggedLine>();
                }
            }

            foreach (var line in hunk.Hunk.Lines)
            {
                if (line.Kind != DiffHunk.LineKind.Added)
                {
                    // Context and removed lines must still equal the file line at currentLine once
                    // both ends are trimmed, and a line past the end reads as empty; a mismatch
                    // throws here, outside the try in ApplyEdits, so it propagates to the caller.
                    string actualLine = DataExtensions.TryGet<string>(document.Lines, currentLine) ?? "";
                    if (actualLine.Trim() != line.Text.Trim())
                        throw new Exception(string.Format("Internal patcher error: mismatchign line #{0}. Expected: '{1}', got: '{2}'", currentLine + 1, line.Text, actualLine));
                }

                switch (line.Kind)
                {
                    case DiffHunk.LineKind.Context:
                        FlushPendingEdit();
                        currentLine++;
                        break;
                    // A removed line widens the pending range by one; e.g. a hunk at 10 with ' a',
                    // '-b', '+B', ' c' skips 10, sets the range 11..12, collects B, and the final
                    // context flushes 11..12 => [B].
                    case DiffHunk.LineKind.Removed:
                        if (startLine < 0)
                            startLine = currentLine;
                        endLine = currentLine + 1;
                        currentLine++;
                        break;
                    case DiffHunk.LineKind.Added:
                        // An added line with nothing pending opens an empty range at currentLine,
                        // a pure insertion; currentLine does not advance, so a removed line that
                        // follows widens the same range.
                        if (startLine < 0)
                        {
                            startLine = currentLine;
                            endLine = currentLine;
                        }
                        // When the relaxed match found shifted leading whitespace, the added text
                        // goes through indentation.Apply; otherwise it is kept as written.
                        string text = indentation.IsShifted ? indentation.Apply(line.Text, indentOptions) : line.Text;
                        newLines.Add(new TaggedLine { Text = text, Kind = TaggedLineKind.New });
                        break;
                }
            }

            // Emits a change at the end of the hunk that no trailing context line closed.
            FlushPendingEdit();
        }

        return edits;
    }

    private struct DiffHunk
    {
        public string Header;
        public DiffLine[] Lines;

        public DiffHunk(string header, DiffLine[] lines)
        {
            Header = header;
            Lines = lines;
        }

        public override string ToString()
        {
            int added = 0;
            int removed = 0;
            if (Lines != null)
            {
                foreach (var line in Lines)
                {
                    if (line.Kind == LineKind.Added)
                        added++;
                    else if (line.Kind == LineKind.Removed)
                        removed++;
                }
            }

            return string.Format("@@{0}: +{1}, -{2}", Header, added, removed);
        }

        /// <summary>
        /// Splits the lines into hunks at each line that starts with '@@', keeping the rest of that
        /// line, trimmed, as the header; lines before the first marker form one hunk with a null
        /// header.
        /// </summary>
        public static DiffHunk[] Parse(string[] diffLines)
        {
            var hunks = new List<DiffHunk>();
            string header = null;
            var lines = new List<DiffLine>();
            bool hasHeader = false;

            void FlushHunk()
            {
                // A hunk with a header is kept even when it is empty; a hunk without one is kept
                // only when it has lines.
                if (hasHeader || lines.Count > 0)
                    hunks.Add(new DiffHunk(header, lines.ToArray()));
            }

            for (int i = 0; i < diffLines.Length; i++)
            {
                string line = diffLines[i];
                if (line.StartsWith("@@"))
                {
                    FlushHunk();
                    header = line.Substring(2).Trim();
                    lines = new List<DiffLine>();
                    hasHeader = true;
                }
                else if (line.Length == 0)
                {
                    // A fully empty line becomes an empty context line, except before the hunk's
                    // first line, where it is dropped.
                    if (lines.Count > 0)
                        lines.Add(new DiffLine(LineKind.Context, ""));
                }
                else
                {
                    char prefix = line[0];
                    string text = line.Substring(1);
                    // Context lines that are blank after the prefix are dropped while the hunk is
                    // still empty, so a hunk never starts with a whitespace-only context line; any
                    // prefix other than space, '+' or '-' throws and reports the zero-based index.
                    if (prefix == ' ')
                    {
                        if (lines.Count > 0 || text.Trim().Length > 0)
                            lines.Add(new DiffLine(LineKind.Context, text));
                    }
                    else if (prefix == '+')
                        lines.Add(new DiffLine(LineKind.Added, text));
                    else if (prefix == '-')
                        lines.Add(new DiffLine(LineKind.Removed, text));
                    else
                        throw new PatchException(string.Format("Invalid diff line at index {0}: '{1}'. Line must start with ' ', '+', or '-'.", i, line));
                }
            }

            FlushHunk();
            return hunks.ToArray();
        }

        /// <summary>
        /// The text the hunk expects in the original file: context and removed lines in diff order,
        /// with added lines left out.
        /// </summary>
        private string[] GetOriginalLines()
        {
            if (Lines == null)
                return new string[0];

            var result = new List<string>();
            foreach (var line in Lines)
            {
                if (line.Kind == LineKind.Context || line.Kind == LineKind.Removed)
                    result.Add(line.Text);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Slides the hunk's original lines over every start position and collects each start where
        /// all of them match; trailing whitespace is always ignored, and leading whitespace is
        /// ignored only when ignoreIndentation is set.
        /// </summary>
        private static MappedHunkResult MatchLines(PatchFile file, string[] originalLines, bool ignoreIndentation)
        {
            // A hunk with nothing to match, made only of added lines, cannot be placed and is
            // reported as a partial match with no found or missing lines.
            if (originalLines.Length == 0)
                return new MappedHunkResult.PartialMatch(new string[0], new string[0]);

            int fileLineCount = file.Lines.Length;
            int hunkLineCount = originalLines.Length;
            var matches = new List<LineIndex>();
            IndentationInfo indentation = default(IndentationInfo);

            // File lines are normalized once up front; a null line reads as empty.
            string[] fileLines = DataExtensions.ArraySelect<int, string>(Enumerable.Range(0, fileLineCount), i =>
            {
                string text = file.Lines[i]?.TrimEnd() ?? "";
                return ignoreIndentation ? text.TrimStart() : text;
            });

            // Starts end at fileLineCount - hunkLineCount so the window stays inside the file,
            // e.g. 10 file lines and a 3-line hunk try starts 0..7; a hunk longer than the file
            // tries none.
            for (int start = 0; start <= fileLineCount - hunkLineCount; start++)
            {
                bool matched = true;
                IndentationInfo candidateIndentation = default(IndentationInfo);
                for (int offset = 0; offset < hunkLineCount; offset++)
                {
                    string expected = originalLines[offset].TrimEnd();
                    if (ignoreIndentation)
                    {
                        if (fileLines[start + offset] != expected.TrimStart())
                        {
                            matched = false;
                            break;
                        }

                        // In relaxed mode the indentation pair is the leading whitespace of the
                        // first hunk line against that of the file line it matched; exact mode
                        // leaves it at its default.
                        if (offset == 0)
                        {
                            candidateIndentation = new IndentationInfo(Indentation.GetLeadingWhitespace(expected),
                                Indentation.GetLeadingWhitespace(file.Lines[start + offset]?.TrimEnd() ?? ""));
                        }
                    }
                    else if (fileLines[start + offset] != expected)
                    {
                        matched = false;
                        break;
                    }
                }

                if (matched)
                {
                    matches.Add(new LineIndex(start));
                    // When there are several matches, the indentation of the last match is the one
                    // kept.
                    indentation = candidateIndentation;
                }
            }

            if (matches.Count == 1)
                return new MappedHunkResult.ExactMatch(matches[0], indentation);
            if (matches.Count > 1)
                return new MappedHunkResult.AmbiguousMatch(matches.ToArray(), indentation);

            // With no match, each original line is classed as found or missing by whether its
            // normalized text occurs anywhere in the file, whatever its position.
            var knownLines = new HashSet<string>(fileLines, StringComparer.Ordinal);
            var foundLines = new List<string>();
            var missingLines = new List<string>();
            foreach (string line in originalLines)
            {
                string normalized = ignoreIndentation ? line.TrimEnd().TrimStart() : line.TrimEnd();
                if (knownLines.Contains(normalized))
                    foundLines.Add(line);
                else
                    missingLines.Add(line);
            }

            return new MappedHunkResult.PartialMatch(foundLines.ToArray(), missingLines.ToArray());
        }

        /// <summary>
        /// Locates the hunk in the file, first matching lines exactly and then ignoring indentation
        /// </summary>
        public MappedHunkResult Locate(PatchFile file)
        {
            string[] originalLines = GetOriginalLines();
            var exactResult = MatchLines(file, originalLines, false);
            if (exactResult is MappedHunkResult.ExactMatch)
                return exactResult;

            var relaxedResult = MatchLines(file, originalLines, true);
            if (relaxedResult is MappedHunkResult.ExactMatch)
                return relaxedResult;

            // An ambiguous exact result gives way to the relaxed one, which is then ambiguous too,
            // since every exact match also matches when indentation is ignored; a partial exact
            // result is kept, so the missing-line counts reflect exact text.
            if (!(exactResult is MappedHunkResult.PartialMatch))
                return relaxedResult;

            return exactResult;
        }

        public readonly struct DiffLine
        {
            public readonly LineKind Kind;
            public readonly string Text;

            public DiffLine(LineKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public override string ToString()
            {
                switch (Kind)
                {
                    case LineKind.Added:
                        return "+" + Text;
                    case LineKind.Removed:
                        return "-" + Text;
                    default:
                        return " " + Text;
                }
            }
        }

        /// <summary>
        /// The outcome of placing a hunk; callers test which concrete subclass they got.
        /// </summary>
        public abstract class MappedHunkResult
        {
            public readonly IndentationInfo Indentation;

            protected MappedHunkResult(IndentationInfo indentation)
            {
                Indentation = indentation;
            }

            public class ExactMatch : MappedHunkResult
            {
                public readonly LineIndex Position;

                public ExactMatch(LineIndex position, IndentationInfo indentation) : base(indentation)
                {
                    Position = position;
                }
            }

            public class PartialMatch : MappedHunkResult
            {
                public readonly string[] FoundLines;
                public readonly string[] MissingLines;

                /// <summary>
                /// A partial match always carries the default indentation.
                /// </summary>
                public PartialMatch(string[] foundLines, string[] missingLines) : base(default(IndentationInfo))
                {
                    FoundLines = foundLines;
                    MissingLines = missingLines;
                }
            }

            public class AmbiguousMatch : MappedHunkResult
            {
                /// <summary>
                /// Every matching start position, in ascending order.
                /// </summary>
                public readonly LineIndex[] Candidates;

                public AmbiguousMatch(LineIndex[] candidates, IndentationInfo indentation) : base(indentation)
                {
                    Candidates = candidates;
                }
            }
        }

        public enum LineKind
        {
            Context = 0,
            Added = 1,
            Removed = 2,
        }
    }

    /// <summary>
    /// A hunk mapped onto its starting line in the original file, together with the indentation delta
    /// </summary>
    private struct MappedHunk : IEquatable<MappedHunk>
    {
        public MappedHunk(DiffHunk hunk, LineIndex startLine, IndentationInfo indentDelta)
        {
            Hunk = hunk;
            StartLine = startLine;
            IndentDelta = indentDelta;
        }

        public DiffHunk Hunk { get; set; }
        public LineIndex StartLine { get; set; }
        public IndentationInfo IndentDelta { get; set; }

        public void Deconstruct(out DiffHunk hunk, out LineIndex startLine, out IndentationInfo indentDelta)
        {
            hunk = Hunk;
            startLine = StartLine;
            indentDelta = IndentDelta;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("MappedHunk { ");
            builder.Append("Hunk = ").Append(Hunk.ToString());
            builder.Append(", StartingLineNumber = ").Append(StartLine.ToString());
            builder.Append(", IndentationDelta = ").Append(IndentDelta.ToString());
            builder.Append(" }");
            return builder.ToString();
        }

        public static bool operator ==(MappedHunk left, MappedHunk right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(MappedHunk left, MappedHunk right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Combines the field hashes by multiply-and-add; DiffHunk uses default struct equality, so
        /// two hunks are equal only when their headers are equal and they share the same Lines
        /// array.
        /// </summary>
        public override int GetHashCode()
        {
            return (EqualityComparer<DiffHunk>.Default.GetHashCode(Hunk) * -1521134295
                    + EqualityComparer<LineIndex>.Default.GetHashCode(StartLine)) * -1521134295
                   + EqualityComparer<IndentationInfo>.Default.GetHashCode(IndentDelta);
        }

        public override bool Equals(object obj)
        {
            return obj is MappedHunk && Equals((MappedHunk)obj);
        }

        public bool Equals(MappedHunk other)
        {
            return EqualityComparer<DiffHunk>.Default.Equals(Hunk, other.Hunk)
                   && EqualityComparer<LineIndex>.Default.Equals(StartLine, other.StartLine)
                   && EqualityComparer<IndentationInfo>.Default.Equals(IndentDelta, other.IndentDelta);
        }
    }
}
