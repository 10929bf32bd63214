/*
 * Collects the per-file results of a Clang IntelliSense parse and answers editor queries about
 * them: diagnostics with their fix-it edits, hidden line spans, folding regions, task comments,
 * code quotes, code annotations and a per-location diagnostic-entry table. The constructor runs
 * the whole pipeline once. PairWithAddresses turns the parse result's byte offsets into
 * line/column coordinates for every stage that needs them. Later editor calls read these results
 * under _threadLock. ApplyEdit feeds each buffer change into _lineWiseMapper and shifts the hidden
 * spans, so GetFoldingRegions, GetErrorList and GetDiagnosticAt translate stored coordinates to
 * current buffer positions through the mapper before returning them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppLanguageService;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio;
using GalleRio.GUI;
using VisualGDB.Backend.Annotations.Public;
using CppProjectEngine.Annotations;
using CppProjectEngine.Settings;
using ZalmeZa.Editor.Coordinates;

internal class ClangSourceAnalyzer : IDisposable
{
	/// <summary>
	/// DefaultMapping is used by the folding, error-list and diagnostic lookups; ForwardMapping is
	/// used only by GetLocationForOffset.
	/// </summary>
	private const LocationMapper.MappingMode DefaultMapping = 0;
	private const LocationMapper.MappingMode ForwardMapping = (LocationMapper.MappingMode)1;

	/// <summary>
	/// These classifier kinds are compared both with each token's b and with the state carried from
	/// one line to the next; CodeState is the state before the first line.
	/// </summary>
	private const CharClassifier.KeywordKind CodeState = (CharClassifier.KeywordKind)1;
	private const CharClassifier.KeywordKind BraceKind = (CharClassifier.KeywordKind)4;
	private const CharClassifier.KeywordKind DirectiveKind = (CharClassifier.KeywordKind)9;
	private const CharClassifier.KeywordKind CommentKind = (CharClassifier.KeywordKind)11;

	/// <summary>
	/// GetErrorList turns these four severities into list entries and skips diagnostics with any
	/// other severity.
	/// </summary>
	private const DiagnosticSeverity NoteSeverity = (DiagnosticSeverity)1;
	private const DiagnosticSeverity WarningSeverity = (DiagnosticSeverity)3;
	private const DiagnosticSeverity ErrorSeverity = (DiagnosticSeverity)4;
	private const DiagnosticSeverity FatalSeverity = (DiagnosticSeverity)5;

	/// <summary>
	/// SetEntries indexes this table by an entry's b. At one location a later entry replaces the
	/// stored one only if its value is at least the highest value seen there. Kinds whose value is
	/// -1 are never stored, and kinds outside the table are always stored.
	/// </summary>
	private static readonly int[] EntryPriorities = { -1, 1, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 0, 0, 0, 0, 3, 2, 0, 0, 0, 0, -1, 0, 0, 0, 0, 0, 0 };

	public readonly DiagnosticAnnotation[] DiagnosticAnnotations;
	public bool IsDisabled;
	public readonly RdbInfoBlock RdbInfo;
	private readonly string _sourcePath;
	private readonly FileHandle _projectContext;
	private readonly CodeSenseBackend.SourceText _sourceFile;
	public readonly SymbolLocator JumpNavigator;
	public CodeQuote[] CodeQuotes;
	public readonly ReplacementEdit[] TaskComments;
	public readonly AnnotationCollection Annotations;
	/// <summary>
	/// Built by AnalyzeSource; DetectFunctionDefinitions later rewrites some Braces entries in
	/// place as Definition entries.
	/// </summary>
	private List<FoldRegion> _foldRegions;
	/// <summary>
	/// Cursor into _codeRegions. _foldingCacheStart holds the absolute line of the cached node's
	/// first hidden line, so the two must always be updated together.
	/// </summary>
	private LinkedListNode<LineSpan> _foldingCacheEntry;
	private int _foldingCacheStart;
	/// <summary>
	/// Built lazily by GetOffset from the file bytes.
	/// </summary>
	private int[] _lineStarts;
	public readonly string[] IncludePaths;
	public readonly byte[] Digest;
	private readonly CppLanguageServiceSettings _options;
	private SymbolIndexBuilder.SourceTree _symbolIndex;
	private readonly LocationMapper _lineWiseMapper = new LocationMapper();
	private object _threadLock = new object();
	private LinkedList<LineSpan> _codeRegions = new LinkedList<LineSpan>();
	/// <summary>
	/// One diagnostic entry per coordinate of the parsed text, chosen by EntryPriorities; the
	/// mapper translates buffer coordinates before lookup.
	/// </summary>
	private Dictionary<SourceCoordinates, DiagnosticEntry> _niCompleteEntries = new Dictionary<SourceCoordinates, DiagnosticEntry>();

	/// <summary>
	/// Before PairWithAddresses the address is a byte offset; afterwards it is the line/column pair
	/// together with the character offset.
	/// </summary>
	public struct AddressedItem<_AddressTy, _DataTy>
	{
		public readonly _AddressTy Address;
		public readonly _DataTy Payload;
		public AddressedItem(_AddressTy address, _DataTy payload)
		{
			Address = address;
			Payload = payload;
		}
	}

	/// <summary>
	/// Lines and characters are zero-based and stay -1 until set; ToString prints them one-based.
	/// </summary>
	public class FoldRegion
	{
		public enum FoldKind
		{
			Conditional = 0,
			Region = 1,			//Is defined in the source with `#pragma region SampleRegion'
			Braces = 2,			//Zone between { and }.
			Definition = 3,		//Zone between { and } of a function.
			Comment = 4,		//A multiline comment.
		};
		public FoldKind Kind;
		public string Text;

		public override string ToString()
		{
			var ret = string.Format("({0}, {1}) - ({2}, {3}) [{4}, {5}]",
			  StartLine + 1, 1 + StartCharacter, EndLine + 1, 1 + EndCharacter, Kind, Text);
			if (PrevTokenEnd.Valid)
				ret += $" (PrevTokenEnd={PrevTokenEnd.Line + 1}, {PrevTokenEnd.CharOffset + 1})";
			return ret;
		}

		/// <summary>
		/// For Braces regions this holds the position recorded for the token before the '{',
		/// possibly on an earlier line; DetectFunctionDefinitions moves the fold start there.
		/// </summary>
		public SourceCoordinates PrevTokenEnd = SourceCoordinates.Invalid;
		public int StartLine = -1, StartCharacter = -1;
		public int EndLine = -1;
		public int EndCharacter = -1;
	}

	public abstract class SourceEdit
	{
		public readonly SourceRange Range;

		protected SourceEdit(SourceRange range)
		{
			Range = range;
		}

		public class TextReplacement : SourceEdit
		{
			public readonly string Replacement;
			public readonly string Removal;

			public TextReplacement(SourceRange range, string replacement, string removal)
				: base(range)
			{
				Replacement = replacement;
				Removal = removal;
			}

			public override string ToString()
			{
				if (string.IsNullOrEmpty(Removal))
					return string.Format("Remove '{0}'", Replacement);
				if (Removal.EndsWith("::" + Replacement))
					return Removal;
				if (string.IsNullOrEmpty(Replacement))
					return string.Format("Insert '{0}'", Removal);
				return string.Format("Replace '{0}' with '{1}'", Replacement, Removal);
			}
		}

		/// <summary>
		/// Range is the diagnostic's first range and Source its second range, as filled in by
		/// CreateDiagnosticAnnotations.
		/// </summary>
		public class LineMove : SourceEdit
		{
			public readonly SourceRange Source;
			public readonly string Destination;
			public readonly string MovedText;

			public LineMove(SourceRange source, SourceRange range, string destination, string movedText)
				: base(range)
			{
				Source = source;
				Destination = destination;
				MovedText = movedText;
			}

			public override string ToString()
			{
				if (string.IsNullOrEmpty(MovedText))
					return string.Format("Move '{0}'", Destination);
				return string.Format("Replace '{0}' with '{1}'", MovedText, Destination);
			}
		}
	}

	/// <summary>
	/// Index points into both the diagnostics array and its parallel result array. EndRange
	/// receives the first range and StartRange the second; slot 0 holds the start and slot 1 the
	/// end, and each stays Invalid until its marker is resolved.
	/// </summary>
	private class FixItEntry
	{
		public int Index;
		public MacroDefinition Macro;
		public SourceCoordinates[] StartRange = new SourceCoordinates[] { SourceCoordinates.Invalid, SourceCoordinates.Invalid };
		public SourceCoordinates[] EndRange = new SourceCoordinates[] { SourceCoordinates.Invalid, SourceCoordinates.Invalid };
	}

	private class AnnotationText
	{
		public string Text;
		public SourceCoordinates Location;
	}

	/// <summary>
	/// A run of Length hidden lines that begins Offset lines after the end of the previous run.
	/// </summary>
	private struct LineSpan
	{
		public int Offset;
		public int Length;

		public override string ToString()
		{
			return string.Format("{0} lines at previous + {1}", Length, Offset);
		}
	}

	/// <summary>
	/// One end of a fix-it range. IsOpening picks the entry's first range, and IsRange picks the
	/// start slot rather than the end slot.
	/// </summary>
	private struct EdgeMarker
	{
		public FixItEntry Entry;
		public bool IsOpening;
		public bool IsRange;
	}

	/// <summary>
	/// PrimaryEdits and SecondaryEdits stay null until the first edit of that kind arrives.
	/// </summary>
	public struct DiagnosticAnnotation
	{
		public DiagnosticRecord Annotation;
		public List<SourceEdit> PrimaryEdits;
		public List<SourceEdit> SecondaryEdits;
	}

	/// <summary>
	/// A function contributes two points that share one Owner, so resolving its start and end fills
	/// a single AnnotationText.
	/// </summary>
	private struct AnnotationPayload
	{
		public AnnotationText Owner;
		public bool IsEnd;
	}

	/// <summary>
	/// The order of steps matters: SetEntries needs _sourceFile, and DetectFunctionDefinitions
	/// needs the _foldRegions that AnalyzeSource produces.
	/// </summary>
	public ClangSourceAnalyzer(CodeSenseBackend backend, string sourcePath, CodeSenseBackend.SourceText sourceFile,
		RdbParser.RdbSource info, bool trackBraces, FileHandle projectContext, ContextLogger.ILogContext logger)
	{
		_options = backend.Plugin.Settings;
		_sourceFile = sourceFile;
		_sourcePath = sourcePath;
		_projectContext = projectContext;
		SetEntries(info.a);

		TaskComments = AnalyzeSource(sourceFile, info, trackBraces);
		DiagnosticAnnotations = CreateDiagnosticAnnotations(sourceFile, info.e, sourcePath);
		IncludePaths = info.g;

		// If RdbInfoBlock.g throws, RdbInfo stays null, which also disables JumpNavigator,
		// SymbolIndex and the code annotations below. Later failures are only logged.
		if (info.d != null)
		{
			try
			{
				RdbInfo = RdbInfoBlock.g(info.d);
				if (RdbInfo.p != null)
					JumpNavigator = new SymbolLocator(sourceFile, RdbInfo, this);

				if (RdbInfo.m != null && _foldRegions != null && _options.Other.AdjustFunctionOutlining)
					DetectFunctionDefinitions();
			}
			catch (Exception ex)
			{
				logger.ReportException(ex, "while trying to parse advanced RDB info block");
			}
		}

		// Each location becomes a quote of the whole line containing offset i.b, read from this
		// file's text or from a file loaded through the backend. Any failure silently leaves
		// CodeQuotes null.
		if (info.f != null)
		{
			try
			{
				RdbParser.RdbDocument document = RdbParser.u(info.f);
				if (document?.a != null)
				{
					List<CodeQuote> quotes = new List<CodeQuote>();
					foreach (SourceFileUtils.FileLocation i in document.a)
					{
						CodeSenseBackend.SourceText file;
						if (SourceFileUtils.k2(i.a, sourcePath))
							file = sourceFile;
						else
							file = backend.LoadSourceText(i.a);
						// The walk back stops just after the previous '\n', and the forward walk
						// stops before '\r' or '\n', so the quote holds no line break.
						int start = file.e(i.b);
						for (; start > 0; start--)
							if (file.Text[start - 1] == '\n')
								break;
						int end = start;
						while (end < file.Text.Length)
						{
							if (file.Text[end] == '\r' || file.Text[end] == '\n')
								break;
							end++;
						}
						var text = file.Text.Substring(start, end - start);
						int lineNumber = 0;
						// Counts newlines before the line start, giving a zero-based line number
						// (the navigation bar adds one for display).
						for (int i2 = start - 1; i2 >= 0; i2--)
							if (file.Text[i2] == '\n')
								lineNumber++;

						quotes.Add(new CodeQuote { FileName = i.a, LineContent = text, LineNumber = lineNumber });
					}
					CodeQuotes = quotes.ToArray();
				}
			}
			catch
			{
			}
		}

		if (RdbInfo?.m != null && _options.CodeJumps.EnableCodeAnnotations)
		{
			try
			{
				Annotations = CreateAnnotations(backend);
			}
			catch (Exception ex)
			{
				logger.ReportException(ex, "while trying to build code annotations");
			}
		}

		Digest = info.b;
	}

	/// <summary>
	/// The whitelist of symbol kinds whose functions DetectFunctionDefinitions may treat as
	/// definitions.
	/// </summary>
	private static bool IsDefinitionKind(SymbolKind2 kind)
	{
		switch ((int)kind)
		{
			case 1:
			case 4:
			case 5:
			case 9:
			case 10:
			case 13:
			case 14:
			case 15:
			case 17:
			case 20:
			case 21:
			case 24:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Turns brace folds that close a known function into Definition folds. Each accepted function
	/// adds a start point at a and an end point at c. Once resolved, end coordinates key the owning
	/// text and start coordinates become its Location. A Braces region whose closing brace sits
	/// exactly at a function end is then rewritten.
	/// </summary>
	private void DetectFunctionDefinitions()
	{
		var points = new List<AddressedItem<int, AnnotationPayload>>();

		foreach (RdbInfoBlock.RdbFunctions.RdbFunctionEntry function in RdbInfo.m.b)
		{
			RdbInfoBlock.RdbSymbolInfo symbol;
			if (!RdbInfo.c().TryGetValue(function.f, out symbol))
				continue;
			if (!IsDefinitionKind(symbol.a))
				continue;

			RdbInfoBlock.RdbTypeInfo type = RdbInfo.e(function.f);
			if (type.b() != null)
			{
				var definition = new AnnotationText { Text = type.b() };
				points.Add(new AddressedItem<int, AnnotationPayload>(function.a, new AnnotationPayload { Owner = definition, IsEnd = false }));
				points.Add(new AddressedItem<int, AnnotationPayload>(function.c, new AnnotationPayload { Owner = definition, IsEnd = true }));
			}
		}

		var definitionEnds = new Dictionary<SourceCoordinates, AnnotationText>();
		foreach (var p in PairWithAddresses(_sourceFile, points))
		{
			if (p.Payload.IsEnd)
				definitionEnds[p.Address.Key] = p.Payload.Owner;
			else
				p.Payload.Owner.Location = p.Address.Key;
		}

		foreach (FoldRegion region in _foldRegions)
		{
			AnnotationText definition;
			if (region.Kind == FoldRegion.FoldKind.Braces && definitionEnds.TryGetValue(new SourceCoordinates(region.EndLine, region.EndCharacter), out definition))
			{
				region.Kind = FoldRegion.FoldKind.Definition;
				// When a token preceded the '{', the fold begins right after it and is labelled "{
				// ... }". Otherwise it begins at the function start and shows the type text.
				if (region.PrevTokenEnd.Valid)
				{
					region.StartLine = region.PrevTokenEnd.Line;
					region.StartCharacter = region.PrevTokenEnd.CharOffset;
					// Extending the end by one puts the closing '}' inside the fold.
					region.EndCharacter++;
					region.Text = "{ ... }";
				}
				else
				{
					region.StartLine = definition.Location.Line;
					region.StartCharacter = definition.Location.CharOffset;
					region.EndCharacter++;
					region.Text = definition.Text;
				}
			}
		}
	}

	/// <summary>
	/// Returns the default target when the symbol, its type text or the annotation setting rules it
	/// out. It dereferences RdbInfo, so it must only be called when RdbInfo is set.
	/// </summary>
	public CodeJumpsController.SearchTarget GetSymbolInfo(uint address, bool explicitRequest)
	{
		RdbInfoBlock.RdbSymbolInfo symbol;
		if (!RdbInfo.c().TryGetValue(address, out symbol))
			return default(CodeJumpsController.SearchTarget);

		RdbInfoBlock.RdbTypeInfo type = RdbInfo.e(address);
		if (type.b() == null)
			return default(CodeJumpsController.SearchTarget);

		if (!ClangIntelliSenseService.ShouldAnnotate(_options, symbol.a, explicitRequest))
			return default(CodeJumpsController.SearchTarget);

		return new CodeJumpsController.SearchTarget(type, _projectContext, address, _sourcePath, symbol.a);
	}

	/// <summary>
	/// Only exact, searchable targets get a LazyCodeAnnotation, placed at each function's start
	/// point a.
	/// </summary>
	private AnnotationCollection CreateAnnotations(CodeSenseBackend backend)
	{
		List<AddressedItem<int, ICodeAnnotation>> result = new List<AddressedItem<int, ICodeAnnotation>>();

		foreach (RdbInfoBlock.RdbFunctions.RdbFunctionEntry function in RdbInfo.m.b)
		{
			CodeJumpsController.SearchTarget target = GetSymbolInfo(function.f, false);
			if (target.CanSearch && target.IsExact)
				result.Add(new AddressedItem<int, ICodeAnnotation>(function.a, new LazyCodeAnnotation(backend, target)));
		}

		return new AnnotationCollection(PairWithAddresses(_sourceFile, result)
			.Select(r => new CodeAnnotationRecord { Location = r.Address.Key, Annotation = r.Payload })
			.ToList());
	}

	/// <summary>
	/// Builds one DiagnosticAnnotation per diagnostic and attaches fix-it edits whose ranges lie in
	/// sourcePath. A fix-it needs its first range and, when b is set, its second range to resolve
	/// to valid coordinates; otherwise it is dropped.
	/// </summary>
	private static DiagnosticAnnotation[] CreateDiagnosticAnnotations(CodeSenseBackend.SourceText sourceFile, SourceFileUtils.FileRecord2[] diagnostics, string sourcePath)
	{
		if (diagnostics == null)
			return null;

		var markers = new List<AddressedItem<int, EdgeMarker>>();
		var fixIts = new List<FixItEntry>();
		DiagnosticAnnotation[] result = ArrayExtensions.k<SourceFileUtils.FileRecord2, DiagnosticAnnotation>(diagnostics, d => new DiagnosticAnnotation { Annotation = d.a });

		for (int i = 0; i < diagnostics.Length; i++)
		{
			if (diagnostics[i].b == null)
				continue;
			MacroDefinition[] macros = MacroDefinition.f(diagnostics[i].b);
			if (macros == null)
				continue;

			foreach (MacroDefinition macro in macros)
			{
				if (!SourceFileUtils.k2(macro.e, sourcePath))
					continue;

				var entry = new FixItEntry { Index = i, Macro = macro };
				// Two markers give the start and end of the first range, d and d + i.
				markers.Add(new AddressedItem<int, EdgeMarker>(macro.d, new EdgeMarker { Entry = entry, IsOpening = true, IsRange = true }));
				markers.Add(new AddressedItem<int, EdgeMarker>(macro.d + macro.i, new EdgeMarker { Entry = entry, IsOpening = true }));

				// A second range exists only when b is set and k is not -1. If it lies in another
				// file, the whole fix-it is skipped.
				if (macro.b != null && macro.k != -1)
				{
					if (!SourceFileUtils.k2(macro.b, sourcePath))
						continue;
					markers.Add(new AddressedItem<int, EdgeMarker>(macro.k, new EdgeMarker { Entry = entry, IsOpening = false, IsRange = true }));
					markers.Add(new AddressedItem<int, EdgeMarker>(macro.k + macro.c, new EdgeMarker { Entry = entry, IsOpening = false }));
				}

				fixIts.Add(entry);
			}
		}

		foreach (var marker in PairWithAddresses(sourceFile, markers))
		{
			// Markers for the first range write into EndRange and the rest into StartRange. Slot 0
			// takes the start and slot 1 the end.
			SourceCoordinates[] range = marker.Payload.IsOpening ? marker.Payload.Entry.EndRange : marker.Payload.Entry.StartRange;
			range[marker.Payload.IsRange ? 0 : 1] = marker.Address.Key;
		}

		foreach (FixItEntry entry in fixIts)
		{
			if (!entry.EndRange[0].Valid || !entry.EndRange[1].Valid)
				continue;

			var range = new SourceRange(entry.EndRange[0], entry.EndRange[1]);
			SourceEdit edit;
			// With a second range the edit is a LineMove from that range to the first one;
			// otherwise it is a TextReplacement over the first range.
			if (entry.Macro.b != null)
			{
				if (!entry.StartRange[0].Valid || !entry.StartRange[1].Valid)
					continue;
				edit = new SourceEdit.LineMove(new SourceRange(entry.StartRange[0], entry.StartRange[1]), range,
					sourceFile.k(entry.Macro.k, entry.Macro.c), sourceFile.k(entry.Macro.d, entry.Macro.i));
			}
			else
			{
				edit = new SourceEdit.TextReplacement(range, sourceFile.k(entry.Macro.d, entry.Macro.i), entry.Macro.j);
			}

			// The flag a decides whether the edit is listed as primary or secondary, and the list
			// is created on first use.
			if (entry.Macro.a)
			{
				if (result[entry.Index].PrimaryEdits == null)
					result[entry.Index].PrimaryEdits = new List<SourceEdit>();
				result[entry.Index].PrimaryEdits.Add(edit);
			}
			else
			{
				if (result[entry.Index].SecondaryEdits == null)
					result[entry.Index].SecondaryEdits = new List<SourceEdit>();
				result[entry.Index].SecondaryEdits.Add(edit);
			}
		}

		return result;
	}

	/// <summary>
	/// Rebuilds _niCompleteEntries from byte offsets. A null input clears it, but otherwise it is
	/// only added to and never cleared. Entries arrive sorted by location from PairWithAddresses,
	/// so entries for one location are adjacent.
	/// </summary>
	private void SetEntries(DiagnosticEntry[] input)
	{
		if (input == null)
		{
			lock (_threadLock)
				_niCompleteEntries.Clear();
			return;
		}

		List<AddressedItem<int, DiagnosticEntry>> entries = new List<AddressedItem<int, DiagnosticEntry>>();
		foreach (DiagnosticEntry info in input)
			entries.Add(new AddressedItem<int, DiagnosticEntry>(info.a, info));

		var located = PairWithAddresses(_sourceFile, entries);

		SourceCoordinates lastLocation = SourceCoordinates.Invalid;
		int priority = 0;

		lock (_threadLock)
		{
			foreach (var e in located)
			{
				// The priority restarts at 0 for each new location, so on their own, entries whose
				// table value is -1 are skipped.
				if (e.Address.Key != lastLocation)
				{
					lastLocation = e.Address.Key;
					priority = 0;
				}

				int kind = (int)e.Payload.b;
				if (kind >= 0 && kind < EntryPriorities.Length)
				{
					int entryPriority = EntryPriorities[kind];
					if (entryPriority < priority)
						continue;
					priority = entryPriority;
				}

				_niCompleteEntries[e.Address.Key] = e.Payload;
			}
		}
	}

	public bool TryResolveSource(ref SourceCoordinates coords, LocationMapper.MappingMode behavior)
	{
		lock (_threadLock)
		{
			return _lineWiseMapper.h(ref coords, false, behavior);
		}
	}

	/// <summary>
	/// Translates through the mapper. On failure it returns false and leaves coords unchanged.
	/// </summary>
	public bool TryNormalize(ref SourceCoordinates coords, LocationMapper.MappingMode behavior)
	{
		lock (_threadLock)
		{
			SourceCoordinates res = _lineWiseMapper.u(coords, behavior, false, false);
			if (!res.Valid)
				return false;
			coords = res;
			return true;
		}
	}

	/// <summary>
	/// Scans the text line by line with the classifier, carrying its state across lines. The scan
	/// collects conditional, region, brace and multi-line comment folds plus task-keyword comments,
	/// and turns ranges from info.c into hidden line spans. It publishes _codeRegions and
	/// _foldRegions under the lock and returns the task comments.
	/// </summary>
	private ReplacementEdit[] AnalyzeSource(CodeSenseBackend.SourceText sourceFile, RdbParser.RdbSource info, bool trackBraces)
	{
		LineRange[] ranges = info.c;
		if (sourceFile == null)
		{
			// With no text there are no spans, no folds and no task comments.
			_codeRegions = null;
			return null;
		}

		var classifier = new CharClassifier((string)null, false);
		List<LineRange> hiddenRanges = new List<LineRange>();
		if (ranges != null)
		{
			hiddenRanges = new List<LineRange>(ranges);
			// Ranges are sorted by their start b so they can be matched against sorted entries in
			// one pass.
			hiddenRanges.Sort((x, y) => x.b.CompareTo(y.b));
		}

		// A range is kept visible if an entry falls inside it on a later line than the range's
		// first line. Example: a range at bytes 100–200 with an entry at byte 150 and a '\n' at
		// byte 120 is removed.
		if (info.a != null)
		{
			List<DiagnosticEntry> entries = info.a.ToList();
			entries.Sort((x, y) => x.a.CompareTo(y.a));
			int entryIndex = 0;
			for (int i = 0; i < hiddenRanges.Count; i++)
			{
				int rangeStart = hiddenRanges[i].b;
				int rangeEnd = hiddenRanges[i].b + hiddenRanges[i].a;
				while (entryIndex < entries.Count && entries[entryIndex].a < rangeStart)
					entryIndex++;
				if (entryIndex >= entries.Count)
					break;

				if (entries[entryIndex].a >= rangeStart && entries[entryIndex].a < rangeEnd)
				{
					bool hasLineBreak = false;
					// This scan runs on Bytes because offsets are still byte offsets here; the
					// conversion to character offsets happens below.
					for (int j = rangeStart; j < entries[entryIndex].a; j++)
					{
						if (sourceFile.Bytes[j] == 10)
						{
							hasLineBreak = true;
							break;
						}
					}
					if (hasLineBreak)
						hiddenRanges.RemoveAt(i--);
				}
			}
		}

		int[] rangeStarts = new int[hiddenRanges.Count];
		int[] rangeEnds = new int[hiddenRanges.Count];
		for (int i = 0; i < hiddenRanges.Count; i++)
		{
			rangeStarts[i] = hiddenRanges[i].b;
			rangeEnds[i] = hiddenRanges[i].b + hiddenRanges[i].a;
		}
		// After this conversion the range bounds can be compared with character positions in Text,
		// such as nextLine.
		if (sourceFile.HasMultibyteChars)
		{
			LineOffsetUtilities.ConvertToCharOffsets(sourceFile.Bytes, rangeStarts);
			LineOffsetUtilities.ConvertToCharOffsets(sourceFile.Bytes, rangeEnds);
		}

		int rangeIndex = 0;
		var lineSpans = new LinkedList<LineSpan>();
		var foldRegions = new List<FoldRegion>();
		var pending = new Stack<FoldRegion>();
		int hiddenStartLine = -1;
		int line = 0;
		int lastSpanEnd = 0;
		int previousLineLength = 0;
		CharClassifier.KeywordKind state = CodeState;
		// Keywords come from a ';'-separated setting and are matched case-insensitively.
		HashSet<string> taskKeywords = DataExtensions.ToHashSet<string>((_options.Comments.TaskKeywords ?? "").Split(new char[] { ';' }), StringComparer.InvariantCultureIgnoreCase);
		var taskComments = new List<ReplacementEdit>();
		SourceCoordinates lastToken = SourceCoordinates.Invalid;
		SourceCoordinates commentStart = SourceCoordinates.Invalid;

		int lineStart = 0;
		while (lineStart < sourceFile.Text.Length)
		{
			int nextLine = sourceFile.Text.IndexOf('\n', lineStart);
			if (nextLine == -1)
				nextLine = sourceFile.Text.Length;
			else
				nextLine++;

			// lineText stops before the first '\r' or '\n', so lineLength excludes the line break.
			int lineBreak = sourceFile.Text.IndexOfAny(new char[] { '\r', '\n' }, lineStart, nextLine - lineStart);
			int lineLength = lineBreak == -1 ? nextLine - lineStart : lineBreak - lineStart;
			string lineText = sourceFile.Text.Substring(lineStart, lineLength);
			CharClassifier.KeywordMatch[] tokens = classifier.d(lineText, ref state, true);

			// A comment still open at line end starts a fold at column e of the line's last token.
			// The fold ends when a later line leaves the comment state, at position a of that
			// line's first token.
			if (state == CommentKind && !commentStart.Valid && tokens.Length != 0)
			{
				commentStart = new SourceCoordinates(line, tokens[tokens.Length - 1].e);
			}
			else if (state != CommentKind && commentStart.Valid)
			{
				if (tokens.Length != 0)
					foldRegions.Add(new FoldRegion { Kind = FoldRegion.FoldKind.Comment, StartLine = commentStart.Line, StartCharacter = commentStart.CharOffset, EndLine = line, EndCharacter = tokens[0].a });
				commentStart = SourceCoordinates.Invalid;
			}

			if (tokens != null && tokens.Length != 0 && tokens[0].b == DirectiveKind)
			{
				// The directive name is the first token without its leading character, trimmed.
				string directive = lineText.Substring(tokens[0].e + 1, tokens[0].d() - 1).Trim();
				if (directive == "ifdef" || directive == "ifndef" || directive == "if")
				{
					pending.Push(new FoldRegion { Kind = FoldRegion.FoldKind.Conditional, StartLine = line + 1, StartCharacter = 0 });
				}
				else if (directive == "endif" || directive == "elif" || directive == "else")
				{
					// Closing a conditional first discards any unclosed brace or region entries
					// stacked above it.
					while (pending.Count > 0 && pending.Peek().Kind != FoldRegion.FoldKind.Conditional)
						pending.Pop();

					if (pending.Count > 0)
					{
						FoldRegion region = pending.Pop();
						region.EndLine = line - 1;
						region.EndCharacter = previousLineLength;
						if (region.EndLine >= region.StartLine + 1)
							foldRegions.Add(region);
					}

					// #elif and #else close the previous branch and open a new one on the next
					// line.
					if (directive == "elif" || directive == "else")
						pending.Push(new FoldRegion { Kind = FoldRegion.FoldKind.Conditional, StartLine = line + 1, StartCharacter = 0 });
				}
				else if (directive == "pragma" && tokens.Length > 1)
				{
					string pragma = lineText.Substring(tokens[1].e, tokens[1].d());
					if (pragma == "region")
					{
						// The region name is everything after the second token, trimmed; "..." is
						// used when it is empty.
						string name = tokens[1].a > lineText.Length ? "" : lineText.Substring(tokens[1].a).Trim();
						if (string.IsNullOrEmpty(name))
							name = "...";
						pending.Push(new FoldRegion { Kind = FoldRegion.FoldKind.Region, StartLine = line, StartCharacter = 0, Text = name });
					}
					else if (pragma == "endregion")
					{
						while (pending.Count > 0 && pending.Peek().Kind != FoldRegion.FoldKind.Region)
							pending.Pop();

						if (pending.Count > 0)
						{
							FoldRegion region = pending.Pop();
							region.EndLine = line;
							region.EndCharacter = lineLength;
							if (region.EndLine >= region.StartLine + 1)
								foldRegions.Add(region);
						}
					}
				}
			}

			if (trackBraces && tokens != null)
			{
				foreach (CharClassifier.KeywordMatch token in tokens)
				{
					// lastToken survives across lines, so the token before a '{' may lie on an
					// earlier line.
					SourceCoordinates previousToken = lastToken;
					lastToken = new SourceCoordinates(line, token.a);
					if (token.b == BraceKind && token.e < lineText.Length)
					{
						if (lineText[token.e] == '{')
						{
							pending.Push(new FoldRegion { Kind = FoldRegion.FoldKind.Braces, StartLine = line, StartCharacter = token.e + 1, PrevTokenEnd = previousToken });
						}
						else if (lineText[token.e] == '}' && pending.Count > 0 && pending.Peek().Kind == FoldRegion.FoldKind.Braces)
						{
							FoldRegion region = pending.Pop();
							region.EndLine = line;
							region.EndCharacter = token.e;
							if (region.EndLine >= region.StartLine + 1)
								foldRegions.Add(region);
						}
					}
				}
			}

			if (tokens != null && taskKeywords.Count > 0)
			{
				// The first run of characters that TaskCommentHelper.n accepts is the candidate
				// word. If it is a configured keyword, an edit is recorded at its column together
				// with the comment text trimmed of spaces, tabs, '*' and '/'.
				foreach (CharClassifier.KeywordMatch token in tokens.Where(t => t.b == CommentKind))
				{
					string comment = lineText.Substring(token.e, token.d());
					int wordStart = -1;
					int wordEnd = comment.Length;
					for (int k = 0; k < comment.Length; k++)
					{
						if (wordStart == -1 && TaskCommentHelper.n(comment[k]))
							wordStart = k;
						if (wordStart != -1 && !TaskCommentHelper.n(comment[k]))
						{
							wordEnd = k;
							break;
						}
					}

					if (wordStart >= 0)
					{
						string word = comment.Substring(wordStart, wordEnd - wordStart);
						if (taskKeywords.Contains(word))
							taskComments.Add(new ReplacementEdit { newText = SourceFile, location = new SourceCoordinates(line, wordStart + token.e), oldText = comment.Trim(' ', '\t', '*', '/') });
					}
				}
			}

			// Ranges that end on the current line are skipped. A range that starts here and
			// continues makes the following line the first hidden one.
			if (hiddenStartLine == -1)
			{
				while (rangeIndex < rangeStarts.Length && rangeStarts[rangeIndex] < nextLine)
				{
					if (rangeEnds[rangeIndex] < nextLine)
						rangeIndex++;
					else
					{
						hiddenStartLine = line + 1;
						break;
					}
				}
			}

			// On the line where the open range ends, hidden lines from hiddenStartLine up to the
			// line before this one are recorded.
			if (hiddenStartLine != -1 && rangeIndex < rangeStarts.Length && rangeEnds[rangeIndex] < nextLine)
			{
				AddLineSpan(lineSpans, hiddenStartLine, line, ref lastSpanEnd);
				hiddenStartLine = -1;
				rangeIndex++;
			}

			previousLineLength = lineLength;
			lineStart = nextLine;
			line++;
		}

		// A range still open at the end of the text hides everything up to the last line.
		if (hiddenStartLine != -1)
			AddLineSpan(lineSpans, hiddenStartLine, line, ref lastSpanEnd);

		lock (_threadLock)
		{
			_codeRegions = lineSpans;
			_foldRegions = foldRegions;
		}
		return taskComments.ToArray();
	}

	/// <summary>
	/// endLine is exclusive. Example: start 5, end 9, lastSpanEnd 2 gives Offset 3, Length 4 and
	/// moves lastSpanEnd to 9. When end is start or start + 1, nothing is added.
	/// </summary>
	private static void AddLineSpan(LinkedList<LineSpan> spans, int startLine, int endLine, ref int lastSpanEnd)
	{
		int lastLine = endLine - 1;
		if (lastLine >= startLine)
		{
			spans.AddLast(new LineSpan { Offset = startLine - lastSpanEnd, Length = Math.Max(0, lastLine - startLine + 1) });
			lastSpanEnd = lastLine + 1;
		}
	}

	public List<AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>> PairWithSourceLines<_DataTy>(List<AddressedItem<int, _DataTy>> points)
	{
		return PairWithAddresses(_sourceFile, points);
	}

	/// <summary>
	/// Converts byte offsets to line/column coordinates in one pass over the text. Points are
	/// sorted in place, so the caller's list order changes. Offsets past the text end are dropped,
	/// and the result keeps the character offset beside each coordinate.
	/// </summary>
	public static List<AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>> PairWithAddresses<_DataTy>(
		CodeSenseBackend.SourceText currentSource, List<AddressedItem<int, _DataTy>> points)
	{
		points.Sort((a, b) => a.Address.CompareTo(b.Address));

		var result = new List<AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>>() { Capacity = points.Count };

		int[] arr = new int[points.Count];
		for (int i = 0; i < points.Count; i++)
			arr[i] = points[i].Address;
		if (currentSource.HasMultibyteChars)
			LineOffsetUtilities.ConvertToCharOffsets(currentSource.Bytes, arr);

		int ptr = 0, line = 0;
		for (int start = 0; start < currentSource.Text.Length; )
		{
			int end = currentSource.Text.IndexOf('\n', start);
			if (end == -1) end = currentSource.Text.Length; else end++;

			// Each point before the end of the current line, including its '\n', gets a column
			// relative to that line's start.
			while (ptr < points.Count && arr[ptr] < end)
			{
				var pos = new SourceCoordinates(line, arr[ptr] - start);
				result.Add(new AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>(new KeyValuePair<SourceCoordinates, int>(pos, arr[ptr]), points[ptr].Payload));
				ptr++;
			}

			if (ptr >= points.Count)
				break;

			start = end;
			line++;
		}

		// A point exactly at the end of the text gets column 0 on the line after the last one
		// scanned.
		while (ptr < points.Count && arr[ptr] == currentSource.Text.Length)
		{
			var pos = new SourceCoordinates(line, 0);
			result.Add(new AddressedItem<KeyValuePair<SourceCoordinates, int>, _DataTy>(new KeyValuePair<SourceCoordinates, int>(pos, arr[ptr]), points[ptr].Payload));
			ptr++;
		}

		return result;
	}

	/// <summary>
	/// Returns null when there are no folds. Otherwise each fold gets its label and isOpen value
	/// and is translated through the mapper; folds whose ends no longer map are left out.
	/// TryNormalize takes the same lock again, which Monitor allows.
	/// </summary>
	public List<ParseContext.SpanRecord> GetFoldingRegions()
	{
		lock (_threadLock)
		{
			if (_foldRegions == null || _foldRegions.Count == 0)
				return null;

			List<ParseContext.SpanRecord> output = new List<ParseContext.SpanRecord>();
			foreach (FoldRegion p in _foldRegions)
			{
				var rec = new ParseContext.SpanRecord();
				switch (p.Kind)
				{
					case FoldRegion.FoldKind.Definition:
						rec.isOpen = true;
						rec.text = p.Text;
						break;
					case FoldRegion.FoldKind.Region:
						rec.text = p.Text;
						break;
					case FoldRegion.FoldKind.Conditional:
					case FoldRegion.FoldKind.Braces:
						rec.text = "...";
						break;
					case FoldRegion.FoldKind.Comment:
						rec.isOpen = _options.Other.CollapseToDefinitionsAffectsComments;
						rec.text = "/* ... */";
						break;
				}

				var start = new SourceCoordinates(p.StartLine, p.StartCharacter);
				var end = new SourceCoordinates(p.EndLine, p.EndCharacter);

				if (TryNormalize(ref start, DefaultMapping) && TryNormalize(ref end, DefaultMapping))
				{
					rec.span = TextSpanConverter.f(new SourceRange(start, end));
					output.Add(rec);
				}
			}
			return output;
		}
	}

	/// <summary>
	/// Diagnostics are listed only when the session is not indexed and this analyzer is not
	/// disabled. The list is then extended by TaskCommentHelper, and smart tags are built for the
	/// entries in this file.
	/// </summary>
	public SourceSpanInfo[] GetErrorList(CppFileSession session, ITextBuffer buffer, IVsTextLines textBuffer)
	{
		List<SourceSpanInfo> ret = new List<SourceSpanInfo>();
		if (DiagnosticAnnotations != null && !session.IsIndexed && !IsDisabled)
		{
			foreach (DiagnosticAnnotation msg in DiagnosticAnnotations)
			{
				DiagnosticRecord cm = msg.Annotation;
				string file = ClangIntelliSenseService.ResolveFileCase(cm.h);
				// Diagnostic line and column are one-based, hence the subtraction of 1.
				var pos = new SourceCoordinates(cm.e - 1, cm.f - 1);
				var textSpan = default(TextSpan);

				if (!string.IsNullOrEmpty(file))
					textSpan = TextSpanConverter.f(new SourceRange(pos, pos));

				var text2 = "";

				SpanKind severity;
				switch (cm.b)
				{
					case FatalSeverity:
						severity = SpanKind.Literal;
						text2 = "Error: ";
						break;
					case ErrorSeverity:
						severity = SpanKind.Keyword;
						text2 = "Error: ";
						break;
					case WarningSeverity:
						severity = SpanKind.Comment;
						text2 = "Warning: ";
						break;
					case NoteSeverity:
						severity = SpanKind.Normal;
						break;
					default:
						continue;
				}

				// The low 24 bits of c give the order and the high 8 bits the stamp.
				var errItem = new SourceSpanInfo()
				{
					filePath = file,
					text = "[Clang IntelliSense] " + text2 + cm.g,
					span = textSpan,
					kind = severity,
					tag = msg,
					order = cm.c & 0xffffff,
					stamp = (uint)cm.c >> 24
				};

				ret.Add(errItem);
			}
		}

		try
		{
			TaskCommentHelper.z(ret, _sourcePath, _sourceFile, session.Engine);
		}
		catch (Exception ex)
		{
			session.CoreLog.ReportException(ex, "while trying to extend error record ranges");
		}

		var array = ret.ToArray();

		var stream = textBuffer as IVsTextStream;
		var factory = session.SmartTagManager as SmartTagHost;
		if (factory != null && stream != null)
		{
			try
			{
				var genericTags = new List<IStaticSmartTag>();
				for (int i = 0; i < array.Length; i++)
				{
					if (!SourceFileUtils.k2(array[i].filePath, _sourcePath))
						continue;

					var start = new SourceCoordinates(array[i].span.iStartLine, array[i].span.iStartIndex);
					var end = new SourceCoordinates(array[i].span.iEndLine, array[i].span.iEndIndex);
					// The span is moved to current buffer coordinates when both ends map;
					// otherwise the parsed coordinates stay.
					if (TryNormalize(ref start, DefaultMapping) && TryNormalize(ref end, DefaultMapping))
						array[i].span = TextSpanConverter.f(new SourceRange(start, end));

					var lineArray = _sourceFile.Text.Split('\n');

					UsageAction fixIt1 = UsageAction.CreateFromUse(array[i], session, buffer, lineArray);
					INode fixIt2 = SymbolIncludeResolver.TryCreate(array[i], session, buffer, lineArray);
					DiagnosticAnnotation message = default(DiagnosticAnnotation);
					if (array[i].tag is DiagnosticAnnotation)
						message = (DiagnosticAnnotation)array[i].tag;

					var tags = new List<IStaticSmartTag>();
					if (!string.IsNullOrEmpty(message.Annotation.d))
					{
						tags.Add(new QuickFixTag(array[i], message, textBuffer, stream, message.Annotation.d, session.Engine, this));
					}

					if (message.SecondaryEdits != null || fixIt1 != null || fixIt2 != null)
					{
						tags.Add(new ActionSmartTag(array[i], message, textBuffer, stream, this, new INode[] { fixIt1, fixIt2 }));
					}

					// A single tag is registered directly and two are wrapped in a SmartTagGroup;
					// all collected tags go to the host in one call.
					if (tags.Count == 1)
						genericTags.Add(tags[0]);
					else if (tags.Count > 1)
						genericTags.Add(new SmartTagGroup(tags.ToArray()));
				}

				factory.i(genericTags);
			}
			catch (Exception ex)
			{
				session.CoreLog.ReportException(ex, "while trying to build smart tags for FixIt-s");
			}
		}
		return array;
	}

	/// <summary>
	/// Advances the cached cursor forward to the last span that starts at or before offset, or
	/// stays on the first span when offset precedes it. Going backwards restarts from the first
	/// span. Callers hold _threadLock.
	/// </summary>
	private LinkedListNode<LineSpan> GetClosestRetainedFoldingEntry(int offset)
	{
		if (_codeRegions == null || _codeRegions.Count == 0)
			return null;
		if (_foldingCacheEntry == null || offset < _foldingCacheStart)
		{
			_foldingCacheEntry = _codeRegions.First;
			_foldingCacheStart = _foldingCacheEntry.Value.Offset;
		}
		while (_foldingCacheEntry.Next != null)
		{
			if (offset < (_foldingCacheStart + _foldingCacheEntry.Value.Length + _foldingCacheEntry.Next.Value.Offset))
				break;

			_foldingCacheStart += _foldingCacheEntry.Value.Length + _foldingCacheEntry.Next.Value.Offset;
			_foldingCacheEntry = _foldingCacheEntry.Next;
		}
		return _foldingCacheEntry;
	}

	public bool IsHidden(int offsetInLines)
	{
		lock (_threadLock)
		{
			try
			{
				var cr = GetClosestRetainedFoldingEntry(offsetInLines);
				if (cr == null)
					return false;
				int offset = offsetInLines - _foldingCacheStart;
				return offset >= 0 && offset < cr.Value.Length;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// When the line count changes, the hidden spans are adjusted before the mapper records the
	/// edit.
	/// </summary>
	public void ApplyEdit(SourceCoordinates coordinates, SourceCoordinates oldEndpoint, SourceCoordinates newEndpoint)
	{
		lock (_threadLock)
		{
			if (oldEndpoint.Line != newEndpoint.Line)
				AdjustOutliningAfterLinesShift(coordinates.Line, oldEndpoint.Line, newEndpoint.Line - oldEndpoint.Line);

			_lineWiseMapper.a(coordinates, oldEndpoint, newEndpoint);
		}
	}

	/// <summary>
	/// Adjusts the spans for an edit covering lines after to oldEnd that adds shift lines. The
	/// cursor cache is reset because absolute positions change.
	/// </summary>
	private void AdjustOutliningAfterLinesShift(int after, int oldEnd, int shift)
	{
		var cr = GetClosestRetainedFoldingEntry(after);
		if (cr == null)
			return;

		var start = _foldingCacheStart;
		_foldingCacheStart = 0;
		_foldingCacheEntry = null;

		var node = cr;
		while (node != null)
		{
			int regionStart = start, regionEnd = start + node.Value.Length - 1;

			// Offsets are relative, so shifting this span's Offset also moves every later span.
			if (oldEnd < regionStart)
			{
				//Modification ended _before_ the current region, so we just need to update the start of this region
				var value = node.Value;
				value.Offset += shift;
				node.Value = value;
				return;
			}

			//`after' below is an inclusive line index
			if (after > regionEnd)
			{
				start += node.Value.Length;
				node = node.Next;
				if (node != null)
					start += node.Value.Offset;

				continue;
			}

			if (after >= regionStart && after <= regionEnd && oldEnd >= regionStart && oldEnd <= regionEnd)
			{
				//Entire modification is inside the current region, so we just adjust the length
				var value = node.Value;
				value.Length += shift;
				node.Value = value;
				return;
			}

			//Modification started inside the region but ended outside

			var prevNode = node;
			// A span overlapped by the edit without containing both ends is removed. Its Offset
			// and Length are added to the next span's Offset so that span keeps its absolute
			// start.
			var shiftedLength = node.Value.Offset + node.Value.Length;
			start += node.Value.Length;
			node = node.Next;

			if (node != null)
			{
				start += node.Value.Offset;
				var value = node.Value;
				value.Offset += shiftedLength;
				node.Value = value;
			}

			_codeRegions.Remove(prevNode);
		}
	}

	/// <summary>
	/// Buffer coordinates are mapped back to parsed coordinates before lookup. An unmapped or
	/// missing location returns the default entry.
	/// </summary>
	public DiagnosticEntry GetDiagnosticAt(SourceCoordinates coords)
	{
		lock (_threadLock)
		{
			if (!_lineWiseMapper.h(ref coords, false, DefaultMapping))
				return default(DiagnosticEntry);

			DiagnosticEntry entry;
			_niCompleteEntries.TryGetValue(coords, out entry);
			return entry;
		}
	}

	/// <summary>
	/// Unlike TryNormalize, this calls the mapper with the third argument true and returns its
	/// result, whether valid or not.
	/// </summary>
	public SourceCoordinates MapToOriginal(SourceCoordinates coords, LocationMapper.MappingMode behavior)
	{
		lock (_threadLock)
		{
			return _lineWiseMapper.u(coords, behavior, true, false);
		}
	}

	/// <summary>
	/// Resolves one byte offset to a line and column and then maps it with ForwardMapping; offsets
	/// past the text give Invalid.
	/// </summary>
	public SourceCoordinates GetLocationForOffset(int offset)
	{
		var points = new List<AddressedItem<int, int>>();
		points.Add(new AddressedItem<int, int>(offset, 0));
		var located = PairWithAddresses(_sourceFile, points);
		if (located == null || located.Count == 0)
			return SourceCoordinates.Invalid;
		return MapToOriginal(located[0].Address.Key, ForwardMapping);
	}

	public string SourceFile
	{
		get
		{
			return _sourcePath;
		}
	}

	/// <summary>
	/// Built on first access from RdbInfo and then cached; null when no RDB block was parsed.
	/// </summary>
	public SymbolIndexBuilder.SourceTree SymbolIndex
	{
		get
		{
			if (RdbInfo == null)
				return null;
			if (_symbolIndex == null)
			{
				var builder = new SymbolIndexBuilder(RdbInfo);
				_symbolIndex = builder.a(_sourceFile, _options);
			}
			return _symbolIndex;
		}
	}

	/// <summary>
	/// Maps coordinates through the mapper, then walks CharOffset characters from the line's byte
	/// start. It advances by each UTF-8 sequence length and stops at the end of the bytes. Returns
	/// -1 when the mapping fails or the line does not exist.
	/// </summary>
	internal int GetOffset(SourceCoordinates coords, LocationMapper.MappingMode behavior)
	{
		if (!_lineWiseMapper.h(ref coords, false, behavior))
			return -1;

		if (_lineStarts == null)
			_lineStarts = LineOffsetUtilities.GetLineStarts(_sourceFile.Bytes);
		if (_lineStarts == null || coords.Line >= _lineStarts.Length)
			return -1;

		int offset = _lineStarts[coords.Line];
		for (int i = 0; i < coords.CharOffset; i++)
		{
			if (offset >= _sourceFile.Bytes.Length)
				break;
			int cnt = LineOffsetUtilities.GetUtf8SequenceLength(_sourceFile.Bytes[offset]);
			offset += cnt;
		}
		return offset;
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Only offsets for this analyzer's file are converted: the offset is resolved to a location,
	/// and pos is rewritten from fileContents at that location.
	/// </summary>
	public bool TryConvertOffset(string fileName, ref int pos, CodeSenseBackend.SourceText fileContents)
	{
		if (!SourceFileUtils.k2(fileName, _sourcePath))
			return false;
		var coord = GetLocationForOffset(pos);
		if (!coord.Valid)
			return false;
		pos = fileContents.i(coord);
		return true;
	}
}
