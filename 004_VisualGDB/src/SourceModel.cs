using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using MeldeTia.Tools;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Parsing.SemanticOutline.Patcher;
using LineTokens = LexerExtensions.LineTokens;
using ScopeDeclaration = NavigationInfo.ScopeDeclaration;
using EntityEntry = Document2.EntityEntry;

public class SourceModel
{
	/// <summary>
	/// Top-level blocks in line order: named blocks interleaved with hidden gap blocks.
	/// InsertGapBlocks always adds at least one block, so this is never empty after construction.
	/// </summary>
	public readonly OutlineBlock[] Blocks;
	private readonly bool isAnnotating;
	public readonly DocumentPath Document;
	/// <summary>
	/// Every #include and using namespace line in the file, in source order; passed on to the
	/// renderer.
	/// </summary>
	private readonly SourceLine[] outgoingReferences;
	private int regionStart;

	public SourceModel(DocumentPath document, NavigationInfo navigation, ISymbolFilter filter, CodeMergingStrategy mergingStrategy, SourceText source, byte[] preprocessedData = null)
	{
		// Each line is lexed once here, and every later step indexes this array by zero-based line
		// number.
		LineTokens[] allLines = LexerExtensions.SplitLines(new Lexer(null, true), source.Text, 0, int.MaxValue).ToArray();

		MergeContext mergeContext = null;
		// A merge context is built only for unrestricted filters, such as FallbackFilter or a
		// SymbolFilter that holds a file ID; with a null context InsertGapBlocks leaves the blocks
		// unmerged.
		if (filter.IsUnrestricted)
			mergeContext = new MergeContext(OutlineContext.FromLines(allLines), filter, source, preprocessedData);

		Blocks = BuildBlocks(navigation.RootScopes, filter, allLines, 0, allLines.Length, mergeContext);
		outgoingReferences = CollectOutgoingReferences(allLines);
		regionStart = FindRegionStart(allLines);
		isAnnotating = mergingStrategy is CodeMergingStrategy.AnnotatingSlicer;
		Document = document;
	}

	private int FindRegionStart(LineTokens[] allLines)
	{
		int i = 0;
		for (; i < allLines.Length; i++)
		{
			var kind = ClassifyLine(allLines[i]);
			if (kind == LineKind2.Plain)
				continue;
			if (kind == LineKind2.PragmaOnce)
				return i;
			if (kind == LineKind2.IfBlock)
			{
				// The explicit increment moves past the #if line, because break skips the loop's
				// own increment.
				i++;
				break;
			}
			return -1;
		}

		for (; i < allLines.Length; i++)
		{
			var kind = ClassifyLine(allLines[i]);
			if (kind == LineKind2.Plain)
				continue;
			if (kind == LineKind2.Define)
				return i;
			return -1;
		}
		return -1;
	}

	/// <summary>
	/// Lines with no tokens or only comment tokens count as Plain. Directive covers every other
	/// line with a non-comment token, plain code included. StartsWith also makes #ifdef and #ifndef
	/// count as IfBlock.
	/// </summary>
	private static LineKind2 ClassifyLine(LineTokens line)
	{
		if (line.Tokens.IsNullOrEmpty())
			return LineKind2.Plain;
		string firstLexeme = line.Tokens[0].GetText(line.Line.Text);
		if (firstLexeme == "#pragma" && line.Tokens.Length > 1 && line.Tokens[1].GetText(line.Line.Text) == "once")
			return LineKind2.PragmaOnce;
		if (firstLexeme.StartsWith("#if"))
			return LineKind2.IfBlock;
		if (firstLexeme == "#define")
			return LineKind2.Define;
		if (line.Tokens.Any(tk => tk.Type != Lexer2.TokenType.Comment))
			return LineKind2.Directive;
		return LineKind2.Plain;
	}

	private static SourceLine[] CollectOutgoingReferences(LineTokens[] allLines)
	{
		List<SourceLine> result = new List<SourceLine>();
		foreach (var line in allLines)
		{
			var rf = SourceLine.TryParse(line);
			if (rf.HasValue)
				result.Add(rf.Value);
		}
		return result.ToArray();
	}

	/// <summary>
	/// Walks sibling scopes in order. Each scope either becomes a merged block for a run of
	/// overlapping scopes or is built as a tree, and is dropped when nothing in it matched the
	/// filter. Gap blocks between the results are then added for the line range start..end.
	/// </summary>
	private static OutlineBlock[] BuildBlocks(ScopeDeclaration[] scopes, ISymbolFilter filter, LineTokens[] allLines, int start, int end, MergeContext mergeContext)
	{
		List<OutlineBlock> result = new List<OutlineBlock>();
		for (int i = 0; i < scopes.Length; i++)
		{
			ScopeDeclaration scope = scopes[i];
			FoldedSummary summary = AnalyzeFolding(scopes, i, filter);
			OutlineBlock block;
			// Overlapping scopes without children become one block listing all their names. That
			// block is kept only when at least one of them resolves in the filter.
			if (summary.FoldedCount > 0 && summary.CombineIds)
			{
				if (summary.ShouldQuote)
					block = OutlineBlock.FromNodes(scopes.Slice(i, summary.FoldedCount + 1), allLines);
				else
					block = null;
			}
			else
			{
				bool found = false;
				// Unmatched scopes take the default DeclarationOnly access, and unmatched
				// descendants inherit the nearest resolved ancestor's access. The block is dropped
				// when neither the scope nor any descendant resolved.
				block = OutlineBlock.Build(scope, filter, allLines, ref found, mergeContext, AccessLevel.DeclarationOnly);
				if (!found)
					block = null;
			}
			// Scopes counted as folded are always skipped, including when they overlapped a scope
			// with children and only that first scope was built.
			i += summary.FoldedCount;
			if (block != null)
				result.Add(block);
		}
		return InsertGapBlocks(result.ToArray(), allLines, start, end, mergeContext);
	}

