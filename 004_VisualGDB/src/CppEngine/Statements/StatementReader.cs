using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

namespace CppEngine.Statements
{
    /// <summary>
    /// Reads C/C++ statements from a stream of tokens. ParseStatement returns the statements one
    /// by one, with the statements nested in them, and null at the end of the input. A statement
    /// that cannot be read at the top level is skipped up to the token that stopped it.
    /// </summary>
    public class StatementReader : IDisposable
    {
        public delegate void StatementCallback(SyntaxNode statement);

        public readonly StatementFormattingSettings Settings;

        /// <summary>
        /// C++ rather than plain C: templates are read as such.
        /// </summary>
        internal readonly bool isEnabled;

        /// <summary>
        /// The input ends at a typing point, so blocks may be left open: a statement that cannot
        /// be read ends its block there instead of failing it.
        /// </summary>
        internal readonly bool isCompact;

        /// <summary>
        /// Set once a statement could not be read.
        /// </summary>
        internal bool hasErrors;

        readonly IEnumerator<LexerExtensions.TokenInfo> _Tokens;
        readonly StatementCallback _Callback;
        readonly SourceCoordinates _TypingPoint;
        readonly List<SyntaxException> _Errors = new List<SyntaxException>();
        LexerExtensions.TokenInfo _Current;
        bool _IsEnd;
        int _Depth;
        int _SkipCount;

        /// <summary>
        /// Each top-level statement is passed to callback (when given) as it is read. With a
        /// typing line and column (-1 for none), the input ends at that point.
        /// </summary>
        public StatementReader(IEnumerable<LexerExtensions.TokenInfo> tokens, bool isCPlusPlus, StatementFormattingSettings settings, StatementCallback callback, int typingLine, int typingColumn)
        {
            _Tokens = tokens.GetEnumerator();
            isEnabled = isCPlusPlus;
            Settings = settings;
            _Callback = callback;
            isCompact = typingLine >= 0;
            _TypingPoint = isCompact ? new SourceCoordinates(typingLine, Math.Max(typingColumn, 0)) : SourceCoordinates.Invalid;
            _IsEnd = true;
            Advance();
        }

        public LexerExtensions.TokenInfo CurrentToken
        {
            get { return _Current; }
        }

        public bool IsEnd
        {
            get { return _IsEnd; }
        }

        /// <summary>
        /// The statements that could not be read, with the token at which each one stopped.
        /// </summary>
        public IEnumerable<SyntaxException> Errors
        {
            get { return _Errors; }
        }

        static bool IsTrivia(LexerExtensions.TokenInfo token)
        {
            return token.Token.Type == Lexer2.TokenType.Comment || token.Token.Type == Lexer2.TokenType.Whitespace;
        }

        bool ReadToken()
        {
            if (!_Tokens.MoveNext())
                return false;
            var token = _Tokens.Current;
            if (isCompact && token.Start >= _TypingPoint)
                return false;
            _Current = token;
            return true;
        }

        /// <summary>
        /// Moves to the next token that is not a comment. Returns false, and leaves the last token
        /// current, at the end of the input.
        /// </summary>
        public bool Advance()
        {
            do
            {
                if (!ReadToken())
                {
                    _IsEnd = true;
                    return false;
                }
            }
            while (IsTrivia(_Current));

            _IsEnd = false;
            return true;
        }

        /// <summary>
        /// Moves past comments at the current position.
        /// </summary>
        public void SkipLeadingComments()
        {
            if (!_IsEnd && IsTrivia(_Current))
                Advance();
        }

        /// <summary>
        /// Called where a statement is followed by a token that cannot continue it; at the top
        /// level that token is then skipped.
        /// </summary>
        internal void IncrementSkipCount()
        {
            _SkipCount++;
        }

        public SyntaxNode ParseStatement()
        {
            SkipLeadingComments();
            bool topLevel = _Depth == 0;
            while (!_IsEnd)
            {
                int skipCount = _SkipCount;
                SyntaxNode result;
                _Depth++;
                try
                {
                    result = ParseStatementCore();
                }
                catch (SyntaxException ex)
                {
                    hasErrors = true;
                    _Errors.Add(ex);
                    result = null;
                }
                finally
                {
                    _Depth--;
                }

                if (result != null)
                {
                    if (topLevel && _Callback != null)
                        _Callback(result);
                    return result;
                }

                if (!topLevel || _SkipCount == skipCount)
                    return null;

                hasErrors = true;
                Advance();
            }

            return null;
        }

        SyntaxNode ParseStatementCore()
        {
            switch (_Current.Value)
            {
                case "{":
                    return StatementBlock.ParseBlock(this);
                case "if":
                    return ScopedStatementList.ParseIfElseChain(this);
                case "while":
                case "for":
                case "switch":
                case "do":
                    return StatementNode.ParseLoop(this);
                case "return":
                    return ReturnStatement.ParseReturn(this);
                case "break":
                case "continue":
                case "case":
                case "default":
                    return FlowControlStatement.ParseFlowControl(this);
                case "try":
                    return TryStatement.ParseTry(this);
                case "class":
                case "struct":
                case "union":
                    return ClassDeclaration.ParseClassOrStruct(this);
                case "enum":
                    return EnumDeclaration.ParseEnum(this);
                case "typedef":
                    return TypedefDeclaration.ParseTypedef(this);
                case "template":
                    return TemplateDeclaration.ParseTemplate(this);
                case "namespace":
                    return NamespaceDeclaration.ParseNamespace(this);
                default:
                    return ExpressionStatement.ParseStatement(this);
            }
        }

        public void Dispose()
        {
            _Tokens.Dispose();
        }
    }
}
