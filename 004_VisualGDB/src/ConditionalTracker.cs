using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CppEngine.Outlining;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using static PreprocessorSyntaxNode;

public static partial class ConditionalTracker
{
    /// <summary>
    /// Builds the outline for one file in a single pass over its lines, then merges every kind of
    /// block into one nested list. Returns default(ParseResult) when source is null, so every field
    /// of the result is null in that case.
    /// </summary>
    public static ParseResult ParseBlocks(string fileName, SourceText source, DependencyReader.ParseResults parsedFile, bool parseStatements, StructuralParserSettings settings, IOutlineLogger logger = null)
    {
        OutlineNodeKey[] skippedRanges = parsedFile.SkippedRanges;
        if (source == null)
            return default(ParseResult);

        Lexer lexer = new Lexer(null, false);

        if (skippedRanges != null && parsedFile.Tokens != null)
        {
            logger?.Log(LogSeverity.SkippedRanges, string.Format("Filtering {0} skipped ranges against {1} tokens", skippedRanges.Length, parsedFile.Tokens.Length));

            // Both lists are sorted by offset so one token cursor can walk forward through all
            // ranges without restarting; tokenIndex is never reset between ranges.
            List<OutlineNodeKey> sortedRanges = skippedRanges.OrderBy(r => r.StartOffset).ToList();
            List<LineStatus> sortedTokens = parsedFile.Tokens.OrderBy(t => t.Offset).ToList();

            logger?.Log(LogSeverity.SkippedRanges, "All tokens: " + string.Join(" ", DataExtensions.ArraySelect<LineStatus, string>(sortedTokens, t => string.Format("[{0}]", t))));

            int tokenIndex = 0;
            for (int i = 0; i < sortedRanges.Count; i++)
            {
                logger?.Log(LogSeverity.SkippedRanges, string.Format("Checking range #{0} ({1})...", i, sortedRanges[i]));

                int rangeStart = sortedRanges[i].StartOffset;
                int rangeEnd = sortedRanges[i].StartOffset + sortedRanges[i].Length;
                // position is shared across the inner loop so each byte of the range is scanned
                // for a newline at most once per range.
                int position = rangeStart;

                // Advances past tokens that lie before the range, and past tokens that still sit
                // on the range's first logical line (no unescaped newline yet between range start
                // and the token). A token on that first line belongs to the directive that opens
                // the range, not to its body.
                while (tokenIndex < sortedTokens.Count &&
                       (sortedTokens[tokenIndex].Offset < rangeStart || !HasUnescapedNewline(ref position, sortedTokens[tokenIndex].Offset, source.Bytes)))
                {
                    logger?.Log(LogSeverity.SkippedRanges, string.Format("Skipping through token #{0}...", tokenIndex));
                    tokenIndex++;
                }

                // Once every token has been consumed, no later range can contain one, so the
                // remaining ranges are all kept as they are.
                if (tokenIndex >= sortedTokens.Count)
                {
                    logger?.Log(LogSeverity.SkippedRanges, "Last token reached");
                    break;
                }

                // A token inside the range means the parsed file saw real code there, so the range
                // is not treated as skipped and is dropped. i is decremented so the loop revisits
                // the same index after RemoveAt.
                if (sortedTokens[tokenIndex].Offset >= rangeStart && sortedTokens[tokenIndex].Offset < rangeEnd)
                {
                    logger?.Log(LogSeverity.SkippedRanges, string.Format("Token #{0} is within the range #{1} ({2}..{3}). Removing the range.", tokenIndex, i, rangeStart, rangeEnd));
                    sortedRanges.RemoveAt(i--);
                    continue;
                }

                logger?.Log(LogSeverity.SkippedRanges, string.Format("No tokens inside range #{0}. Keeping it.", i));
            }

            skippedRanges = sortedRanges.ToArray();
            logger?.Log(LogSeverity.SkippedRanges, string.Format("Got {0} ranges after filtering", skippedRanges.Length));
        }

        int currentRange = 0;
        LinkedList<SkippedLineRun> skippedLines = new LinkedList<SkippedLineRun>();
        List<PreprocessorSyntaxNode> commentBlocks = new List<PreprocessorSyntaxNode>();
        SwitchBlockTracker switches = new SwitchBlockTracker(logger);
        ConditionalDirectiveTracker conditionals = new ConditionalDirectiveTracker(logger);
        BlockStack<PreprocessorSyntaxNode.RegionNode> regions = new BlockStack<PreprocessorSyntaxNode.RegionNode>(logger);
        // -1 means no skipped range is currently open; otherwise it holds the first line index
        // hidden by the open range.
        int skipStartLine = -1;
        // Line index just past the last recorded skipped run; AddSkippedRange stores each run as a
        // gap from this value.
        int lastSkippedEnd = 0;
        // The lexer state carries across lines so block comments and other multi-line constructs
        // keep their type on the next line.
        Lexer2.TokenType lexerState = Lexer2.TokenType.Whitespace;

        string[] todoKeywords = settings.TODOKeywords;
        HashSet<string> todoKeywordSet = todoKeywords == null ? null : DataExtensions.ToHashSet2<string>(todoKeywords, null);
        List<TodoItem> todoItems = new List<TodoItem>();

        SourcePoint lastTokenEnd = SourcePoint.Empty;
        SourcePoint commentStart = SourcePoint.Empty;
        StatementCollector statements = new StatementCollector(logger);
        List<IncludeDirective> includes = new List<IncludeDirective>();
        PreprocessorGroupTracker directiveGroups = new PreprocessorGroupTracker(settings.IncludeGroupingThreshold, settings.DefineGroupingThreshold, logger);
        CommentGroupTracker commentGroups = new CommentGroupTracker(settings.CommentGroupingRules);

        SourceText.SourceLine previousLine = default(SourceText.SourceLine);
        SourceText.SourceLine lastLine = default(SourceText.SourceLine);

        foreach (SourceText.SourceLine line in source.GetLines())
        {
            previousLine = lastLine;
            lastLine = line;

            string text = line.Text;
            Lexer2.Token[] tokens = lexer.Tokenize(text, ref lexerState, true);

            logger?.Log(LogSeverity.Tokens, string.Format("Line #{0} got {1} tokens (+{2}): ", line.Line + 1, tokens.Length, lexerState) +
                string.Join(", ", DataExtensions.ArraySelect<Lexer2.Token, string>(tokens, t => string.Format("[{0} {1}]", t.Type, t.GetText(line.Text)))));

            // A block comment that is still open at the end of this line starts a multi-line
            // comment block at the last token; the block is closed on the first later line where
            // the lexer leaves the comment state.
            if (lexerState == Lexer2.TokenType.Comment && !commentStart.IsValid && tokens.Length != 0)
                commentStart = new SourcePoint(line, tokens[tokens.Length - 1].Start);
            else if (lexerState != Lexer2.TokenType.Comment && commentStart.IsValid)
            {
                // If the closing line yields no tokens, the open comment is dropped without
                // producing a block, but commentStart is still reset.
                if (tokens.Length != 0)
                    commentBlocks.Add(new PreprocessorSyntaxNode.CommentNode(commentStart, new SourcePoint(line, tokens[0].End)));
                commentStart = SourcePoint.Empty;
            }

            // Directive groups and conditionals are fed every line before the directive itself is
            // handled, so they see lines inside skipped ranges as well.
            directiveGroups.Track(line, tokens);
            conditionals.ContinueGroup(line, tokens);

            // Only lines made of a single comment token take part in comment grouping; a comment
            // after code on the same line is ignored here.
            if (tokens != null && tokens.Length == 1 && tokens[0].Type == Lexer2.TokenType.Comment)
                commentGroups.TrackComment(line, previousLine, tokens[0].GetText(line.Text));

            if (tokens != null && tokens.Length != 0 && tokens[0].Type == Lexer2.TokenType.PreprocessorDirective)
            {
                // The token text begins with the '#' character, so it is cut off; e.g. "#include"
                // becomes "include". Trim also removes spaces written between '#' and the name.
                string directive = text.Substring(tokens[0].Start + 1, tokens[0].Length - 1).Trim();
                DirectiveNode.DirectiveKind kind = DirectiveNode.ParseKind(directive);
                if (!conditionals.HandleDirective(directive, kind, tokens, line, previousLine))
                {
                    if (directive == "pragma" && tokens.Length > 1)
                    {
                        string pragma = text.Substring(tokens[1].Start, tokens[1].Length);
                        if (pragma == "region")
                        {
                            // Everything after the "region" word becomes the title; an empty
                            // string is used when the token ends past the text.
                            string title = tokens[1].End > text.Length ? "" : text.Substring(tokens[1].End).Trim();
                            regions.Push(new PreprocessorSyntaxNode.RegionNode(new SourcePoint(line, 0), title));
                        }
                        else if (pragma == "endregion")
                            regions.CloseAt(SourcePoint.EndOfLine(line));
                    }
                    else if (directive == "include")
                    {
                        // Index 0 is the directive token, so 0 doubles as the "no argument found"
                        // marker for both indices.
                        int firstArgument = 0;
                        int lastArgument = 0;
                        // Collects the run of include argument tokens that directly follows the
                        // directive, stopping at the first token of another type.
                        for (int i = 1; i < tokens.Length; i++)
                        {
                            if (tokens[i].Type != Lexer2.TokenType.IncludeDirectiveArgument)
                                break;
                            if (firstArgument == 0)
                                firstArgument = i;
                            lastArgument = i;
                        }

                        string includePath = null;
                        // The path spans from the first to the last argument token, keeping any
                        // text between them; e.g. tokens at 9..10 and 10..20 give the 11
                        // characters from 9 to 20.
                        if (firstArgument > 0 && lastArgument > 0)
                            includePath = line.Text.Substring(tokens[firstArgument].Start, tokens[lastArgument].End - tokens[firstArgument].Start);

                        // An include with no argument tokens is still recorded, with a null path.
                        includes.Add(new IncludeDirective(includePath, line.Line, line.Text.Length, line.ByteOffset, line.EndByteOffset));
                    }
                }
            }

            if (parseStatements && tokens != null)
            {
                // Labels are recognised only when the label word is the first token on the line
                // and is directly followed by another token.
                if (tokens.Length >= 2 && (tokens[0].Type == Lexer2.TokenType.Keyword || tokens[0].Type == Lexer2.TokenType.Identifier))
                {
                    string firstWord = tokens[0].GetText(line.Text);
                    switch (firstWord)
                    {
                        case "private":
                        case "public":
                        case "protected":
                            if (tokens[1].Type == Lexer2.TokenType.Operator && tokens[1].GetText(line.Text) == ":")
                                switches.AddAccessLabel(new SourcePoint(line, tokens[0].Start), new SourcePoint(line, tokens[1].End), firstWord, previousLine);
                            break;
                        case "default":
                            if (tokens[1].Type == Lexer2.TokenType.Operator && tokens[1].GetText(line.Text) == ":")
                                switches.AddDefaultLabel(new SourcePoint(line, tokens[0].Start), new SourcePoint(line, tokens[1].End), previousLine);
                            break;
                        case "case":
                            int colonIndex = -1;
                            // Scans from the token after the case value's first token for the
                            // first ':' operator; a case without a colon on the same line is
                            // ignored.
                            for (int i = 2; i < tokens.Length; i++)
                            {
                                if (tokens[i].Type == Lexer2.TokenType.Operator && tokens[i].GetText(line.Text) == ":")
                                {
                                    colonIndex = i;
                                    break;
                                }
                            }
                            if (colonIndex >= 0)
                                switches.AddCaseLabel(line, tokens, 1, colonIndex, previousLine);
                            break;
                    }
                }

                foreach (Lexer2.Token token in tokens)
                {
                    statements.Feed(line, token);
                    // The end of the token before a '{' is kept so a block can know where its
                    // header ended.
                    SourcePoint previousTokenEnd = lastTokenEnd;
                    lastTokenEnd = new SourcePoint(line, token.End);
                    // token.Start is checked against the text length before indexing the
                    // character.
                    if (token.Type == Lexer2.TokenType.Bracket && token.Start < text.Length)
                    {
                        if (text[token.Start] == '{')
                            switches.Push(new ConditionalGroupNode(new SourcePoint(line, token.Start + 1), previousTokenEnd, statements.TakeStatement()));
                        else if (text[token.Start] == '}')
                            switches.CloseSwitch(new SourcePoint(line, token.Start), previousLine);
                    }
                }
            }

            if (tokens != null && todoKeywordSet != null && todoKeywordSet.Count > 0)
            {
                foreach (Lexer2.Token comment in tokens.Where(t => t.Type == Lexer2.TokenType.Comment))
                {
                    string commentText = text.Substring(comment.Start, comment.Length);
                    int wordStart = -1;
                    // If the word runs to the end of the comment, wordEnd stays at the comment
                    // length.
                    int wordEnd = commentText.Length;
                    for (int i = 0; i < commentText.Length; i++)
                    {
                        if (wordStart == -1 && Lexer2.IsIdentifierChar(commentText[i]))
                            wordStart = i;
                        if (wordStart != -1 && !Lexer2.IsIdentifierChar(commentText[i]))
                        {
                            wordEnd = i;
                            break;
                        }
                    }

                    if (wordStart >= 0)
                    {
                        string word = commentText.Substring(wordStart, wordEnd - wordStart);
                        if (todoKeywordSet.Contains(word))
                        {
                            todoItems.Add(new TodoItem
                            {
                                File = fileName,
                                Position = new SourceCoordinates(line.Line, wordStart + comment.Start),
                                Text = commentText.Trim(' ', '\t', '*', '/')
                            });
                        }
                    }
                }
            }

            if (skippedRanges != null)
            {
                // Ranges that both start and end within the line are passed over; a range that
                // reaches beyond the end of this line opens a skip starting on the next line.
                if (skipStartLine == -1)
                {
                    while (currentRange < skippedRanges.Length && skippedRanges[currentRange].StartOffset < line.EndByteOffset)
                    {
                        if (skippedRanges[currentRange].EndOffset < line.EndByteOffset)
                            currentRange++;
                        else
                        {
                            skipStartLine = line.Line + 1;
                            conditionals.SetContext(skippedRanges[currentRange]);
                            break;
                        }
                    }
                }

                // The open range is closed on the line where it ends; that line is not hidden,
                // since AddSkippedRange treats line.Line as exclusive.
                if (skipStartLine != -1 && currentRange < skippedRanges.Length && skippedRanges[currentRange].EndOffset < line.EndByteOffset)
                {
                    AddSkippedRange(skippedLines, skipStartLine, line.Line, ref lastSkippedEnd, logger);
                    skipStartLine = -1;
                    currentRange++;
                }
            }
        }

        // A skipped range that is still open at the end of the file is closed at the last line;
        // that last line stays visible because the end is exclusive.
        if (skipStartLine != -1)
            AddSkippedRange(skippedLines, skipStartLine, lastLine.Line, ref lastSkippedEnd, logger);

        // previousLine is the second-to-last line at this point, so open comment groups end one
        // line before the file's last line.
        commentGroups.FlushGroups(previousLine);

        // The order of the sources sets priority when blocks overlap: a block from an earlier list
        // wins over an overlapping one from a later list.
        PreprocessorSyntaxNode[] blocks = MergeBlockTrees(logger,
            commentBlocks,
            directiveGroups.MultiLineDefines,
            switches.GetCompleted(),
            conditionals.GetCompleted(),
            regions.GetCompleted(),
            switches.CompletedBlocks,
            directiveGroups.Groups,
            commentGroups.CommentGroups);

        return new ParseResult(skippedLines, todoItems.ToArray(), blocks, includes.ToArray(), directiveGroups.Defines.ToArray());
    }

