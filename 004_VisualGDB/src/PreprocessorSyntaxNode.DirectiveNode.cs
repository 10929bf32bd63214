/*
 * Models preprocessor conditional directives as outline nodes, together with the branch nodes that
 * label conditional groups. A directive node keeps its kind, keyword, condition text and line
 * position. Its highlight range starts at column 0 of its first line, and its StartOffset is the
 * byte offset that the tracker compares against skipped ranges. A branch node turns its keyword
 * and condition into a display label.
 */
using ZalmeZa.Editor.Coordinates;

public abstract partial class PreprocessorSyntaxNode
{
    public partial class DirectiveNode : PreprocessorSyntaxNode
    {
        public enum DirectiveKind
        {
            Other,
            If,
            IfDef,
            IfNDef,
            Elif,
            Else,
            EndIf,
        }

        public readonly DirectiveKind Directive;
        /// <summary>
        /// Byte offset of the directive's line in the file.
        /// </summary>
        public readonly int StartOffset;
        /// <summary>
        /// Set when the branch lies in a range that the preprocessor skipped, i.e. it is inactive.
        /// </summary>
        public bool IsInContext;
        private readonly string _keyword;
        private readonly string _text;
        private readonly SourceCoordinates _start;

        public static DirectiveKind ParseKind(string keyword)
        {
            DirectiveKind kind;
            switch (keyword)
            {
                case "if":
                    kind = DirectiveKind.If;
                    break;
                case "ifdef":
                    kind = DirectiveKind.IfDef;
                    break;
                case "ifndef":
                    kind = DirectiveKind.IfNDef;
                    break;
                case "elif":
                    kind = DirectiveKind.Elif;
                    break;
                case "else":
                    kind = DirectiveKind.Else;
                    break;
                case "endif":
                    kind = DirectiveKind.EndIf;
                    break;
                default:
                    kind = DirectiveKind.Other;
                    break;
            }
            return kind;
        }

        public override bool TrySetEnd(SourcePoint position)
        {
            // The base result is discarded, so setting the end is always reported as successful.
            base.TrySetEnd(position);
            return true;
        }

        /// <summary>
        /// The base node is positioned at the end of the directive's last line with an empty end;
        /// the actual end is set later through TrySetEnd.
        /// </summary>
        public DirectiveNode(DirectiveKind kind, string keyword, SourceText.SourceLine start, SourceText.SourceLine end, string text) : base(SourcePoint.EndOfLine(end), SourcePoint.Empty)
        {
            Directive = kind;
            StartOffset = start.ByteOffset;
            _keyword = keyword;
            // Column 0 of the first line is kept so that highlighting can cover the whole
            // directive text.
            _start = new SourceCoordinates(start.Line, 0);
            _text = text;
        }

        public override DisplayText GetSummary(CodeOutline.LabelOptions options)
        {
            // Shows the keyword with the directive's joined condition text as detail.
            return new DisplayText(_keyword, _text);
        }

        public override SourceRange GetRange(HighlightStyle kind)
        {
            // Default and header highlights run from the start of the directive's first line to
            // the node's end; other styles use the base range.
            if (kind == HighlightStyle.Default || kind == HighlightStyle.Header)
                return new SourceRange(_start, Range.ExclusiveEnd);
            return base.GetRange(kind);
        }

        public override DisplayText Summary => new DisplayText("/* ... */", null);

        public override string Kind => "#" + _keyword;
    }

    public partial class ConditionalGroupNode : PreprocessorSyntaxNode
    {
        public partial class ConditionalBranchNode : BlockInfo
        {
            private readonly string _keyword;
            private readonly string _condition;

            public ConditionalBranchNode(SourcePoint position, string keyword, string condition) : base(position)
            {
                _keyword = keyword;
                _condition = condition;
            }

            public override bool HasBody => true;

            public DisplayText Label
            {
                get
                {
                    // "else" has no condition; class, struct, enum and union show their name
                    // unbracketed; anything else is bracketed, e.g. "if" with "X > 1" gives "if (X
                    // > 1)".
                    if (_keyword == "else")
                        return new DisplayText(_keyword, null);
                    if (_keyword == "class" || _keyword == "struct" || _keyword == "enum" || _keyword == "union")
                        return new DisplayText(_keyword, _condition);
                    return new DisplayText(_keyword, "(" + _condition + ")");
                }
            }

            /// <summary>
            /// The collapsed form appends "{ ... }" as detail to the label.
            /// </summary>
            public override DisplayText Summary => Label.WithDetail("{ ... }");

            public override string Name => _keyword;

            public override DisplayText CreateSummary(CodeOutline.LabelOptions options)
            {
                return Label;
            }
        }
    }
}
