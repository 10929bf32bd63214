/*
 * Keeps the parts of a qualified name together so that they are spaced as one sequence.
 */
namespace CppEngine.Statements
{
    /// <summary>
    /// A qualified name, 'a::b::c': Head, then the '::' operators and inner names, then Name.
    /// </summary>
    public class ScopedName : SpacingRuleBase
    {
        public readonly Expression Head;
        public readonly Expression[] Rest;
        public readonly Expression Name;

        public ScopedName(Expression head, Expression[] rest, Expression name)
            : base(head.FirstToken, name.LastToken)
        {
            Head = head;
            Rest = rest;
            Name = name;
        }

        public override void ApplySpacing(SyntaxNode owner, ExpressionNode parent, StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            // Rebuilds the sequence in source order, so 'a::b::c' gives a, '::', b, '::', c, and
            // each '::' operator is spaced by its real neighbours.
            var parts = new Expression[Rest.Length + 2];
            parts[0] = Head;
            Rest.CopyTo(parts, 1);
            parts[parts.Length - 1] = Name;
            ApplySpacing(parts, owner, parent, settings, indentation, buffer);
        }
    }
}