    /// <summary>
    /// Moves position forward toward limit and returns true at the first newline whose line is not
    /// continued with a backslash. Carriage returns, spaces and tabs between the backslash and the
    /// newline are ignored. Position is left on that newline, so the next call resumes from there.
    /// </summary>
    private static bool HasUnescapedNewline(ref int position, int limit, byte[] bytes)
    {
        while (position < limit && position < bytes.Length)
        {
            if (bytes[position] == '\n')
            {
                int i = position - 1;
                while (i >= 0 && (bytes[i] == '\r' || bytes[i] == ' ' || bytes[i] == '\t'))
                    i--;

                if (i < 0 || bytes[i] != '\\')
                    return true;
            }
            position++;
        }
        return false;
    }

    /// <summary>
    /// Builds a nesting from blocks of all sources and drops blocks that partly overlap. Returns
    /// them sorted by start, with outer blocks before inner ones that share the same start.
    /// </summary>
    private static PreprocessorSyntaxNode[] MergeBlockTrees(IOutlineLogger logger, params List<PreprocessorSyntaxNode>[] sources)
    {
        logger?.Log(LogSeverity.Merging, string.Format("Merging block trees from {0} sources...", sources.Length));

        List<BlockEntry> entries = new List<BlockEntry>();
        for (int i = 0; i < sources.Length; i++)
        {
            foreach (PreprocessorSyntaxNode block in sources[i])
                entries.Add(new BlockEntry(block, i));
        }

        // Sorting by start ascending and end descending puts a parent before the blocks it
        // contains.
        entries.Sort((x, y) =>
        {
            int result = x.StartPosition.CompareTo(y.StartPosition);
            if (result != 0)
                return result;
            return y.EndPosition.CompareTo(x.EndPosition);
        });

        if (logger != null)
        {
            foreach (BlockEntry entry in entries)
                logger.Log(LogSeverity.Merging, entry.ToString());
        }

        Stack<BlockEntry> stack = new Stack<BlockEntry>();
        List<PreprocessorSyntaxNode> result = new List<PreprocessorSyntaxNode>();

        logger?.Log(LogSeverity.Merging, "----------------------------------------");

        foreach (BlockEntry entry in entries)
        {
            logger?.Log(LogSeverity.Merging, string.Format("[{0,2}] Processing block: {1}", stack.Count, entry));

            while (stack.Count > 0)
            {
                BlockEntry parent = stack.Peek();
                logger?.Log(LogSeverity.Merging, string.Format("[{0,2}]     parent = {1}", stack.Count, parent));

                // Blocks that end before the current one starts are finished and moved to the
                // result.
                if (entry.StartPosition > parent.EndPosition)
                {
                    logger?.Log(LogSeverity.Merging, "                Popping parent");
                    result.Add(parent.Block);
                    stack.Pop();
                    continue;
                }

                // A strictly contained block nests under the parent. An identical span does not
                // count as contained and is handled as an overlap.
                if (entry.StartPosition >= parent.StartPosition && entry.EndPosition <= parent.EndPosition &&
                    (entry.StartPosition != parent.StartPosition || entry.EndPosition != parent.EndPosition))
                {
                    logger?.Log(LogSeverity.Merging, "                Pushing block");
                    stack.Push(entry);
                    break;
                }

                // In an overlap the lower source index wins. A losing parent is popped, and the
                // loop goes on to test the block against the next parent. A losing block is simply
                // not pushed.
                if (entry.SourceIndex < parent.SourceIndex)
                {
                    logger?.Log(LogSeverity.Merging, "                Got overlap. Discarding parent.");
                    stack.Pop();
                }
                else
                {
                    logger?.Log(LogSeverity.Merging, "                Got overlap. Discarding block.");
                    break;
                }
            }

            logger?.Log(LogSeverity.Merging, string.Format("[{0,2}] Finished processing block: {1}", stack.Count, entry));

            // With an empty stack, the block becomes a new top-level block. This covers both the
            // first block and a block that displaced every parent.
            if (stack.Count == 0)
                stack.Push(entry);
        }

        logger?.Log(LogSeverity.Merging, string.Format("Unrolling final stack of {0} items:", stack.Count));

        // Blocks still on the stack have not been emitted yet. The final sort restores document
        // order, so their order here does not matter.
        foreach (BlockEntry entry in stack)
        {
            logger?.Log(LogSeverity.Merging, string.Format("    {0}", entry));
            result.Add(entry.Block);
        }

        result.Sort((x, y) =>
        {
            int order = x.Start.Coordinates.CompareTo(y.Start.Coordinates);
            if (order != 0)
                return order;
            return y.End.Coordinates.CompareTo(x.End.Coordinates);
        });

        if (logger != null)
        {
            logger.Log(LogSeverity.Merging, "Final blocks after sorting:");
            foreach (PreprocessorSyntaxNode block in result)
                logger.Log(LogSeverity.Merging, block.ToString());
        }

        return result.ToArray();
    }

