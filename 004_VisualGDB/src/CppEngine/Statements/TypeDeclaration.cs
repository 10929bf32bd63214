/*
 * Base for class, struct, union and enum nodes. It holds the keyword, the optional name, the
 * declarators and the terminator. The node spans from the keyword to the terminator. Subclasses
 * supply the body coordinates and the children. Format places the keyword, then spaces the name,
 * then formats each child block with the type line-break mode, then trims the space before a final
 * ';'.
 */
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

namespace CppEngine.Statements
{
    /// <summary>
    /// A class, struct, union or enum: the keyword, the name, the declarators after the body and
    /// the terminating ';'.
    /// </summary>
    public abstract class TypeDeclaration : SyntaxNode
    {
        public readonly LexerExtensions.TokenInfo Keyword;
        public readonly Expression TypeName;
        public readonly Expression Declarators;
        public readonly LexerExtensions.TokenInfo Terminator;

        protected TypeDeclaration(LexerExtensions.TokenInfo keyword, Expression name, Expression declarators, LexerExtensions.TokenInfo terminator)
        {
            Keyword = keyword;
            TypeName = name;
            Declarators = declarators;
            Terminator = terminator;
        }

        public override LexerExtensions.TokenInfo FirstToken
        {
            get { return Keyword; }
        }

        public override LexerExtensions.TokenInfo LastToken
        {
            get { return Terminator; }
        }

        /// <summary>
        /// An unnamed type has no TypeName and reports SourceCoordinates.Invalid.
        /// </summary>
        public virtual SourceCoordinates NameStart
        {
            get { return TypeName == null ? SourceCoordinates.Invalid : TypeName.FirstToken.Start; }
        }

        public abstract SourceCoordinates BodyStart { get; }

        public abstract SourceCoordinates BodyEnd { get; }

        /// <summary>
        /// A body block gets the line breaks set for types and its members one level of
        /// indentation.
        /// </summary>
        public override void Format(StatementFormattingSettings settings, int indentation, EditBuffer buffer)
        {
            base.Format(settings, indentation, buffer);
            if (TypeName != null)
                TypeName.ApplySpacing(this, null, settings, indentation, buffer);

            // Only children that are StatementBlocks are formatted here. Their contents always get
            // one level, whatever IndentBlockContents says.
            foreach (var child in EnumerateChildren())
            {
                var body = child as StatementBlock;
                if (body != null)
                    body.FormatBody(settings, indentation, buffer, buffer.Dialect == Dialect.NewCode ? settings.NewLines.NewTypes : settings.NewLines.Types, 1);
            }

            // Like a do loop's terminator, a ';' that begins its own line keeps its place.
            if (Terminator.Value == ";" && !Terminator.IsFirstToken && settings.Spacing.RemoveBeforeSemicolons)
                buffer.MoveToWhitespace(Terminator, "");
        }
    }
}