	/// <summary>
	/// Counts how many following scopes start before the first scope's EndOffset, assuming the
	/// scopes are ordered by start. Example: the first spans 100..200 and the next ones start at
	/// 150 and 210, so FoldedCount is 1. ShouldQuote is true when any counted scope resolves, and
	/// CombineIds is true when none has children. The resolved access values are discarded.
	/// </summary>
	private static FoldedSummary AnalyzeFolding(ScopeDeclaration[] scopes, int startingIndex, ISymbolFilter filter)
	{
		int extraProcessed = 0;
		ScopeDeclaration first = scopes[startingIndex];
		AccessLevel access;
		bool resolved = filter.TryResolve(scopes[startingIndex].Entity.Entry, out access);
		bool hasChildren = !first.Children.IsNullOrEmpty();

		for (; startingIndex + extraProcessed + 1 < scopes.Length && scopes[startingIndex + extraProcessed + 1].StartOffset < first.EndOffset; extraProcessed++)
		{
			resolved |= filter.TryResolve(scopes[startingIndex + extraProcessed + 1].Entity.Entry, out access);
			if (!scopes[startingIndex + extraProcessed + 1].Children.IsNullOrEmpty())
				hasChildren = true;
		}
		return new FoldedSummary(extraProcessed, resolved, !hasChildren);
	}

	private static GapStats MeasureGap(LineTokens[] allLines, int line, int minLine)
	{
		GapStats stats = default(GapStats);
		for (int i = line - 1; i >= minLine; i--)
		{
			if (allLines[i].Tokens.Length == 0)
				stats.OuterGapLines++;
			else
			{
				if (allLines[i].Tokens.Any(tk => tk.Type != Lexer2.TokenType.Comment))
					break;
				stats.CommentLines = line - i;
				stats.OuterGapLines = 0;
			}
		}
		return stats;
	}

	/// <summary>
	/// Runs in two passes. The first pass measures each block's leading comments, the blank lines
	/// above them and the blank lines after it. The second pass inserts an unnamed gap block
	/// wherever lines before a block's ContentStart are not yet covered, and adds a final gap block
	/// for the tail.
	/// </summary>
	public static OutlineBlock[] InsertGapBlocks(OutlineBlock[] blocks, LineTokens[] allLines, int start, int end, MergeContext mergeContext)
	{
		List<OutlineBlock> result = new List<OutlineBlock>();
		int previousEnd = start;
		// Merging happens before measuring, so gaps are computed around the merged blocks.
		if (mergeContext != null)
			blocks = mergeContext.MergeBlocks(blocks, start, end).ToArray();

		foreach (OutlineBlock block in blocks)
		{
			// Measuring stops at the previous block's end, so no comment line is claimed by two
			// blocks.
			GapStats gap = MeasureGap(allLines, block.Range.FirstLine, previousEnd);
			// These writes change the block in place, because Range is a field of a class and not
			// a property.
			block.Range.LeadingCount = gap.CommentLines;
			block.Range.TrailingCount = gap.OuterGapLines;
			// Counts the blank lines after the block, stopping at the first non-empty line or at
			// end.
			for (int line = block.Range.EndLine; line < end; line++)
			{
				if (allLines[line].Tokens.Length != 0)
					break;
				block.Range.TrailingGap++;
			}
			previousEnd = block.Range.EndLine;
		}

		int gapStart = start;
		int previousTrailingGap = 0;
		foreach (OutlineBlock block in blocks)
		{
			if (block.Range.ContentStart > gapStart)
			{
				// A gap block records the previous block's trailing blank lines in TrailingCount
				// and, in TrailingGap, the blank lines above the next block's comments.
				var span = new OutlineBlock.LineSpan { FirstLine = gapStart, EndLine = block.Range.ContentStart, TrailingCount = previousTrailingGap, TrailingGap = block.Range.TrailingCount };
				result.Add(new OutlineBlock(span));
			}
			result.Add(block);
			// The next gap begins after this block's trailing blank lines, which makes them part
			// of the block.
			gapStart = block.Range.ExtendedEnd;
			previousTrailingGap = block.Range.TrailingGap;
		}

		// Covers the remaining lines. With no blocks at all this is the whole range, so the result
		// is never empty.
		if (gapStart < end || result.Count == 0)
		{
			var span = new OutlineBlock.LineSpan { FirstLine = gapStart, EndLine = end, TrailingCount = previousTrailingGap };
			result.Add(new OutlineBlock(span));
		}
		return result.ToArray();
	}