    /// <summary>
    /// Replaces code blocks whose end matches the end of an override entity with override nodes,
    /// changing the array in place.
    /// </summary>
    public static void ReplaceWithOverrides(PreprocessorSyntaxNode[] blocks, Entity[] entities)
    {
        // Keyed by entity end coordinates; when several overrides share an end, one entry
        // overrides another.
        Dictionary<SourceCoordinates, Entity> overrides = DataExtensions.ToOverridingDictionary<SourceCoordinates, Entity>(
            DataExtensions.EnsureNotNull<Entity>(entities).Where(e => e.IsOverride),
            e => e.End,
            null);

        for (int i = 0; i < blocks.Length; i++)
        {
            PreprocessorSyntaxNode block = blocks[i];
            ConditionalGroupNode group = block as ConditionalGroupNode;
            Entity entity;
            if (group != null && overrides.TryGetValue(block.End.Coordinates, out entity))
            {
                bool startsAtStatement = false;
                SourcePoint end = block.End;
                // A block without a statement ends at its brace, not after it, so the end moves one
                // character so the override node takes in the brace.
                if (!group.HasInfo)
                    end = end.Offset(1);

                SourcePoint start;
                // The block's own statement start is preferred. The entity's start is used only
                // when no statement was recorded.
                if (group.HasInfo)
                {
                    start = group.Info.Location;
                    startsAtStatement = true;
                }
                else
                    start = new SourcePoint(entity.Start);

                blocks[i] = new PreprocessorSyntaxNode.BlockNode(start, end, entity, startsAtStatement);
            }
        }
    }

