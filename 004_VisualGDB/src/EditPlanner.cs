/*
 * Plans insertions of include and snippet lines into a source file. When the target is active,
 * existing lines before its line limit decide where new lines go, and all existing names decide
 * which desired lines are already present. Desired lines are lexed, resolved through a parser
 * session and filtered. Results come back as edits, but a block with no anchor line goes to the
 * target's AppendLines instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline.Patcher;

public static class EditPlanner
{
    public interface IPatchTarget
    {
        int LineLimit { get; }
        bool IsActive { get; }
        void AppendLines(TaggedLine[] lines);
    }

    public static CoarseTextEdit[] PlanEdits(IPatchTarget target, string[] desiredQuotedIncludes, SourceModel.SourceLine[] tokens,
        string[] additionalIncludesToCheckActiveness, string[] snippetLinesToCheckActiveness, int fallbackLineNumber, DocumentPath fileToUpdate, PatchEngine langParser)
    {
        int insertionLine = -1, snippetInsertionLine = -1;
        HashSet<string> includesRequired = new HashSet<string>();
        HashSet<string> includesToSkip = new HashSet<string>();
        if (target.IsActive)
        {
            var includeInsertionAllowed = target.LineLimit;

            foreach (var token in tokens)
            {
                // Tokens at or past LineLimit still count as present but cannot anchor an
                // insertion, and each earlier match overwrites the line, so the last one in
                // sequence wins.
                if (token.Line < includeInsertionAllowed)
                {
                    if (token.Type == SourceModel.LineKind.IncludeFile)
                        insertionLine = token.Line;
                    else if (token.Type == SourceModel.LineKind.HeaderFile)
                        snippetInsertionLine = token.Line;
                }
                if (token.Type == SourceModel.LineKind.HeaderFile)
                    includesRequired.Add(token.Name);
                else if (token.Type == SourceModel.LineKind.IncludeFile)
                    includesToSkip.Add(token.Name);
            }
        }

        Lexer lexer = new Lexer(null, false);
        var snippetTokens = desiredQuotedIncludes.Select(line =>
        {
            Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
            Lexer2.Token[] lexedTokens = lexer.Tokenize(line, ref state, false);
            // A line that fails to lex yields null, which OfType then drops, so it produces no
            // edit.
            if (lexedTokens == null)
                return default(SourceModel.SourceLine?);
            return SourceModel.SourceLine.FromTokens(line, lexedTokens, -1);
        }).OfType<SourceModel.SourceLine>().ToArray();

        var session = langParser.CreateSession(snippetLinesToCheckActiveness, additionalIncludesToCheckActiveness, fileToUpdate);
        // Every desired line is resolved, not just headers; a line with no name, or whose name
        // already appears as an include, is dropped.
        var activeTokens = snippetTokens.Select(session.Resolve).ArrayWhere(t => t.Name != null && !includesToSkip.Contains(t.Name));
        var snippetsToEmit = snippetTokens.ArrayWhere(t => t.Type == SourceModel.LineKind.HeaderFile && !includesRequired.Contains(t.Name));

        var taggedActiveSnippetLines = activeTokens.Select(t => t.ToTaggedLine()).ToList();
        List<CoarseTextEdit> result = new List<CoarseTextEdit>();

        // Header snippets go right after the last existing header line if there is one; otherwise
        // they join the main block, after a blank separator when that block already has lines.
        if(snippetsToEmit.Length > 0 && snippetInsertionLine >= 0)
            result.Add(new CoarseTextEdit(fileToUpdate, snippetInsertionLine + 1, snippetInsertionLine + 1, snippetsToEmit.ArraySelect(t => t.ToTaggedLine())));
        else if(snippetsToEmit.Length > 0)
        {
            if (taggedActiveSnippetLines.Count > 0)
                taggedActiveSnippetLines.Add("");
            foreach(var s in snippetsToEmit)
                taggedActiveSnippetLines.Add(s.ToTaggedLine());
        }

        if (taggedActiveSnippetLines.Count > 0)
        {
            if (insertionLine < 0 && fallbackLineNumber >= 0)
                insertionLine = fallbackLineNumber;

            // With neither an anchor nor a fallback, these lines bypass the returned edits.
            if (insertionLine >= 0)
                result.Add(new CoarseTextEdit(fileToUpdate, insertionLine + 1, insertionLine + 1, taggedActiveSnippetLines.ToArray()));
            else
                target.AppendLines(taggedActiveSnippetLines.ToArray());
        }

        return result.ToArray();
    }
}
