/*
 * Defines the node types that mark foldable or outlined spans of source, each holding a Start
 * point and an End point. Several kinds are built with SourcePoint.Empty as the end, and TrySetEnd
 * fills it in later, reporting whether the span covers at least one line. CreateInfo turns a node
 * into an OutlineNode: Summary supplies the collapsed text, Kind the name, IsIncluded the
 * inclusion flag, and a caller-supplied clipper adjusts both ends of the range. DisplayText
 * carries a main text and an optional detail, which are joined with a space for display.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;

public abstract partial class PreprocessorSyntaxNode
{
    public readonly SourcePoint Start;
    /// <summary>
    /// Unlike Start, End is writable so that TrySetEnd can set it after construction.
    /// </summary>
    public SourcePoint End;
    public abstract string Kind { get; }

    public virtual DisplayText Summary => new DisplayText("...");

    public virtual bool IsCollapsible => false;

    public bool HasEnd => End.IsValid;

    public virtual bool IsIncluded(DocumentHighlightContext context) => false;

    public virtual string DisplayName
    {
        get
        {
            var type = GetType().Name;
            return KeyValueSplitter.AfterLast(type, '.', type);
        }
    }

    public virtual bool TrySetEnd(SourcePoint pos)
    {
        End = pos;
        return LineCount > 0;
    }

    /// <summary>
    /// Zero when either point is invalid; an end before the start is clamped to zero rather than
    /// going negative.
    /// </summary>
    public int LineCount => Start.IsValid && End.IsValid ? Math.Max(End.Coordinates.Line - Start.Coordinates.Line, 0) : 0;

    public PreprocessorSyntaxNode(SourcePoint start, SourcePoint end)
    {
        Start = start;
        End = end;
    }
    public override string ToString()
    {
        return string.Format("{0}: {1}", DisplayName, Range);
    }

    public SourceRange Range => new SourceRange(Start.Coordinates, End.Coordinates);
    public virtual SourceRange GetRange(HighlightStyle hs) => Range;

    public virtual DisplayText GetSummary(CodeOutline.LabelOptions language) => Summary;

    public virtual OutlineNode CreateInfo(DocumentHighlightContext context, Func<SourceCoordinates, SourceCoordinates> clipper)
    {
        // Spans shorter than one line produce no outline entry, only the default value.
        if (LineCount == 0)
            return default(OutlineNode);
        // The collapsed text falls back to "..." only when FullText is null, which needs both Text
        // and Detail to be null.
        return new OutlineNode
        {
            collapsed = Summary.FullText ?? "...",
            name = Kind,
            included = IsIncluded(context),
            source_range = new SourceRange(clipper(Start.Coordinates), clipper(End.Coordinates))
        };
    }

    /// <summary>
    /// Immutable in practice: WithDetail returns a new value instead of changing this one.
    /// </summary>
    public struct DisplayText
    {
        public string Text;
        public string Detail;
        public DisplayText(string text, string detail = null)
        {
            Text = text;
            Detail = detail;
        }

        public string FullText
        {
            get
            {
                // A non-null but empty Detail still adds the space, so ("x", "") gives "x ".
                if (Detail != null)
                    return Text + " " + Detail;
                else
                    return Text;
            }
        }

        public override string ToString() => FullText;

        /// <summary>
        /// Appends to an existing non-empty detail with a space between: Detail "a" plus "b" gives
        /// "a b". A null or empty Detail is replaced outright.
        /// </summary>
        public DisplayText WithDetail(string detail)
        {
            if (!string.IsNullOrEmpty(Detail))
                return new DisplayText(Text, Detail + " " + detail);
            else
                return new DisplayText(Text, detail);
        }

        public string Split(out string detail)
        {
            detail = Detail;
            return Text;
        }
    }

    /// <summary>
    /// Outline node for a declared entity; it is always included whatever the context.
    /// </summary>
    public class BlockNode : PreprocessorSyntaxNode
    {
        public readonly Entity Source;
        public bool IsFolded;

        public BlockNode(SourcePoint start, SourcePoint end, Entity source, bool isFolded) : base(start, end)
        {
            Source = source;
            IsFolded = isFolded;
        }

        public override bool IsIncluded(DocumentHighlightContext context) => true;

        public override DisplayText Summary
        {
            get
            {
                // Unfolded blocks show the declaration's own folded text when it has one; folded
                // blocks always show the fixed brace label.
                if (!IsFolded)
                    return new DisplayText(Source.Declaration.FoldedText ?? "{ ... }");
                else
                    return new DisplayText("{ ... }");
            }
        }

        /// <summary>
        /// The declaration's symbol, described without scope, parameters or return type.
        /// </summary>
        public override string Kind => Localizer.Describe(Source.Declaration.Symbol, MemberFlags.OmitScope | MemberFlags.OmitParameters | MemberFlags.OmitReturnType);
    }

    public class RegionNode : PreprocessorSyntaxNode
    {
        public readonly string RegionName;

        /// <summary>
        /// Opens with an empty end; the matching end point arrives later through TrySetEnd.
        /// </summary>
        public RegionNode(SourcePoint start, string regionName) : base(start, SourcePoint.Empty)
        {
            RegionName = regionName;
        }

        public override DisplayText Summary => new DisplayText(RegionName.ReplaceIfNullOrEmpty("..."));

        public override string Kind => "#pragma region " + RegionName;
    }

    public partial class ConditionalGroupNode : PreprocessorSyntaxNode
    {
        /// <summary>
        /// Where the fold range begins, which can differ from Start when Info supplies its own
        /// location.
        /// </summary>
        private readonly SourceCoordinates foldStart;
        public readonly SourcePoint Closer;
        public readonly BlockInfo Info;
        public List<InitializerEntry> Entries;

        /// <summary>
        /// ExternBlockInfo keeps the default HasBody of false, so an extern group is not
        /// collapsible.
        /// </summary>
        public override bool IsCollapsible => Info?.HasBody ?? false;

        /// <summary>
        /// Set by TrySetEnd and read by CreateInfo for the right edge of the fold.
        /// </summary>
        private SourcePoint realEnd = SourcePoint.Empty;

        /// <summary>
        /// The node's Start is Info.Location when Info is given, otherwise the open point.
        /// </summary>
        public ConditionalGroupNode(SourcePoint open, SourcePoint closer, BlockInfo info) : base(info != null ? info.Location : open, SourcePoint.Empty)
        {
            Closer = closer;
            foldStart = open.Coordinates.WithCharDelta(-1);
            if (foldStart.Line != closer.Coordinates.Line)
            {
                foldStart = closer.Coordinates;
            }

            Info = info;
        }

        public override OutlineNode CreateInfo(DocumentHighlightContext context, Func<SourceCoordinates, SourceCoordinates> clipper)
        {
            // The base call still applies the one-line minimum. Only the range and the label are
            // replaced afterwards.
            var orig = base.CreateInfo(context, clipper);
            if (!orig.length_present)
                return orig;

            // Runs from foldStart to one character past realEnd, both passed through the clipper.
            orig.source_range = new SourceRange(clipper(foldStart), clipper(realEnd.Coordinates.WithCharDelta(1)));
            orig.collapsed = "{...}";
            return orig;
        }

        public bool HasInfo => Info != null;
        public override bool TrySetEnd(SourcePoint pos)
        {
            // realEnd keeps the position as passed, for the fold range. Only the end given to the
            // base, and so the line-count check, is moved by Offset(1), and only when Info is set.
            realEnd = pos;
            if (HasInfo)
                pos = pos.Offset(1);

            return base.TrySetEnd(pos);
        }

        public override DisplayText Summary => Info?.Summary ?? base.Summary;

        /// <summary>
        /// A group with no Info is named by a bare "{".
        /// </summary>
        public override string Kind => Info?.Name ?? "{";

        /// <summary>
        /// With no Info this gives a default DisplayText with null Text, unlike Summary, which
        /// falls back to "...".
        /// </summary>
        public override DisplayText GetSummary(CodeOutline.LabelOptions language) => Info?.CreateSummary(language) ?? default(DisplayText);

        /// <summary>
        /// Describes the construct that opened a group. Its Location becomes the group node's
        /// Start.
        /// </summary>
        public abstract class BlockInfo
        {
            public readonly SourcePoint Location;

            public abstract DisplayText Summary { get; }

            public abstract string Name { get; }

            public abstract DisplayText CreateSummary(CodeOutline.LabelOptions language);

            protected BlockInfo(SourcePoint location)
            {
                Location = location;
            }

            public virtual bool HasBody => false;
        }

        public class ExternBlockInfo : BlockInfo
        {
            public string ExternName;

            public ExternBlockInfo(SourcePoint location, string externName)
                : base(location) => ExternName = externName;

            /// <summary>
            /// Summary includes the braces while CreateSummary leaves them out: with ExternName "C"
            /// they give "extern C { ... }" and "extern C".
            /// </summary>
            public override DisplayText Summary => new DisplayText("extern " + ExternName + " { ... }");

            public override string Name => "extern";

            public override DisplayText CreateSummary(CodeOutline.LabelOptions language) => new DisplayText("extern " + ExternName);
        }

        /// <summary>
        /// One entry of an initializer. Its Start, Separator and End are kept separately because
        /// EntryNode begins its span at Separator.
        /// </summary>
        public abstract class InitializerEntry
        {
            public readonly SourcePoint Start;
            public readonly SourcePoint Separator;
            public readonly SourcePoint End;

            public abstract DisplayText Content { get; }

            protected InitializerEntry(SourcePoint start, SourcePoint separator, SourcePoint end)
            {
                Start = start;
                Separator = separator;
                End = end;
            }

            public virtual string Text => ToString();

            /// <summary>
            /// Sealed so that Text and ToString both come from Content.FullText.
            /// </summary>
            public sealed override string ToString() => Content.FullText;
        }

        public class LabelEntry : InitializerEntry
        {
            public readonly string Key;

            public LabelEntry(SourcePoint start, SourcePoint separator, SourcePoint end, string key)
                : base(start, separator, end) => Key = key;

            public override DisplayText Content => new DisplayText(Key + ":");
        }

        public class PairEntry : InitializerEntry
        {
            public readonly string Key;
            public readonly string Value;

            public PairEntry(SourcePoint start, SourcePoint separator, SourcePoint end, string key, string value)
                : base(start, separator, end)
            {
                Key = key;
                Value = value;
            }

            /// <summary>
            /// Value becomes the detail, so key "x" with value "1" displays as "x 1", and a null
            /// Value shows just the key.
            /// </summary>
            public override DisplayText Content => new DisplayText(Key, Value);
        }
    }

    public class CommentNode : PreprocessorSyntaxNode
    {
        public CommentNode(SourcePoint start, SourcePoint end) : base(start, end)
        {
        }

        public override DisplayText Summary => new DisplayText("/* ... */");

        /// <summary>
        /// Comments appear only when the highlight context asks for them.
        /// </summary>
        public override bool IsIncluded(DocumentHighlightContext context) => context.IncludeComments;

        public override string Kind => "$comment";
    }

    public class EntryNode : PreprocessorSyntaxNode
    {
        public readonly ConditionalGroupNode.InitializerEntry Entry;
        private readonly SourceCoordinates contentEnd;

        /// <summary>
        /// The span starts at the entry's Separator, not at its Start.
        /// </summary>
        public EntryNode(ConditionalGroupNode.InitializerEntry entry, SourcePoint end, SourceCoordinates contentEnd) : base(entry.Separator, end)
        {
            Entry = entry;
            this.contentEnd = contentEnd;
        }

        public override DisplayText Summary => new DisplayText("...");

        public override bool IsIncluded(DocumentHighlightContext context) => false;

        public override string Kind => Entry.Text;

        public bool IsContinuation => true;

        public override DisplayText GetSummary(CodeOutline.LabelOptions language) => Entry.Content;

        public override SourceRange GetRange(HighlightStyle hs)
        {
            // Header highlighting stops at contentEnd; every other style uses the full node range.
            if (hs == HighlightStyle.Header)
                return new SourceRange(Range.InclusiveStart, contentEnd);
            return base.GetRange(hs);
        }
    }

    public class GroupNode : PreprocessorSyntaxNode
    {
        public readonly GroupType Kind2;
        public readonly int Count;

        public GroupNode(SourcePoint start, SourcePoint end, GroupType kind, int count) : base(start, end)
        {
            Kind2 = kind;
            Count = count;
        }

        /// <summary>
        /// Any type other than IncludeGroup is labelled as defines: Count 3 with DefineGroup gives
        /// "3 defines".
        /// </summary>
        public override DisplayText Summary => new DisplayText(Count.ToString() + (Kind2 == GroupType.IncludeGroup ? " includes" : " defines"));

        /// <summary>
        /// Uses the enum member's name, for example "#IncludeGroup".
        /// </summary>
        public override string Kind => "#" + Kind2.ToString();

        public enum GroupType
        {
            IncludeGroup = 0,
            DefineGroup = 1,
        }
    }

    public class TaggedCommentNode : PreprocessorSyntaxNode
    {
        public readonly string Tag;
        public readonly string Text;

        public TaggedCommentNode(SourcePoint start, SourcePoint end, string tag, string text) : base(start, end)
        {
            Tag = tag;
            Text = text;
        }

        public override DisplayText Summary => new DisplayText(Text);

        /// <summary>
        /// The tag makes the kind specific, so tag "T" gives "$comment.T".
        /// </summary>
        public override string Kind => "$comment." + Tag;
    }

    public class DefineNode : PreprocessorSyntaxNode
    {
        public readonly string Name;
        public readonly ConditionalTracker.DefineFlags Flags;

        public DefineNode(SourcePoint start, string name, ConditionalTracker.DefineFlags flags) : base(start, SourcePoint.Empty)
        {
            Name = name;
            // The Tagged flag is always added to whatever flags are passed in.
            Flags = flags | ConditionalTracker.DefineFlags.Tagged;
        }

        public override DisplayText Summary => base.Summary;

        public override string Kind => "#define." + Name;

        /// <summary>
        /// Summary stays the base "...", while this gives "#define" with Name as detail, so
        /// FullText reads "#define NAME".
        /// </summary>
        public override DisplayText GetSummary(CodeOutline.LabelOptions language) => new DisplayText("#define", Name);
    }
}