    /// <summary>
    /// nextLine is exclusive, so nothing is added when it is not past firstLine. Each run is stored
    /// relative to the previous run; e.g. with lastEnd 10 and lines 14..16 the run is Delta 4,
    /// Count 3, and lastEnd becomes 17.
    /// </summary>
    private static void AddSkippedRange(LinkedList<SkippedLineRun> ranges, int firstLine, int nextLine, ref int lastEnd, IOutlineLogger logger)
    {
        int lastLine = nextLine - 1;
        if (lastLine >= firstLine)
        {
            ranges.AddLast(new SkippedLineRun { Delta = firstLine - lastEnd, Count = Math.Max(0, lastLine - firstLine + 1) });
            lastEnd = lastLine + 1;
        }
    }

    public struct ParseResult
    {
        public readonly LinkedList<SkippedLineRun> SkippedRanges;
        public readonly TodoItem[] TodoItems;
        public readonly PreprocessorSyntaxNode[] Blocks;
        public readonly IncludeDirective[] Includes;
        public readonly DefineDirective[] Defines;

        public ParseResult(LinkedList<SkippedLineRun> skippedRanges, TodoItem[] todoItems, PreprocessorSyntaxNode[] blocks, IncludeDirective[] includes, DefineDirective[] defines)
        {
            SkippedRanges = skippedRanges;
            TodoItems = todoItems;
            Blocks = blocks;
            Includes = includes;
            Defines = defines;
        }
    }