	/// <summary>
	/// Hidden top-level blocks, which includes every gap block, produce no output. The blocks index
	/// allLines by line number, so it is expected to hold the same lines they were built from.
	/// </summary>
	public List<OutputLine> RenderLines(string[] allLines)
	{
		List<OutputLine> result = new List<OutputLine>();
		foreach (var block in Blocks)
			if (!block.IsHidden)
				block.Emit(result, allLines, isAnnotating);
		return result;
	}

	/// <summary>
	/// Adds one empty output line only when the previous output line is non-empty and the source
	/// line just before the block (before) or just after it (after) is whitespace only. A null from
	/// TryGet adds nothing.
	/// </summary>
	private static void AddSeparator(List<OutputLine> output, OutlineBlock block, string[] allLines, bool before)
	{
		if (output.Count == 0 || string.IsNullOrEmpty(output[output.Count - 1].Text))
			return;
		string emptyLine;
		if (before)
			emptyLine = allLines.TryGet(block.Range.FirstLine - 1);
		else
			emptyLine = allLines.TryGet(block.Range.EndLine);
		if (emptyLine != null && emptyLine.Trim() == "")
			output.Add(new OutputLine("", -1, null));
	}

	/// <summary>
	/// Passes the stored blocks, outgoing references and region start to a new render context.
	/// </summary>
	public Renderer CreateRenderer(RenderRequest request, string[] currentLines, string[] originalLines)
	{
		return new RenderRequest.RenderContext(request, Document, Blocks, currentLines, originalLines, outgoingReferences, regionStart);
	}

	/// <summary>
	/// For a visible block with a non-empty header that is collapsible or has children, adds the
	/// declaration with the header cut out. Example: declaration 100..300 and header 150..180 give
	/// the keys 100..150 and 180..300. Other blocks add their whole declaration, and empty or
	/// negative pieces are removed at the end.
	/// </summary>
	public OutlineNodeKey[] CollectSymbols()
	{
		List<OutlineNodeKey> result = new List<OutlineNodeKey>();
		foreach (var block in Blocks)
		{
			if (block.IsHidden)
				continue;
			if (block.Header.Length > 0 && (block.CanCollapse || block.Children != null))
			{
				result.Add(OutlineNodeKey.Create(block.Declaration.StartOffset, block.Header.StartOffset));
				result.Add(OutlineNodeKey.Create(block.Header.EndOffset, block.Declaration.EndOffset));
				continue;
			}
			result.Add(block.Declaration);
		}
		result.RemoveAll(k => k.Length <= 0);
		return result.ToArray();
	}

	/// <summary>
	/// Callable scopes absorb all the references inside them, so the walk does not recurse into
	/// their children.
	/// </summary>
	private static bool CanContainReferences(ScopeDeclaration scope)
	{
		return !SymbolKindExtensions.IsCallable(scope.EntityKind);
	}

	/// <summary>
	/// Assigns slots in one forward pass, sharing index by ref through the recursion; slots sorted
	/// by Index and scopes ordered by start are expected. Each slot gets the innermost enclosing
	/// non-callable-nested scope. Slots before a scope are given to the parent, or left unset at
	/// the root level.
	/// </summary>
	private static void AssignReferences(DocumentPath document, IEnumerable<ScopeDeclaration> scopes, ReferenceSlot[] slots, ref int index, ScopeDeclaration parent = null)
	{
		foreach (ScopeDeclaration scope in scopes ?? new ScopeDeclaration[0])
		{
			// Slots before this scope's start lie in the parent between its children.
			while (index < slots.Length && slots[index].Index < scope.Entity.Range.Start)
			{
				if (parent != null)
				{
					var parentReference = new VisitableNodeReference { DriverSpecificID = Localizer.ParseSymbolID(parent.Entity.Entry.Name) };
					slots[index].Node.SetLocation(new SourceLocation2(document, slots[index].Position, parentReference));
				}
				index = index + 1;
			}

			if (index >= slots.Length)
				return;

			// The next slot falls inside this scope: children take their share first, and the rest
			// goes to this scope.
			if (slots[index].Index <= scope.Entity.Range.End)
			{
				if (CanContainReferences(scope) && !scope.Children.IsNullOrEmpty())
					AssignReferences(document, scope.Children, slots, ref index, scope);

				while (index < slots.Length && slots[index].Index <= scope.Entity.Range.End)
				{
					var reference = new VisitableNodeReference { DriverSpecificID = Localizer.ParseSymbolID(scope.Entity.Entry.Name) };
					slots[index].Node.SetLocation(new SourceLocation2(document, slots[index].Position, reference));
					index = index + 1;
				}
			}
		}
	}

