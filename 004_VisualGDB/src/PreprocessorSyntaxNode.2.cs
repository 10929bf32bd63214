using ZalmeZa.Editor.Coordinates;

public abstract partial class PreprocessorSyntaxNode
{
    public partial class DirectiveNode : PreprocessorSyntaxNode
    {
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

        public override bool Accept(NodePosition position)
        {
            // Always returns true, so a directive accepts any position whatever the base decides.
            base.Accept(position);
            return true;
        }

        public DirectiveNode(DirectiveKind kind, string keyword, TokenInfo start, TokenInfo end, string text) : base(NodePosition.After(end), NodePosition.Unknown)
        {
            Kind = kind;
            StartOffset = start.Offset;
            _keyword = keyword;
            // The range starts at column 0 of the directive line, so it takes in any leading
            // whitespace before '#'.
            _start = new SourceCoordinates(start.Line, 0);
            _text = text;
        }

        public override Caption GetSummary(CodeOutline.LabelOptions options)
        {
            return new Caption(_keyword, _text);
        }

        public override SourceRange GetRange(RangeKind kind)
        {
            // The default and header ranges start at the directive line; other kinds use the base
            // range.
            if (kind == RangeKind.Default || kind == RangeKind.Header)
                return new SourceRange(_start, Extent.End);
            return base.GetRange(kind);
        }

        public override Caption Placeholder => new Caption("/* ... */", null);

        public override string DirectiveText => "#" + _keyword;
    }

    public partial class ConditionalGroupNode : PreprocessorSyntaxNode
    {
        public partial class ConditionalBranchNode : BranchNodeBase
        {
            public ConditionalBranchNode(NodePosition position, string keyword, string condition) : base(position)
            {
                _keyword = keyword;
                _condition = condition;
            }

            public override bool IsBranch => true;

            public Caption Label
            {
                get
                {
                    if (_keyword == "else")
                        return new Caption(_keyword, null);
                    // For class, struct, enum and union the condition holds a name, so it is shown
                    // without parentheses.
                    if (_keyword == "class" || _keyword == "struct" || _keyword == "enum" || _keyword == "union")
                        return new Caption(_keyword, _condition);
                    return new Caption(_keyword, "(" + _condition + ")");
                }
            }

            public override Caption Footer => Label.WithSuffix("{ ... }");

            public override string Keyword => _keyword;

            public override Caption GetLabel(CodeOutline.LabelOptions options)
            {
                return Label;
            }
        }
    }
}