    public class IncludeDirective : IBlockNode
    {
        public readonly string IncludePath;
        private readonly int line;
        public readonly int TextLength;
        public readonly int StartOffset;
        public readonly int EndOffset;
        public CppProjectEngine.Annotations.ICodeAnnotation Annotation;

        public int StartLine
        {
            get { return line; }
        }

        public IncludeDirective(string includePath, int line, int textLength, int startOffset, int endOffset)
        {
            IncludePath = includePath;
            this.line = line;
            TextLength = textLength;
            StartOffset = startOffset;
            EndOffset = endOffset;
            Annotation = null;
        }

        /// <summary>
        /// True when the directive's line spans no characters in the source offsets.
        /// </summary>
        public bool IsEmpty
        {
            get { return StartOffset == EndOffset; }
        }

        public override string ToString()
        {
            return "#include " + IncludePath;
        }

        /// <summary>
        /// Half-open test: EndOffset itself is outside.
        /// </summary>
        public bool Contains(int offset)
        {
            return offset >= StartOffset && offset < EndOffset;
        }
    }

    public class DefineDirective : IBlockNode
    {
        public readonly string Name;
        public readonly SourceRange Range;
        public readonly DefineFlags Flags;
        public readonly PreprocessorSyntaxNode.DefineNode Source;

        /// <summary>
        /// The range starts at column 0 of the define's first line, so it covers the '#define'
        /// text, not just the body.
        /// </summary>
        public DefineDirective(PreprocessorSyntaxNode.DefineNode node)
            : this(node.Name, new SourceRange(node.Start.Coordinates.WithCharOffset(0), node.End.Coordinates), node.Flags)
        {
            Source = node;
        }

        public DefineDirective(string name, SourceRange range, DefineFlags flags)
        {
            Name = name;
            Range = range;
            Flags = flags;
        }

        public int StartLine
        {
            get { return Range.InclusiveStart.Line; }
        }

        public override string ToString()
        {
            return "#define " + Name;
        }
    }

    /// <summary>
    /// Holds blocks that are still open. A block is moved to the completed list only when it
    /// accepts the closing point.
    /// </summary>
    private class BlockStack<BlockTy> where BlockTy : PreprocessorSyntaxNode
    {
        private IOutlineLogger logger;
        private List<PreprocessorSyntaxNode> completed = new List<PreprocessorSyntaxNode>();
        private Stack<BlockTy> openBlocks = new Stack<BlockTy>();

        public BlockStack(IOutlineLogger logger)
        {
            this.logger = logger;
        }

        public void Push(BlockTy block)
        {
            openBlocks.Push(block);
            logger?.Log(LogSeverity.Blocks, string.Format("Pushing {0} @{1}", block.Kind, block.Start));
        }

        /// <summary>
        /// Closing always pops the innermost open block, even when it rejects the end, so a
        /// rejected block is dropped rather than left open. With nothing open, this returns null.
        /// </summary>
        public virtual BlockTy CloseAt(SourcePoint end)
        {
            if (openBlocks.Count > 0)
            {
                BlockTy block = openBlocks.Pop();
                if (block.TrySetEnd(end))
                {
                    logger?.Log(LogSeverity.Blocks, string.Format("Completed {0}: {1} .. {2}", block.Kind, block.Start, block.End));
                    completed.Add(block);
                    return block;
                }
                logger?.Log(LogSeverity.Blocks, string.Format("Skipping {0} @{1}", block.Kind, block.Start));
            }
            return default(BlockTy);
        }

        public List<PreprocessorSyntaxNode> GetCompleted()
        {
            return completed;
        }

        public BlockTy CurrentBlock()
        {
            if (openBlocks.Count != 0)
                return openBlocks.Peek();
            return default(BlockTy);
        }
    }

    private class SwitchBlockTracker : BlockStack<ConditionalGroupNode>
    {
        public List<PreprocessorSyntaxNode> CompletedBlocks = new List<PreprocessorSyntaxNode>();