	/// <summary>
	/// Lists each group's symbol with its declarations (formatted with signatures) and raw
	/// reference IDs, then lists every declaration and reference again grouped by generation in
	/// ascending order.
	/// </summary>
	public static string FormatReferenceReport(ReferenceGroup[] refs)
	{
		StringBuilder result = new StringBuilder();
		result.AppendLine("=== All references ===");
		foreach (var r in refs)
		{
			result.AppendLine(r.Symbol);
			foreach (var d in r.Declarations)
				result.AppendLine("\t" + Localizer.FormatSymbolID(d.SymbolID, MemberFlags.Signature) + " ");
			foreach (var s in r.References)
				result.AppendLine("\t" + s.SymbolID);
		}
		result.AppendLine("=== References by generation ===");
		foreach (var gen in refs.SelectMany(r => r.Declarations.Concat(r.References)).GroupBy(x => x.Generation).OrderBy(x => x.Key))
		{
			int sum = 0;
			foreach (var r in gen)
				sum += r.FileSize;
			// Integer division rounds down, so a generation totaling 3000 bytes prints 2 KB.
			result.AppendLine($"Generation {gen.Key} ({sum / 1024} KB):");
			foreach (var r in gen)
				result.AppendLine($"\t{Localizer.FormatSymbolID(r.SymbolID, MemberFlags.Signature)}: from {r.File}@{r.Line} (size={r.FileSize})");
		}
		return result.ToString();
	}

	public static void ReportReferencesFor(DocumentPath document, DependencyReader reader, IEnumerable<ReferenceSlot> slots, SourceText source)
	{
		NavigationInfo navigation = NavigationInfo.Create(reader, document.FullPath, source, false);
		// AssignReferences walks the slots forward only, so they are sorted by Index here.
		ReferenceSlot[] sortedSlots = slots.OrderBy(s => s.Index).ToArray();
		int index = 0;
		if (sortedSlots.Length != 0)
			source.SetReferenceSlots(sortedSlots, ToggleMode.Disabled);
		AssignReferences(document, navigation.RootScopes, sortedSlots, ref index, null);
	}

	/// <summary>
	/// One #include or using namespace line: its kind, zero-based line index and argument text.
	/// </summary>
	public record struct SourceLine(LineKind Kind, int LineNumber, string Argument)
	{
		public static SourceLine? TryParse(LineTokens line) => TryParseDirective(line.Line.Text, line.Tokens, line.Line.Index);

		/// <summary>
		/// Returns null for lines without tokens and for lines whose first token is neither
		/// #include nor using followed by namespace.
		/// </summary>
		public static SourceLine? TryParseDirective(string text, Lexer2.Token[] toks, int lineIndex)
		{
			if (toks.IsNullOrEmpty())
				return null;
			string firstToken = toks[0].GetText(text);
			if (firstToken == "#include")
			{
				// Joins only the include-argument tokens, so the delimiters are kept in whatever
				// form the lexer puts them in those tokens.
				string arg = "";
				foreach (var tk in toks.Skip(1))
					if (tk.Type == Lexer2.TokenType.IncludeDirectiveArgument)
						arg += tk.GetText(text);
				return new SourceLine(LineKind.Include, lineIndex, arg);
			}
			else if (firstToken == "using" && toks.Length > 2 && toks[1].GetText(text) == "namespace")
			{
				// Joins the non-comment tokens after namespace up to the first semicolon, with no
				// separators between them.
				var ns = "";
				foreach (var tk in toks.Skip(2))
				{
					string tt = tk.GetText(text);
					if (tt == ";")
						break;
					if (tk.Type != Lexer2.TokenType.Comment)
						ns += tt;
				}
				return new SourceLine(LineKind.UsingNamespace, lineIndex, ns);
			}
			else
				return null;
		}

		/// <summary>
		/// Turns a parsed line back into source text. Only the two LineKind values are handled, and
		/// any other value throws.
		/// </summary>
		public TaggedLine ToSourceLine()
		{
			switch (Kind)
			{
				case LineKind.Include:
					return $"#include {Argument}";
				case LineKind.UsingNamespace:
					return $"using namespace {Argument};";
				default:
					throw new Exception($"Invalid reference: {Kind}");
			}
		}
	}

	/// <summary>
	/// Display name of an outline block. Name is null for unnamed blocks, which makes them hidden.
	/// </summary>
	public struct SymbolTag
	{
		public string Qualifier;
		public string Signature;
		public string Suffix;
		public string Name;
		public string[] Parts;

		public SymbolTag(string name)
		{
			Qualifier = null;
			Signature = null;
			Suffix = null;
			Parts = null;
			Name = name;
		}

		public SymbolTag(string[] names)
		{
			Qualifier = null;
			Signature = null;
			Suffix = null;
			// Merged blocks keep the individual names in Parts and a comma-joined Name.
			Name = string.Join(",", names);
			Parts = names;
		}

		/// <summary>
		/// String concatenation turns null into empty, so FullName is "" rather than null when Name
		/// and Suffix are both null.
		/// </summary>
		public string FullName => Name + Suffix;

		public string[] SegmentList => Parts ?? new string[] { FullName }.WhereNotNullArray();

		public bool HasName => Name != null;

		public override string ToString() => FullName;

		public string ToSymbolComment() => "//$sym " + FullName;

