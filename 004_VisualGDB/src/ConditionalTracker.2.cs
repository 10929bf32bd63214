using System.Collections.Generic;

public static partial class ConditionalTracker
{
    private partial class ConditionalDirectiveTracker : BlockStack<PreprocessorSyntaxNode.DirectiveNode>
    {
        public ConditionalDirectiveTracker(IParseLogger logger) : base(logger)
        {
        }

        public void SetContext(OutlineNodeKey context)
        {
            _context = context;
        }

        public bool HandleDirective(string keyword, PreprocessorSyntaxNode.DirectiveNode.DirectiveKind kind, Lexer2.Token[] tokens, TokenInfo start, TokenInfo end)
        {
            if (kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.IfDef || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.IfNDef || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.If)
            {
                StartGroup(kind, keyword, start, tokens);
                return true;
            }

            if (kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.EndIf || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.Elif || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.Else)
            {
                // Elif and Else close the open branch and then open a new one; EndIf only closes.
                PreprocessorSyntaxNode.DirectiveNode node = CloseAt(NodePosition.At(end));
                // A closed block is marked in context only when the context has depth and the
                // block overlaps the context's offsets.
                if (node != null && _context.Depth > 0 && node.StartOffset >= _context.StartOffset && start.Offset <= _context.EndOffset)
                    node.IsInContext = true;

                if (kind != PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.EndIf)
                    StartGroup(kind, keyword, start, tokens);
                return true;
            }

            return false;
        }

        private void StartGroup(PreprocessorSyntaxNode.DirectiveNode.DirectiveKind kind, string keyword, TokenInfo start, Lexer2.Token[] tokens)
        {
            PendingConditional pending = new PendingConditional(kind, keyword, start, tokens);
            // A directive that ends in a line continuation is held back until ContinueGroup sees
            // its last line.
            if (!pending.IsPending)
            {
                Push(pending.Build());
                return;
            }
            _pending = pending;
        }

        public bool ContinueGroup(TokenInfo token, Lexer2.Token[] tokens)
        {
            if (_pending == null)
                return false;

            _pending.Continue(token, tokens);
            if (!_pending.IsPending)
            {
                Push(_pending.Build());
                _pending = null;
            }
            return true;
        }

        private partial class PendingConditional
        {
            public bool IsPending { get; private set; }

            public PendingConditional(PreprocessorSyntaxNode.DirectiveNode.DirectiveKind kind, string keyword, TokenInfo start, Lexer2.Token[] tokens)
            {
                _parts = new List<string>();
                _kind = kind;
                _keyword = keyword;
                _start = _end = start;
                for (int i = 1; i < tokens.Length; i++)
                {
                    // Token 0 is the keyword and is skipped. A trailing continuation marker sets
                    // the pending flag instead of being added as text.
                    if (i == tokens.Length - 1 && tokens[i].IsLineContinuation(start.LineText))
                        IsPending = true;
                    else
                        _parts.Add(tokens[i].GetText(start.LineText));
                }
            }

            public PreprocessorSyntaxNode.DirectiveNode Build()
            {
                return new PreprocessorSyntaxNode.DirectiveNode(_kind, _keyword, _start, _end, string.Join(" ", _parts.ToArray()));
            }

            public void Continue(TokenInfo token, Lexer2.Token[] tokens)
            {
                _end = token;
                bool pending = false;
                // Continuation lines have no keyword, so every token is kept, starting at index 0.
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (i == tokens.Length - 1 && tokens[i].IsLineContinuation(token.LineText))
                        pending = true;
                    else
                        _parts.Add(tokens[i].GetText(token.LineText));
                }
                IsPending = pending;
            }
        }
    }
}