        public SwitchBlockTracker(IOutlineLogger logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Labels outside any open brace block are ignored.
        /// </summary>
        public void AddItem(ConditionalGroupNode.InitializerEntry item)
        {
            ConditionalGroupNode block = CurrentBlock();
            if (block == null)
                return;
            if (block.Entries == null)
                block.Entries = new List<ConditionalGroupNode.InitializerEntry>();
            block.Entries.Add(item);
        }

        public void AddAccessLabel(SourcePoint start, SourcePoint end, string keyword, SourceText.SourceLine previousLine)
        {
            AddItem(new ConditionalGroupNode.LabelEntry(start, end, SourcePoint.EndOfLine(previousLine), keyword));
        }

        public void AddDefaultLabel(SourcePoint start, SourcePoint end, SourceText.SourceLine previousLine)
        {
            AddItem(new ConditionalGroupNode.PairEntry(start, end, SourcePoint.EndOfLine(previousLine), "default", null));
        }

        public void AddCaseLabel(SourceText.SourceLine line, Lexer2.Token[] tokens, int first, int last, SourceText.SourceLine previousLine)
        {
            // The label text runs from the first value token through the token just before the
            // colon.
            string label = line.Text.Substring(tokens[first].Start, tokens[last].End - tokens[first].Start);
            int start = 0;
            if (first > 0)
                start = tokens[first - 1].Start;
            AddItem(new ConditionalGroupNode.PairEntry(new SourcePoint(line, start), new SourcePoint(line, tokens[last].End), SourcePoint.EndOfLine(previousLine), "case", label));
        }

        /// <summary>
        /// Each section runs from its label to the next label. The last section ends at the end of
        /// the line before the closing brace, while its coordinate end is the brace itself.
        /// </summary>
        public void CloseSwitch(SourcePoint end, SourceText.SourceLine previousLine)
        {
            ConditionalGroupNode block = CloseAt(end);
            if (block?.Entries != null && block.Entries.Count > 0)
            {
                for (int i = 0; i < block.Entries.Count; i++)
                {
                    SourcePoint sectionEnd;
                    SourceCoordinates endCoordinates;
                    if (i == block.Entries.Count - 1)
                    {
                        sectionEnd = SourcePoint.EndOfLine(previousLine);
                        endCoordinates = end.Coordinates;
                    }
                    else
                    {
                        sectionEnd = block.Entries[i + 1].End;
                        endCoordinates = sectionEnd.Coordinates;
                    }
                    CompletedBlocks.Add(new PreprocessorSyntaxNode.EntryNode(block.Entries[i], sectionEnd, endCoordinates));
                }
            }
        }
    }

    /// <summary>
    /// Small state machine fed one token at a time. It remembers the keyword, signature and start
    /// of the statement that may own the next '{'.
    /// </summary>
    private class StatementCollector
    {
        private StatementState state;
        private string keyword;
        private int parenDepth;
        private string linkage;
        private IOutlineLogger logger;
        private int lastEnd;
        private SourcePoint statementStart = SourcePoint.Empty;
        private StringBuilder signature = new StringBuilder();
        private int lastLine = -1;

        public StatementCollector(IOutlineLogger logger)
        {
            this.logger = logger;
        }

        private void AppendToSignature(SourceText.SourceLine line, Lexer2.Token token, string text)
        {
            // A space is added between tokens that were not adjacent on the same line. The first
            // appended token never gets one, because lastLine is reset to -1.
            if (lastLine > 0 && (lastLine != line.Line || token.Start != lastEnd))
                signature.Append(" ");
            signature.Append(text);
            lastLine = line.Line;
            lastEnd = token.End;
        }

        public void Feed(SourceText.SourceLine line, Lexer2.Token token)
        {
            string text = token.GetText(line.Text);
            // "extern" reached while waiting for parameters moves to Other, so the branch below
            // starts a new statement for it.
            if (text == "extern" && state == StatementState.Start)
                state = StatementState.Other;

            bool isOpeningBrace = token.Type == Lexer2.TokenType.Bracket && text == "{";
            bool startsNewStatement = false;

            switch (state)
            {
                case StatementState.Else:
                    if (isOpeningBrace)
                        state = StatementState.Body;
                    else
                        startsNewStatement = true;
                    break;
                case StatementState.Other:
                case StatementState.Body:
                case StatementState.ExternBody:
                    startsNewStatement = true;
                    break;
                case StatementState.Start:
                    if (token.Type == Lexer2.TokenType.Bracket && text == "(")
                    {
                        state = StatementState.Parameters;
                        parenDepth = 1;
                    }
                    else
                    {
                        state = StatementState.Other;
                        startsNewStatement = true;
                    }
                    break;
                case StatementState.Parameters:
                    // The signature collects everything between the outer parentheses. The closing
                    // parenthesis itself is not added.
                    if (text == ")" && --parenDepth == 0)
                    {
                        state = StatementState.AfterParameters;
                        break;
                    }
                    AppendToSignature(line, token, text);
                    if (text == "(")
                        parenDepth++;
                    break;
                case StatementState.AfterParameters:
                    if (isOpeningBrace)
                        state = StatementState.Body;
                    else
                    {
                        state = StatementState.Other;
                        startsNewStatement = true;
                    }
                    break;
                case StatementState.ExternPending:
                    if (token.Type == Lexer2.TokenType.StringLiteral)
                    {
                        linkage = text;
                        state = StatementState.ExternLiteral;
                    }
                    else if (isOpeningBrace)
                    {
                        linkage = null;
                        state = StatementState.ExternBody;
                    }
                    else
                    {
                        state = StatementState.Other;
                        startsNewStatement = true;
                    }
                    break;
                case StatementState.ExternLiteral:
                    if (isOpeningBrace)
                        state = StatementState.ExternBody;
                    else
                    {
                        state = StatementState.Other;
                        startsNewStatement = true;
                    }
                    break;
                case StatementState.TypeName:
                    if (isOpeningBrace)
                        state = StatementState.Body;
                    else if (token.Type != Lexer2.TokenType.Keyword && token.Type != Lexer2.TokenType.Identifier)
                        state = StatementState.Other;
                    else
                        AppendToSignature(line, token, text);
                    break;
                default:
                    state = StatementState.Other;
                    break;
            }

            // Only a keyword or identifier can start a statement; any other token leaves the state
            // as the switch set it.
            if (startsNewStatement && (token.Type == Lexer2.TokenType.Keyword || token.Type == Lexer2.TokenType.Identifier))
            {
                statementStart = new SourcePoint(line, token.Start);
                signature.Length = 0;
                lastLine = -1;

                // Right after "else", the next word is appended, so "else if" is stored as one
                // keyword.
                if (state == StatementState.Else)
                    keyword = keyword + " " + text;
                else
                    keyword = text;

                if (keyword == "extern")
                    state = StatementState.ExternPending;
                else if (keyword == "else")
                    state = StatementState.Else;
                else if (keyword == "class" || keyword == "struct" || keyword == "enum" || keyword == "union")
                    state = StatementState.TypeName;
                else
                    state = StatementState.Start;
            }

            logger?.Log(LogSeverity.Statements, string.Format("{0} => {1}", text, state));
        }