		/// <summary>
		/// Uses the qualified name with template arguments and without trailing semicolons.
		/// Callables also get the qualifier without the name and the signature. A null formatted
		/// name leaves the tag nameless.
		/// </summary>
		public static SymbolTag FromNode(ScopeDeclaration scope)
		{
			string text = scope.FormatName(MemberFlags.Scope | MemberFlags.TemplateArgs | MemberFlags.Name, true, false, null)?.TrimEnd(new char[] { ';' });
			var res = new SymbolTag(text);
			if (SymbolKindExtensions.IsCallable(scope.EntityKind))
			{
				res.Qualifier = scope.FormatName(MemberFlags.Scope | MemberFlags.TemplateArgs, true, false, null)?.TrimEnd(new char[] { ';' });
				res.Signature = scope.FormatName(MemberFlags.Signature, true, false, null)?.TrimEnd(new char[] { ';' });
			}
			return res;
		}
	}

	/// <summary>
	/// A line range of the source, either named (one scope, or merged overlapping scopes) or an
	/// unnamed gap. Named blocks can carry nested blocks for their body.
	/// </summary>
	public class OutlineBlock
	{
		public LineSpan Range;
		public OutlineNodeKey Declaration;
		public OutlineNodeKey Header;
		/// <summary>
		/// Nested blocks for the body, including gap blocks except under namespaces; null when
		/// there are none.
		/// </summary>
		public OutlineBlock[] Children;
		public SymbolTag Symbol;
		public bool IsNamespace;
		public bool CanCollapse;
		public Annotation Annotation;
		public AccessRecord[] AccessRecords;
		public readonly OriginalNodeRef[] OriginalNodes;
		private object tag;
		private bool isEmitted;
		public SourceCoordinates BodyStart = SourceCoordinates.Invalid;
		public SourceCoordinates BodyEnd = SourceCoordinates.Invalid;
		/// <summary>
		/// Index in the output list of the block's first copied line, set by Emit; -1 before that.
		/// </summary>
		public int OutputStart = -1;

		public OutlineBlock()
		{
		}

		public OutlineBlock(ScopeDeclaration scope, SymbolTag symbol, AccessLevel access, SourceCoordinates start, SourceCoordinates end, OutlineNodeKey declaration, OutlineNodeKey header, OutlineBlock[] children, LineTokens[] allLines, ScopeDeclaration bodyScope, OriginalNodeRef[] originalNodes)
			: this(start.Line, end.Line + 1, originalNodes, allLines)
		{
			// Only callables with DeclarationOnly access collapse their body when emitted.
			CanCollapse = scope != null && SymbolKindExtensions.IsCallable(scope.EntityKind) && access == AccessLevel.DeclarationOnly;
			Declaration = declaration;
			Header = header;
			Children = children;
			Symbol = symbol;
			IsNamespace = scope?.EntityKind == SymbolKind.Namespace;
			if (bodyScope == null)
				bodyScope = scope;
			// Emit treats BodyStart as the position of the body's opening character and BodyEnd as
			// the position of its closing one. For a template with a single type child, these come
			// from that child.
			BodyStart = bodyScope != null ? ((SourceRange2)bodyScope.Entity).Anchor : SourceCoordinates.Invalid;
			BodyEnd = bodyScope != null ? ((SourceRange2)bodyScope.Entity).Cursor : SourceCoordinates.Invalid;
			if (scope?.EntityKind == SymbolKind.Namespace)
				Children = Children.ArrayWhere(c => !c.IsHidden).NullIfEmpty();
		}

		public OutlineBlock(int firstLine, int endLine, OriginalNodeRef[] originalNodes = null, LineTokens[] allLines = null)
		{
			Range = new LineSpan { FirstLine = firstLine, EndLine = endLine };
			OriginalNodes = originalNodes;
			if (allLines != null)
			{
				// SlicePlan supplies the annotation and the lines whose text is stored, trimmed,
				// as access records.
				SlicePlan plan = SlicePlan.Create(allLines, Range.FirstLine, Range.EndLine);
				Annotation = plan.Annotation;
				int[] accessLines = plan.AccessLines;
				if (accessLines == null)
					AccessRecords = null;
				else
					AccessRecords = accessLines.ArraySelect(line => new AccessRecord(line, allLines.TryGet(line).Line?.Text?.Trim()));
			}
		}

		/// <summary>
		/// Builds a gap block: it has no symbol, so it stays hidden at the top level.
		/// </summary>
		public OutlineBlock(LineSpan range)
		{
			Range = range;
		}

		/// <summary>
		/// Shows one-based inclusive lines: FirstLine 4 and EndLine 9 print as L5..9.
		/// </summary>
		public override string ToString()
		{
			string result = $"L{Range.FirstLine + 1}..{Range.EndLine}";
			if (Symbol.HasName)
				result = result + " = " + Symbol.ToString();
			result += $" [{Annotation}]";
			return result;
		}

		public bool IsHidden => !Symbol.HasName;

		[XmlIgnore]
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}

		public bool IsEmitted
		{
			get { return isEmitted; }
			set { isEmitted = value; }
		}

