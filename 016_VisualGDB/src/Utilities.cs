/*
 * Parses makefile text for the editor. For completion, it finds the variable name being typed
 * after "$(" and, when one applies, gathers the variables assigned in the file and, recursively,
 * in the files it includes. For reconcile requests it pairs brackets into scopes, and for check
 * requests it records multi-line comment blocks and rule recipes as DiagnosticInfo ranges.
 * BuildParseResult drives all three and hands the prefix and include tree to a
 * MakefileCompletionSource, whose GetCompletionItems later walks the tree, filters names by prefix
 * and formats each item. One dictionary of visited paths is shared through the whole include walk,
 * so each file is parsed at most once per parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.Editor.Coordinates;
using Dravidor.LanguageServices.Interfaces;


/// <summary>
/// Parses makefiles to collect variables and collapsible regions
/// </summary>
public class MakefileParser : IParser
{
    Dravidor.LanguageServices.MakefileLanguageService _service;

    internal MakefileParser(Dravidor.LanguageServices.MakefileLanguageService serviceProvider)
    {
        _service = serviceProvider;
    }

    /// <summary>
    /// Marker that begins a variable reference; GetVariablePrefix steps past it by its length.
    /// </summary>
    private const string disp = "$";

    /// <summary>
    /// Gets the variable name prefix typed before the specified offset.
    /// </summary>
    /// <param name="content">The content.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="isvariable">set to <c>true</c> if the prefix follows "$("</param>
    /// <returns>
    ///   The prefix, an empty string, or <c>null</c> if no completion applies.
    /// </returns>
    public string GetVariablePrefix(string content, int offset, out bool isvariable)
    {
        // Example: for "CC=$(CF" with the offset at the end, the last '$' is at index 3 and is
        // followed by '(', so the scan starts at 5, meets only letters and returns "CF" with
        // isvariable true.
        isvariable = false;
        if (offset > content.Length)
            return null;

        string text = content.Substring(0, (offset));
        int repIndex = text.LastIndexOf("$");
        if (repIndex < 0)
            return null;

        // A '$' directly before the offset gives an empty prefix with isvariable still false, so
        // every variable is offered in the full "$(NAME)" form.
        if (repIndex + disp.Length == text.Length)
            return "";

        // Only the "$(" form is completed; "${" or "$X" return null.
        if (text[repIndex + disp.Length] == '(')
            repIndex += disp.Length + 1;
        else
            return null;

        for (int i = repIndex; i < text.Length; i++)
        {
            // Letters, digits and underscores form the name; any other character, such as a
            // closing parenthesis, gives an empty prefix, so all variables are offered.
            if (!Char.IsLetterOrDigit(text[i]) && text[i] != '_')
                return "";
        }
        // True means "$(" is already typed, so the items built later leave it out.
        isvariable = true;
        return text.Substring(repIndex);
    }

    protected MakefileCompletionSource.MakefileIncludeNode ParseFile(string file, Dictionary<string, bool> tables)
    {
        // A missing file yields null and is left out of the include tree.
        if (!File.Exists(file))
            return null;

        string[] lines = File.ReadAllLines(file);

        return ParseLines(file, lines, tables);
    }

    protected MakefileCompletionSource.MakefileIncludeNode ParseLines(string file, string[] lines, Dictionary<string, bool> tables)
    {
        // A file already in tables is skipped. This stops include cycles such as a.mk including
        // b.mk including a.mk, and also drops a second include of the same file elsewhere in the
        // tree.
        if (tables.ContainsKey(file))
            return null;

        tables.Add(file, true);


        MakefileCompletionSource.MakefileIncludeNode table = new MakefileCompletionSource.MakefileIncludeNode();
        table.Includes = new List<MakefileCompletionSource.MakefileIncludeNode>();

        // Used as a set, so a variable assigned several times is listed once.
        Dictionary<string, bool> variables = new Dictionary<string, bool>();

        for (int i = 0; i < lines.Length; i++)
        {
            string currentLine;

            // Joins continued lines into currentLine and returns the index of the last line used,
            // so the loop resumes after it.
            i = MakefileDocument.MakefileLine.ReadContinuedLine(i, ref lines, out currentLine);

            MakefileDocument.DirectiveKind directive;
            if (MakefileDocument.VariableLine.IsAssignment(currentLine))
            {
                var variableLine = new MakefileDocument.VariableLine(currentLine, i, i);
                variables[variableLine.Name] = true;
            }
            else if (MakefileDocument.DirectiveLine.TryParseDirective(currentLine, out directive))
            {
                if (directive == MakefileDocument.DirectiveKind.Include ||
                    directive == MakefileDocument.DirectiveKind.SInclude ||
                    directive == MakefileDocument.DirectiveKind.SilentInclude)
                {
                    // A failure while handling one include directive drops that directive's
                    // remaining files; the loop then goes on with the next line.
                    try
                    {
                        MakefileDocument.DirectiveLine include_mk = new MakefileDocument.DirectiveLine(currentLine, i, i);
                        string includes = include_mk.GetArguments();

                        if (string.IsNullOrEmpty(includes))
                            continue;

                        // Arguments are split on spaces; relative paths are resolved against the
                        // directory of the including file.
                        foreach (string file1 in includes.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string file2 = file1;
                            if (!Path.IsPathRooted(file2))
                                file2 = Path.Combine(Path.GetDirectoryName(file), file2);
                        
                            MakefileCompletionSource.MakefileIncludeNode t = ParseFile(file2, tables);
                            if (t != null)
                                table.Includes.Add(t);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // Names are taken from the set keys.
        table.Variables = new List<string>(variables.Keys);

        return table;
    }

    /// <summary>
    /// 1.   Computes the variable prefix at the cursor and collects the variables of the makefile and its includes.
    /// 2.   Collects the bracket pairs and the collapsible rule and comment blocks.
    /// </summary>
    /// <param name="parseSource">The parse source.</param>
    /// <param name="isReconcile">if set to <c>true</c> bracket pairs are collected.</param>
    /// <returns></returns>
    public ParseResult BuildParseResult(IParseRequest parseSource, bool isReconcile)
    {
        // A new completion source is built for every parse, so its prefix and tree reflect only
        // this request.
        MakefileCompletionSource completionSource = new MakefileCompletionSource(_service);
        ParseResult result = new ParseResult(completionSource);

        // Stays null unless reconciling, which leaves Scopes null as well.
        List<ScopeInfo> collapsingInformation = null;
        if (isReconcile)
            collapsingInformation = new List<ScopeInfo>();

        // Diagnostics exists only for Check requests; the block collection below writes to it only
        // in that case.
        if (parseSource.ParseReason == ParseReasonWrapper.Check)
            result.Diagnostics = new List<DiagnosticInfo>();

        // Splits on "\n" only, so lines can keep a trailing '\r'; TrimEnd removes it when end
        // columns are computed. Position.Line indexes this array directly.
        string[] lines = parseSource.ParseData.Text.Split(new string[] { "\n" }, StringSplitOptions.None);

        // Only the caret line up to CharOffset is examined; the isvariable result goes into
        // IsBareSyntax.
        completionSource.Prefix = GetVariablePrefix(lines[parseSource.ParseData.Position.Line], parseSource.ParseData.Position.CharOffset, out completionSource.IsBareSyntax);

        // The include tree is built only when a prefix applies, so other parses read no included
        // files.
        if (completionSource.Prefix != null)
        {
            Dictionary<string, bool> tables = new Dictionary<string, bool>();
            completionSource.RootNode = ParseLines(parseSource.ParseData.FileName, lines, tables);
        }
        if (isReconcile)
        {
            // Openers are pushed, and each closer pops the latest one whatever its kind, so "( ]"
            // still pairs. The stack persists across lines, which lets pairs span lines, while
            // comment lines are skipped entirely.
            var starting_brackets = new Stack<SourceRange>();
            char[] brackets_chars =
                {
                    '[',
                    ']',
                    '(',
                    ')',
                    '{',
                    '}'
                };
            for (int i = 0; i < lines.Length; i++)
            {
                if (MakefileDocument.CommentLine.IsBlankOrComment(lines[i]))
                    continue;

                int index = 0;
                // The >= 0 test ends the scan for that line once no bracket remains.
                while (index < lines[i].Length && (index = lines[i].IndexOfAny(brackets_chars, index)) >= 0)
                {
                    switch (lines[i][index])
                    {
                        case '(':
                        case '[':
                        case '{':

                            starting_brackets.Push(SourceRange.MakeSingleLine(i, index, index + 1));
                            break;
                        case ')':
                        case ']':
                        case '}':
                            // A closer with nothing on the stack is ignored, and openers still on
                            // the stack at the end produce no scope.
                            if (starting_brackets.Count > 0)
                            {
                                collapsingInformation?.Add(new ScopeInfo(new SourceRange[]
                                    {
                                        starting_brackets.Pop(),
                                        SourceRange.MakeSingleLine(i, index, index + 1)
                                    }));
                            }
                            break;

                    }
                    // Step past the bracket so IndexOfAny finds the next one.
                    index++;
                }

            }
        }

        if (parseSource.ParseReason == ParseReasonWrapper.Check)
        {
            DiagnosticInfo temp_buildsystem;
            temp_buildsystem = default(DiagnosticInfo);
            DiagnosticInfo commentBlock;
            commentBlock = default(DiagnosticInfo);
            // One pass over logical lines keeps two open blocks: commentBlock for consecutive
            // comment lines and temp_buildsystem for a rule and its recipe lines.
            for (int i = 0; i < lines.Length; i++)
            {
                int startline = i;
                string content;
                i = MakefileDocument.MakefileLine.ReadContinuedLine(i, ref lines, out content);

                if (MakefileDocument.CommentLine.IsBlankOrComment(content))
                {
                    // A line with no comment text ends the current comment block.
                    if (new MakefileDocument.CommentLine(content, startline, i).Comment == null)
                    {
                        if (commentBlock.IsValid())
                        {
                            if (commentBlock.Range.ExclusiveEnd.Line > commentBlock.Range.InclusiveStart.Line)
                            {
                                result.Diagnostics.Add(commentBlock);
                                commentBlock = default(DiagnosticInfo);
                            }
                            else
                                commentBlock = default(DiagnosticInfo);
                        }
                    }
                    else if (!commentBlock.IsValid())
                        commentBlock = new DiagnosticInfo() { Range = new SourceRange(new SourceCoordinates(startline, 0), new SourceCoordinates(i, lines[i].TrimEnd().Length)), Text = lines[startline] + " ..." };
                    else
                        commentBlock.Range = new SourceRange(commentBlock.Range.InclusiveStart, new SourceCoordinates(i, lines[i].TrimEnd().Length));

                    // Comment and blank lines leave any open rule block untouched.
                    continue;
                }

                // The first non-comment line ends the comment block under the same multi-line
                // rule.
                if (commentBlock.IsValid())
                {
                    if (commentBlock.Range.ExclusiveEnd.Line > commentBlock.Range.InclusiveStart.Line)
                    {
                        result.Diagnostics.Add(commentBlock);
                        commentBlock = default(DiagnosticInfo);
                    }
                    else
                        commentBlock = default(DiagnosticInfo);
                }

                // Tab-indented recipe lines extend the open rule block to the trimmed end of the
                // line.
                if (MakefileDocument.RecipeLine.IsRecipeLine(content, "\t") && temp_buildsystem.IsValid())
                {
                    temp_buildsystem.Range = new SourceRange(temp_buildsystem.Range.InclusiveStart, new SourceCoordinates(i, lines[i].TrimEnd().Length));
                    continue;
                }

                // Any other line closes the rule block before a new one may start.
                if (temp_buildsystem.IsValid())
                {
                    result.Diagnostics.Add(temp_buildsystem);
                    temp_buildsystem = default(DiagnosticInfo);
                }

                if (!MakefileDocument.DirectiveLine.IsDirective(content) && MakefileDocument.RuleLine.IsRuleLine(content))
                {
                    MakefileDocument.RuleLine rule = new MakefileDocument.RuleLine(content, startline, i);
                    // The range begins one past the indent plus rule text: indent length 0 and
                    // text length 4 give start column 5.
                    int startIndex = rule.Indent.Length + rule.Text.Length + 1;
                    temp_buildsystem = new DiagnosticInfo() { Text = "...", Range = new SourceRange(new SourceCoordinates(startline, startIndex), new SourceCoordinates(i, lines[i].TrimEnd().Length)) };
                }
            }
            // Blocks still open at the end are flushed; the final comment block is added here
            // without the multi-line test.
            if (temp_buildsystem.IsValid())
                result.Diagnostics.Add(temp_buildsystem);
            if (commentBlock.IsValid())
                result.Diagnostics.Add(commentBlock);
        }

        result.Scopes = collapsingInformation?.ToArray();
        return result;
    }
}

/// <summary>
/// Provides completions for makefile variables
/// </summary>
public class MakefileCompletionSource : CompletionSourceBase
{
    /// <summary>
    /// Set by BuildParseResult; RootNode stays null when no prefix applied.
    /// </summary>
    public MakefileIncludeNode RootNode;
    public string Prefix;
    /// <summary>
    /// True when "$(" is already typed.
    /// </summary>
    public bool IsBareSyntax;
    private readonly Dravidor.LanguageServices.MakefileLanguageService _service;

    internal MakefileCompletionSource(Dravidor.LanguageServices.MakefileLanguageService serviceProvider)
    {
        _service = serviceProvider;
    }

    /// <summary>
    /// Walks the include tree depth-first into one shared dictionary, so a name defined in several
    /// files appears once. An empty prefix accepts every name; otherwise matching is a
    /// case-insensitive starts-with test.
    /// </summary>
    private static void CollectVariables(MakefileIncludeNode node, string prefix, ref Dictionary<string, bool> result)
    {
        if (node.Variables != null)
        {
            foreach (string variable in node.Variables)
            {
                if (string.IsNullOrEmpty(prefix) || variable.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                    result[variable] = true;
            }
        }
        if (node.Includes != null)
        {
            foreach (MakefileIncludeNode child in node.Includes)
                CollectVariables(child, prefix, ref result);
        }
    }

    public CompletionResult GetCompletionItems(ParseContext context, SourceCoordinates position)
    {
        // With no tree or no prefix, the default result is returned and no items are offered.
        if (RootNode == null || Prefix == null)
            return default(CompletionResult);

        Dictionary<string, bool> names = new Dictionary<string, bool>();
        CollectVariables(RootNode, Prefix, ref names);
        List<ILimitBase> items = new List<ILimitBase>();
        foreach (string name in names.Keys)
        {
            // Inserted text is "$(NAME)" normally, "(NAME)" when IsVS2010OrOlder, and "NAME)" when
            // "$(" was already typed; the filter text is always the bare name.
            CompletionItem item = new CompletionItem(string.Format("{0}{1}{2})", IsBareSyntax || _service.IsVS2010OrOlder ? "" : "$", IsBareSyntax ? "" : "(", name), ZalmeZa.Tools.GeneralizedSymbolType.Variable);
            item.SetFilterText(name);
            items.Add(item);
        }
        return new CompletionResult(new CompletionEntryList(items), position, null, null, null, default(TriggerState));
    }

    /// <summary>
    /// One parsed file, holding its variables and a child node for each file it includes.
    /// </summary>
    public class MakefileIncludeNode
    {
        public MakefileDocument.MakefileLine Directive;
        public string Path;
        public IList<string> Variables;
        public IList<MakefileIncludeNode> Includes;
    }
}