        /// <summary>
        /// Returns a statement only when the state shows a '{' just opened a body or an extern
        /// block; otherwise null, and the block gets no statement.
        /// </summary>
        public ConditionalGroupNode.BlockInfo TakeStatement()
        {
            if (state == StatementState.Body)
            {
                logger?.Log(LogSeverity.Statements, string.Format("Got '{0}' statement at {1}", keyword, statementStart));
                return new ConditionalGroupNode.ConditionalBranchNode(statementStart, keyword, signature.ToString());
            }
            if (state == StatementState.ExternBody)
            {
                logger?.Log(LogSeverity.Statements, string.Format("Got extern at {0}", statementStart));
                return new ConditionalGroupNode.ExternBlockInfo(statementStart, linkage);
            }
            return null;
        }

        private enum StatementState
        {
            Other,
            Start,
            Parameters,
            AfterParameters,
            Body,
            ExternPending,
            ExternLiteral,
            ExternBody,
            Else,
            TypeName,
        }
    }

    public class PreprocessorGroupTracker
    {
        private PreprocessorSyntaxNode.GroupNode.GroupType? currentGroup;
        private SourceText.SourceLine groupStart;
        private SourceText.SourceLine groupEnd;
        private int groupCount;
        private int includeThreshold;
        private int defineThreshold;
        private IOutlineLogger logger;
        private PreprocessorSyntaxNode.DefineNode openDefine;
        public List<PreprocessorSyntaxNode> Groups = new List<PreprocessorSyntaxNode>();
        public List<PreprocessorSyntaxNode> MultiLineDefines = new List<PreprocessorSyntaxNode>();
        public List<DefineDirective> Defines = new List<DefineDirective>();

        public PreprocessorGroupTracker(int includeThreshold, int defineThreshold, IOutlineLogger logger)
        {
            this.includeThreshold = includeThreshold;
            this.defineThreshold = defineThreshold;
            this.logger = logger;
        }

        /// <summary>
        /// Groups consecutive #include or #define lines and tracks #define bodies continued over
        /// several lines. Lines holding only comments are ignored and do not break a group.
        /// </summary>
        public void Track(SourceText.SourceLine line, Lexer2.Token[] tokens)
        {
            if (DataExtensions.IsNullOrEmpty<Lexer2.Token>(tokens))
                return;
            if (!tokens.Any(t => t.Type != Lexer2.TokenType.Comment))
                return;

            bool continues = tokens[tokens.Length - 1].IsLineContinuation(line.Text);
            // While a multi-line define is open, continuation lines are swallowed here and do not
            // touch grouping. The define closes on the first line that does not end in a
            // continuation.
            if (openDefine != null)
            {
                if (!continues)
                {
                    logger?.Log(LogSeverity.Defines, string.Format("Multi-line #define ended at line {0}", line.Line + 1));
                    if (openDefine.TrySetEnd(SourcePoint.EndOfLine(line)))
                        MultiLineDefines.Add(openDefine);
                    Defines.Add(new DefineDirective(openDefine));
                    openDefine = null;
                    groupEnd = line;
                }
                return;
            }

            // Any non-directive line ends the current group.
            if (tokens[0].Type != Lexer2.TokenType.PreprocessorDirective)
            {
                FlushGroup();
                return;
            }

            string directive = tokens[0].GetText(line.Text);
            PreprocessorSyntaxNode.GroupNode.GroupType groupType;
            if (directive == "#include")
                groupType = PreprocessorSyntaxNode.GroupNode.GroupType.IncludeGroup;
            else if (directive == "#define")
                groupType = PreprocessorSyntaxNode.GroupNode.GroupType.DefineGroup;
            else
            {
                FlushGroup();
                return;
            }

            if (currentGroup == groupType)
            {
                groupCount++;
                groupEnd = line;
            }
            else
            {
                FlushGroup();
                currentGroup = groupType;
                groupCount = 1;
                groupStart = groupEnd = line;
            }

            if (groupType == PreprocessorSyntaxNode.GroupNode.GroupType.DefineGroup && tokens.Length >= 2)
            {
                string name = tokens[1].GetText(line.Text);
                DefineFlags flags = DefineFlags.None;
                int bodyStart = -1;

                if (tokens.Length >= 3)
                {
                    // A define is function-like only when '(' follows the name with no gap;
                    // "#define F (x)" is not.
                    if (tokens[2].Start == tokens[1].End && tokens[2].Length == 1 && tokens[2].GetText(line.Text) == "(")
                        flags |= DefineFlags.FunctionLike;

                    bodyStart = 2;
                    // For a parameter list, the body starts after the matching ')'. The scan stops
                    // one token short of the end, so a ')' in the last token is never matched.
                    if (bodyStart < tokens.Length && tokens[bodyStart].GetText(line.Text) == "(")
                    {
                        int depth = 1;
                        for (bodyStart++; bodyStart < tokens.Length - 1; bodyStart++)
                        {
                            if (tokens[bodyStart].Type == Lexer2.TokenType.Bracket && tokens[bodyStart].Length == 1)
                            {
                                char ch = line.Text[tokens[bodyStart].Start];
                                if (ch == '(')
                                    depth++;
                                else if (ch == ')' && --depth == 0)
                                {
                                    bodyStart++;
                                    break;
                                }
                            }
                        }
                    }

                    // Any non-comment token after the name sets HasBody, including the parameter
                    // list itself.
                    for (int i = 2; i < tokens.Length; i++)
                    {
                        if (tokens[i].Type != Lexer2.TokenType.Comment)
                            flags |= DefineFlags.HasBody;
                    }
                }

                if (continues)
                {
                    // A multi-line define starts at its body; when the body index is out of range,
                    // it starts at the end of the name.
                    openDefine = new PreprocessorSyntaxNode.DefineNode(new SourcePoint(line, bodyStart >= 0 && bodyStart < tokens.Length ? tokens[bodyStart].Start : tokens[1].End), name, flags);
                    logger?.Log(LogSeverity.Defines, string.Format("Multi-line #define starting at line {0}", groupStart.Line + 1));
                    return;
                }

                Defines.Add(new DefineDirective(name, SourceRange.MakeSingleLine(line.Line, 0, line.Text.Length), flags));
            }
        }