		/// <summary>
		/// Resolves the scope or falls back to the inherited access, builds children recursively
		/// for non-callable scopes, and wraps the children in gap blocks only when they fit inside
		/// the body's lines. found reports whether this scope or any descendant resolved.
		/// </summary>
		public static OutlineBlock Build(ScopeDeclaration scope, ISymbolFilter filter, LineTokens[] allLines, ref bool found, MergeContext mergeContext, AccessLevel defaultAccess)
		{
			AccessLevel access;
			bool resolved = filter.TryResolve(scope.Entity.Entry, out access);
			if (!resolved)
				access = defaultAccess;
			found = found | resolved;
			// Inside a namespace that is not itself in the filter, children that match nothing are
			// dropped.
			bool unresolvedNamespace = !resolved && scope.EntityKind == SymbolKind.Namespace;

			List<OutlineBlock> children = new List<OutlineBlock>();
			ScopeDeclaration bodyScope = scope;
			if (!SymbolKindExtensions.IsCallable(scope.EntityKind) && !scope.Children.IsNullOrEmpty())
			{
				ScopeDeclaration[] childScopes = scope.Children.ToArray();
				// A template around a single class-like scope uses that scope's body and members.
				if (scope.EntityKind == SymbolKind.Template)
				{
					if (scope.Children?.Count == 1 && SymbolKindExtensions.IsTypeLike(scope.Children[0].EntityKind))
					{
						bodyScope = scope.Children[0];
						childScopes = bodyScope.Children?.ToArray() ?? new ScopeDeclaration[0];
					}
				}

				childScopes = childScopes.ArrayWhere(IsOutlineChild);
				for (int i = 0; i < childScopes.Length; i++)
				{
					FoldedSummary summary = AnalyzeFolding(childScopes, i, filter);
					OutlineBlock child;
					// Unlike BuildBlocks, overlapping children are merged even when some have
					// children.
					if (summary.FoldedCount > 0)
					{
						if (!unresolvedNamespace || summary.ShouldQuote)
							child = FromNodes(childScopes.Slice(i, summary.FoldedCount + 1), allLines);
						else
							child = null;
						i += summary.FoldedCount;
					}
					else
					{
						bool childFound = false;
						child = Build(childScopes[i], filter, allLines, ref childFound, mergeContext, access);
						found = found | childFound;
						if (!childFound & unresolvedNamespace)
							child = null;
					}

					if (child != null)
					{
						// A child that starts before the previous child ends is skipped, keeping
						// children in order and non-overlapping.
						if (children.Count > 0)
						{
							OutlineBlock previous = children[children.Count - 1];
							if (child.Range.FirstLine < previous.Range.EndLine)
								continue;
						}
						children.Add(child);
					}
				}
			}

			OutlineBlock[] nestedBlocks = null;
			int bodyStartLine = -1;
			int bodyEndLine = -1;
			if (children.Count > 0)
			{
				var bodySpan = bodyScope.Entity.Span;
				if (!bodySpan.IsSameLine)
				{
					int openLine = ((SourceRange2)bodyScope.Entity).Anchor.Line;
					int closeLine = ((SourceRange2)bodyScope.Entity).Cursor.Line;
					// For a namespace whose brace lines are unknown (negative), the body is taken
					// to start one line above the first child and end one line below the last.
					// These lines are kept to patch BodyStart and BodyEnd after construction.
					if (bodyScope.EntityKind == SymbolKind.Namespace && bodyScope.Entity.Entry.Name != ".externc" && !scope.Children.IsNullOrEmpty())
					{
						if (openLine < 0)
							bodyStartLine = openLine = ((SourceRange2)scope.Children[0].Entity).Start.Line - 1;
						if (closeLine < 0)
							bodyEndLine = closeLine = ((SourceRange2)scope.Children[scope.Children.Count - 1].Entity).End.Line + 1;
					}

					// Nested blocks are made only when every child lies inside the body lines.
					// Otherwise Children stays null and Emit copies the block as plain lines.
					if (children[0].Range.FirstLine > openLine && children[children.Count - 1].Range.EndLine <= closeLine)
					{
						int minLine = openLine + 1;
						nestedBlocks = InsertGapBlocks(children.ArrayWhere(c => c.Range.FirstLine >= minLine), allLines, minLine, closeLine, mergeContext);
					}
				}
			}

			var entityRange = scope.Entity.Range;
			OutlineBlock result = new OutlineBlock(scope,
				SymbolTag.FromNode(scope),
				access,
				scope.Entity.Span.InclusiveStart,
				scope.Entity.Span.ExclusiveEnd,
				entityRange.ToDeclarationKey(),
				entityRange.ToHeaderKey(),
				nestedBlocks,
				allLines,
				bodyScope,
				new OriginalNodeRef[] { OriginalNodeRef.FromNodeInfo(scope.Entity) });

			if (bodyStartLine >= 0)
				result.BodyStart.Line = bodyStartLine;
			if (bodyEndLine >= 0)
				result.BodyEnd.Line = bodyEndLine;
			return result;
		}

