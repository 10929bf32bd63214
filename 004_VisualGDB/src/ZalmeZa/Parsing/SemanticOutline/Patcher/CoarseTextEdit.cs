/*
 * Defines the line-range edit that the patcher produces and CoarseEditSet applies: lines Start up
 * to, but not including, Limit of File are replaced by NewLines. TaggedLine lets a caller attach
 * an optional tag and kind to each new line; the TaggedLine constructor splits these into parallel
 * arrays, which are kept only when some line carries a value.
 */
using System;
using System.Linq;
using ZalmeZa.Documents;
using MeldeTia.Tools;

namespace ZalmeZa.Parsing.SemanticOutline.Patcher
{
    public struct TaggedLine
    {
        public string Text;
        public string Tag;
        public TaggedLineKind Kind;

        public static implicit operator TaggedLine(string text)
        {
            return new TaggedLine { Text = text };
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public struct CoarseTextEdit
    {
        public DocumentPath File;
        public int Start;
        public int Limit;
        public string[] NewLines;
        public string[] Tags;
        public TaggedLineKind[] LineKinds;

        /// <summary>
        /// Number of original lines replaced; zero for a pure insertion, where Start equals Limit.
        /// </summary>
        public int DeletedA => Limit - Start;

        public int InsertedB => NewLines.Length;

        public CoarseTextEdit(DocumentPath file, int start, int limit, string[] newLines)
        {
            // Every field is assigned before the range check, as a struct constructor must set
            // them all; a Limit below Start throws.
            Tags = null;
            LineKinds = null;
            File = file;
            Start = start;
            Limit = limit;
            NewLines = newLines;
            if (limit < start)
                throw new Exception(string.Format("Invalid line range: {0}..{1}", start, limit));
        }

        public CoarseTextEdit(DocumentPath file, int start, int limit, TaggedLine[] newLines)
            : this(file, start, limit, newLines != null ? DataExtensions.ArraySelect<TaggedLine, string>(newLines, l => l.Text) : null)
        {
            // Tags and LineKinds stay null unless at least one line has a non-null tag or a
            // non-default kind; when set, they line up index for index with NewLines.
            if (newLines != null && newLines.Any(l => l.Tag != null))
                Tags = DataExtensions.ArraySelect<TaggedLine, string>(newLines, l => l.Tag);

            if (newLines != null && newLines.Any(l => l.Kind != default(TaggedLineKind)))
                LineKinds = DataExtensions.ArraySelect<TaggedLine, TaggedLineKind>(newLines, l => l.Kind);
        }

        public override string ToString()
        {
            if (Start == Limit)
                return string.Format("Insert {0} lines @{1}", NewLines?.Length, Start);
            return string.Format("{0}..{1} => {2} lines", Start, Limit, NewLines?.Length);
        }

        /// <summary>
        /// Returns the edit itself so the call can be chained; an edit without new lines throws.
        /// </summary>
        public CoarseTextEdit ThrowIfInvalid()
        {
            if (NewLines == null)
                throw new Exception("Invalid edit request");
            return this;
        }

        /// <summary>
        /// A Limit of int.MaxValue marks the whole file; CoarseEditSet.ApplyToText treats it
        /// specially only when it is the sole edit.
        /// </summary>
        public static CoarseTextEdit ReplaceEntireFile(DocumentPath path, string[] newLines)
        {
            return new CoarseTextEdit(path, 0, int.MaxValue, newLines);
        }
    }
}