        private void FlushGroup()
        {
            if (!currentGroup.HasValue)
                return;

            int threshold = currentGroup == PreprocessorSyntaxNode.GroupNode.GroupType.IncludeGroup ? includeThreshold : defineThreshold;
            // Groups shorter than the threshold for their kind are discarded. The state is reset
            // either way.
            if (groupCount >= threshold)
            {
                PreprocessorSyntaxNode.GroupNode group = new PreprocessorSyntaxNode.GroupNode(new SourcePoint(groupStart, 0), SourcePoint.EndOfLine(groupEnd), currentGroup.Value, groupCount);
                logger?.Log(LogSeverity.Defines, string.Format("Adding {0} at {1} .. {2}", currentGroup, group.Start, group.End));
                Groups.Add(group);
            }
            currentGroup = null;
        }
    }

    private class CommentGroupTracker
    {
        private CommentGroupingRule[] rules;
        private Dictionary<string, CommentGroupState> openGroups = new Dictionary<string, CommentGroupState>();
        public List<PreprocessorSyntaxNode> CommentGroups = new List<PreprocessorSyntaxNode>();

        public CommentGroupTracker(CommentGroupingRule[] rules)
        {
            this.rules = DataExtensions.EnsureNotNull<CommentGroupingRule>(rules)
                .Where(r => !string.IsNullOrEmpty(r.ID) && r.Variants != null)
                .ToArray();
        }

        public void TrackComment(SourceText.SourceLine line, SourceText.SourceLine previousLine, string comment)
        {
            foreach (CommentGroupingRule rule in rules)
            {
                foreach (CommentVariant variant in rule.Variants)
                {
                    if (variant.Regex == null)
                        continue;

                    RegexMatch match = variant.Regex.Match(comment);
                    if (!match.Success)
                        continue;

                    // Only the first matching rule variant counts for a comment. The rule's state
                    // is shared by every comment that matches the rule's ID.
                    CommentGroupState group = DataExtensions.GetOrInsertNew<string, CommentGroupState>(openGroups, rule.ID);
                    group.MinLines = rule.MinLines;
                    // The previous group is emitted when this match is at least MinLines after the
                    // last one. It runs from that last comment to the line before this one.
                    if (group.LastComment.Text != null && line.Line - group.LastComment.Line >= rule.MinLines)
                        CommentGroups.Add(new PreprocessorSyntaxNode.TaggedCommentNode(new SourcePoint(group.LastComment, 0), SourcePoint.EndOfLine(previousLine), rule.ID, group.GroupName));

                    group.LastComment = line;
                    try
                    {
                        if (!string.IsNullOrEmpty(variant.NameFormat))
                            group.GroupName = string.Format(variant.NameFormat, match.Groups.Cast<object>().ToArray());
                        if (string.IsNullOrEmpty(group.GroupName))
                            group.GroupName = "...";
                    }
                    catch
                    {
                        group.GroupName = "...";
                    }
                    return;
                }
            }
        }

        public void FlushGroups(SourceText.SourceLine lastLine)
        {
            if (lastLine.Text == null)
                return;

            foreach (KeyValuePair<string, CommentGroupState> pair in openGroups)
            {
                CommentGroupState group = pair.Value;
                // Each open group is emitted up to the given line when it spans at least MinLines,
                // counting both ends, and when some comment matched.
                if (lastLine.Line - group.LastComment.Line + 1 >= group.MinLines && group.LastComment.Text != null)
                    CommentGroups.Add(new PreprocessorSyntaxNode.TaggedCommentNode(new SourcePoint(group.LastComment, 0), SourcePoint.EndOfLine(lastLine), pair.Key, group.GroupName));
            }
        }

        private class CommentGroupState
        {
            public SourceText.SourceLine LastComment;
            public string GroupName;
            internal int MinLines;
        }
    }

    private struct BlockEntry
    {
        public PreprocessorSyntaxNode Block;
        public int SourceIndex;

        public SourceCoordinates StartPosition
        {
            get { return Block.Start.Coordinates; }
        }

        public SourceCoordinates EndPosition
        {
            get { return Block.End.Coordinates; }
        }

        public BlockEntry(PreprocessorSyntaxNode block, int sourceIndex)
        {
            Block = block;
            SourceIndex = sourceIndex;
        }

        public override string ToString()
        {
            return string.Format("[{0,2}] {1}", SourceIndex, Block);
        }
    }

    /// <summary>
    /// The stage of the parser that writes a trace message to an IOutlineLogger.
    /// </summary>
    public enum LogSeverity
    {
        Tokens,
        SkippedRanges,
        Statements,
        Blocks,
        Defines,
        Merging,
    }

    [Flags]
    public enum DefineFlags
    {
        None = 0,
        HasBody = 1,
        FunctionLike = 2,
        Tagged = 4,
    }

    public interface IBlockNode
    {
        int StartLine { get; }
    }
}