		/// <summary>
		/// Comments, preprocessor lines, access specifiers, labels and zero-length callables never
		/// become outline children.
		/// </summary>
		private static bool IsOutlineChild(ScopeDeclaration scope)
		{
			if (scope.EntityKind == SymbolKind.Comment || scope.EntityKind == SymbolKind.Preprocessor || scope.EntityKind == SymbolKind.AccessSpecifier || scope.EntityKind == SymbolKind.Label)
				return false;
			if (SymbolKindExtensions.IsCallable(scope.EntityKind) && scope.StartOffset == scope.EndOffset)
				return false;
			return true;
		}

		/// <summary>
		/// Merges overlapping scopes into one block spanning the first scope's start line to the
		/// last scope's end line. Comment scopes contribute no name but are kept in OriginalNodes.
		/// </summary>
		public static OutlineBlock FromNodes(ScopeDeclaration[] scopes, LineTokens[] allLines)
		{
			string[] names = scopes.Where(s => !s.QualifiedName.Segments.LastOrDefault().IsComment).ArraySelect(s => s.FormatName(MemberFlags.ShortName, false, false, null));
			return new OutlineBlock(((SourceRange2)scopes[0].Entity).Start.Line,
				((SourceRange2)scopes.Last().Entity).End.Line + 1,
				scopes.ArraySelect(s => OriginalNodeRef.FromNodeInfo(s.Entity)),
				allLines)
			{ Symbol = new SymbolTag(names) };
		}

		/// <summary>
		/// Copies the block's lines, from its leading comments to EndLine, into output. Lines made
		/// up by Emit get source line -1.
		/// </summary>
		internal void Emit(List<OutputLine> output, string[] allLines, bool annotate)
		{
			// Blocks whose IsEmitted flag is set produce nothing.
			if (IsEmitted)
				return;

			AddSeparator(output, this, allLines, true);
			// In annotating mode, a //$sym marker line with the first line's indentation goes
			// before every named, non-namespace block.
			if (annotate && Symbol.HasName && !IsNamespace)
				output.Add(new OutputLine(Indentation.GetLeadingWhitespace(allLines[Range.FirstLine]) + Symbol.ToSymbolComment(), -1, this));

			OutputStart = output.Count;
			if (CanCollapse && BodyStart.Valid && BodyEnd.Valid)
			{
				string collapsedLine;
				// When only whitespace precedes the opening brace on its line, the header lines
				// are copied up to the line before the header's last line. That last line then
				// gets " {" appended, pulling the brace onto it.
				if (BodyStart.Line > Range.LeadingStart && allLines[BodyStart.Line].Substring(0, BodyStart.CharOffset).Trim() == "")
				{
					for (int line = Range.LeadingStart; line < BodyStart.Line - 1; line++)
						output.Add(new OutputLine(allLines.TryGet(line), line, this));
					collapsedLine = allLines.TryGet(BodyStart.Line - 1) + " {";
				}
				else
				{
					for (int line = Range.LeadingStart; line < BodyStart.Line; line++)
						output.Add(new OutputLine(allLines.TryGet(line), line, this));
					// Otherwise the text up to and including the opening brace is kept.
					collapsedLine = allLines[BodyStart.Line].Substring(0, BodyStart.CharOffset + 1);
				}
				collapsedLine += "/*...*/";
				collapsedLine += allLines[BodyEnd.Line].Substring(BodyEnd.CharOffset);
				output.Add(new OutputLine(collapsedLine, -1, this));
				for (int line = BodyEnd.Line + 1; line < Range.EndLine; line++)
					output.Add(new OutputLine(allLines.TryGet(line), line, this));
			}
			else if (Children.IsNullOrEmpty() || BodyStart.Line < 0 || BodyEnd.Line < 0 || BodyStart.Line >= BodyEnd.Line)
			{
				// Used when there are no children or the body lines are unknown or on one line.
				for (int line = Range.LeadingStart; line < Range.EndLine; line++)
					output.Add(new OutputLine(allLines.TryGet(line), line, this));
			}
			else
			{
				for (int line = Range.LeadingStart; line <= BodyStart.Line; line++)
					output.Add(new OutputLine(allLines.TryGet(line), line, this));
				// Children are emitted whether hidden or not, so gap blocks inside a class body
				// copy their lines.
				foreach (var child in Children)
					child.Emit(output, allLines, annotate);
				for (int line = BodyEnd.Line; line < Range.EndLine; line++)
					output.Add(new OutputLine(allLines.TryGet(line), line, this));
			}

			AddSeparator(output, this, allLines, false);
		}

		/// <summary>
		/// FirstLine is inclusive and EndLine exclusive. The counts extend the range upward over
		/// comments and blank lines, and downward over blank lines.
		/// </summary>
		public struct LineSpan
		{
			public int FirstLine;
			public int EndLine;
			public int LeadingCount;
			/// <summary>
			/// In named blocks, the blank lines above the leading comments; in gap blocks, the
			/// previous block's trailing blank lines.
			/// </summary>
			public int TrailingCount;
			public int TrailingGap;

			public int LeadingStart => FirstLine - LeadingCount;

			public int ContentStart => FirstLine - LeadingCount - TrailingCount;

			public int ExtendedEnd => EndLine + TrailingGap;

			public int Length => EndLine - FirstLine;

