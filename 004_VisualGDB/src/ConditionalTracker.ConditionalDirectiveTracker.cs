/*
 * Builds directive nodes for #if/#ifdef/#ifndef, #elif, #else and #endif and keeps them on the
 * inherited block stack. Opening directives push a node; #elif, #else and #endif close the
 * innermost block at the end of their line, and #elif and #else then push a new branch. A
 * directive ending in a line continuation is held as the single pending conditional until
 * ContinueGroup has been fed its following lines. A closing directive marks the node it closes
 * when that node falls inside the current context range set by SetContext. The context therefore
 * has to be set before the directives it should apply to are handled.
 */
using System.Collections.Generic;

public static partial class ConditionalTracker
{
    private partial class ConditionalDirectiveTracker : BlockStack<PreprocessorSyntaxNode.DirectiveNode>
    {
        /// <summary>
        /// Range set by SetContext; its start and end offsets are compared with directive byte
        /// offsets when blocks close.
        /// </summary>
        private OutlineNodeKey _context;
        /// <summary>
        /// Holds only one multi-line directive at a time; it is null whenever no continued
        /// directive is being collected.
        /// </summary>
        private PendingConditional _pending;

        public ConditionalDirectiveTracker(IOutlineLogger logger) : base(logger)
        {
        }

        public void SetContext(OutlineNodeKey context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns true when the keyword kind was a conditional directive and was consumed, and
        /// false for any other directive so the caller can handle it.
        /// </summary>
        public bool HandleDirective(string keyword, PreprocessorSyntaxNode.DirectiveNode.DirectiveKind kind, Lexer2.Token[] tokens, SourceText.SourceLine start, SourceText.SourceLine end)
        {
            if (kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.IfDef || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.IfNDef || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.If)
            {
                StartGroup(kind, keyword, start, tokens);
                return true;
            }

            if (kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.EndIf || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.Elif || kind == PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.Else)
            {
                // The block is closed at the end of the closing directive's last line, so a
                // continued closing directive is included in the block it closes.
                PreprocessorSyntaxNode.DirectiveNode node = CloseAt(SourcePoint.EndOfLine(end));
                // A closed block is marked in context only when the context (the last skipped
                // range) is not empty and the block overlaps the context's offsets.
                if (node != null && _context.Length > 0 && node.StartOffset >= _context.StartOffset && start.ByteOffset <= _context.EndOffset)
                    node.IsInContext = true;

                // #elif and #else both end the previous branch and open the next one; only #endif
                // leaves the stack one level shallower.
                if (kind != PreprocessorSyntaxNode.DirectiveNode.DirectiveKind.EndIf)
                    StartGroup(kind, keyword, start, tokens);
                return true;
            }

            return false;
        }

        private void StartGroup(PreprocessorSyntaxNode.DirectiveNode.DirectiveKind kind, string keyword, SourceText.SourceLine start, Lexer2.Token[] tokens)
        {
            // A directive with no trailing continuation is pushed immediately; otherwise it waits
            // in _pending and nothing is pushed yet.
            PendingConditional pending = new PendingConditional(kind, keyword, start, tokens);
            if (!pending.IsPending)
            {
                Push(pending.Build());
                return;
            }
            _pending = pending;
        }

        /// <summary>
        /// Feeds the next physical line to a pending directive and returns false only when none is
        /// pending. Once a line arrives without a continuation, the completed node is pushed and
        /// the slot is cleared.
        /// </summary>
        public bool ContinueGroup(SourceText.SourceLine token, Lexer2.Token[] tokens)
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
            /// <summary>
            /// Condition text pieces gathered across all physical lines; Build joins them with
            /// single spaces.
            /// </summary>
            private readonly List<string> _parts;
            private readonly PreprocessorSyntaxNode.DirectiveNode.DirectiveKind _kind;
            private readonly string _keyword;
            private readonly SourceText.SourceLine _start;
            /// <summary>
            /// Last physical line of the directive; it starts equal to _start and moves forward
            /// with each continuation line.
            /// </summary>
            private SourceText.SourceLine _end;

            public bool IsPending { get; private set; }

            public PendingConditional(PreprocessorSyntaxNode.DirectiveNode.DirectiveKind kind, string keyword, SourceText.SourceLine start, Lexer2.Token[] tokens)
            {
                _parts = new List<string>();
                _kind = kind;
                _keyword = keyword;
                _start = _end = start;
                // Starts at index 1, so the first token of the directive's line is never part of
                // the condition text.
                for (int i = 1; i < tokens.Length; i++)
                {
                    // Only a continuation in the final token position sets IsPending, and that
                    // token is dropped from the text.
                    if (i == tokens.Length - 1 && tokens[i].IsLineContinuation(start.Text))
                        IsPending = true;
                    else
                        _parts.Add(tokens[i].GetText(start.Text));
                }
            }

            public PreprocessorSyntaxNode.DirectiveNode Build()
            {
                // Example: the first line yields parts "A" and "&&" with a trailing continuation,
                // and the next line yields "B"; the node text becomes "A && B" and it spans both
                // lines.
                return new PreprocessorSyntaxNode.DirectiveNode(_kind, _keyword, _start, _end, string.Join(" ", _parts.ToArray()));
            }

            public void Continue(SourceText.SourceLine token, Lexer2.Token[] tokens)
            {
                _end = token;
                bool pending = false;
                // Continuation lines start from index 0, since they carry no directive keyword.
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (i == tokens.Length - 1 && tokens[i].IsLineContinuation(token.Text))
                        pending = true;
                    else
                        _parts.Add(tokens[i].GetText(token.Text));
                }
                // Overwrites the flag on every line, so the directive stays pending only while
                // each new line also ends in a continuation.
                IsPending = pending;
            }
        }
    }
}