			/// <summary>
			/// Returns the start without the blank lines above the comments (false) or with them
			/// (true).
			/// </summary>
			public int MeasureFor(bool includeGap)
			{
				if (!includeGap)
					return LeadingStart;
				return ContentStart;
			}

			public override string ToString() => $"L[{FirstLine + 1}..{EndLine})";

			/// <summary>
			/// Example: [10,20) sliced at 15 gives [10,15) with no trailing gap when keepStart is
			/// true, and [15,20) with no leading lines otherwise. The line must lie inside
			/// [FirstLine, EndLine).
			/// </summary>
			public LineSpan SliceAt(int line, bool keepStart)
			{
				if (line < FirstLine || line >= EndLine)
					throw new Exception("Cannot slice a range outside its normal bounds");

				LineSpan result;
				if (keepStart)
				{
					result = this;
					result.EndLine = line;
					result.TrailingGap = 0;
					return result;
				}

				result = this;
				result.FirstLine = line;
				result.TrailingCount = 0;
				result.LeadingCount = 0;
				return result;
			}
		}

		public record struct AccessRecord(int OriginalLine, string Value);

		public record struct OriginalNodeRef(DriverSpecificSymbolID Id, SymbolKind Kind)
		{
			internal static OriginalNodeRef FromNodeInfo(Entity entity) => new OriginalNodeRef(Localizer.ParseSymbolID(entity.Entry.Name), entity.Kind);
		}
	}

	/// <summary>
	/// Looks up symbols in a fixed map of allowed access levels. With useDispatchIDs, entry IDs are
	/// converted to dispatch IDs before the lookup.
	/// </summary>
	public class SymbolFilter : ISymbolFilter
	{
		private readonly Dictionary<DriverSpecificSymbolID, AccessLevel> symbols;
		private readonly bool useDispatchIDs;

		/// <summary>
		/// True when any key is a file ID.
		/// </summary>
		public bool IsUnrestricted => symbols.Keys.Any(k => Localizer.IsFileID(k.RawName));

		public bool ContainsName(string name) => symbols.ContainsKey(Localizer.NameToSymbolID(name));

		public SymbolFilter(Dictionary<DriverSpecificSymbolID, AccessLevel> symbols, bool useDispatchIDs, HashSet<DriverSpecificSymbolID> confidentlyOtherSymbols = null)
		{
			this.symbols = symbols;
			this.useDispatchIDs = useDispatchIDs;
		}

		public bool TryResolve(EntityEntry entry, out AccessLevel access)
		{
			DriverSpecificSymbolID symbol = entry.ToSymbolID(false);
			if (useDispatchIDs)
				symbol = Localizer.ToDispatchID(symbol);
			return symbols.TryGetValue(symbol, out access);
		}
	}

	/// <summary>
	/// Resolves every entry. The inner filter's access is used only when it is higher than the
	/// default.
	/// </summary>
	public class FallbackFilter : ISymbolFilter
	{
		private readonly AccessLevel defaultAccess;
		private readonly ISymbolFilter innerFilter;

		public FallbackFilter(AccessLevel defaultAccess, ISymbolFilter innerFilter = null)
		{
			this.defaultAccess = defaultAccess;
			this.innerFilter = innerFilter;
		}

		public bool IsUnrestricted => true;

		public bool ContainsName(string name) => true;

		public bool TryResolve(EntityEntry entry, out AccessLevel access)
		{
			if (innerFilter != null && innerFilter.TryResolve(entry, out access) && access > defaultAccess)
				return true;
			access = defaultAccess;
			return true;
		}
	}

	private record struct FoldedSummary(int FoldedCount, bool ShouldQuote, bool CombineIds);

	private record struct GapStats(int CommentLines, int OuterGapLines);

	/// <summary>
	/// Index is a source offset, compared with scope ranges in AssignReferences.
	/// </summary>
	public class ReferenceSlot : IIndexedItem, IPositioned
	{
		public readonly SymbolResolutionBase Node;
		private readonly int index;
		private SourceCoordinates position = SourceCoordinates.Invalid;

		public ReferenceSlot(SymbolResolutionBase node, int index)
		{
			Node = node;
			this.index = index;
		}

		public int Index => index;

		public SourceCoordinates Position
		{
			get { return position; }
			set { position = value; }
		}
	}

	/// <summary>
	/// SourceLine is -1 for lines Emit makes up, such as separators, markers and collapsed bodies.
	/// </summary>
	public struct OutputLine
	{
		public readonly string Text;
		public readonly int SourceLine;
		public readonly OutlineBlock Owner;

		public OutputLine(string text, int sourceLine, OutlineBlock owner)
		{
			Text = text;
			SourceLine = sourceLine;
			Owner = owner;
		}

		public override string ToString() => Text;
	}

	private enum LineKind2
	{
		PragmaOnce,
		IfBlock,
		Define,
		Plain,
		Directive,
	}

	public enum LineKind
	{
		Include,
		UsingNamespace,
	}

	public interface ISymbolFilter
	{
		bool IsUnrestricted { get; }
		bool ContainsName(string name);
		bool TryResolve(EntityEntry entry, out AccessLevel access);
	}
}
