/*
 * Turns a CMake target backtrace into a fixed list of search results, one for each frame whose
 * source line can be read. The constructor does all the work up front: it resolves each frame's
 * path, reads its line from an open document or a parse context, and wraps it in a result node.
 * Nodes get their document object from a dictionary keyed by path. Callers then read the nodes
 * through GetAccumulatedReferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CppProjectEngine.Interfaces;
using ZalmeZa.CodeModel;
using Dravidor.PropertyEngine;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Tools;
using MeldeTia.Text;
using System.ComponentModel;
using MeldeTia.Tools;


class CMakeBacktraceProvider : ISearchProvider
{
    readonly StatusReport m_Status;

    public StatusReport Status => m_Status;

    public CMakeBacktraceProvider(TargetBacktraceEntry[] backtrace, CMakeProject project)
    {
        m_Matches = new List<BacktraceResultNode>();
        m_DocumentCache = new Dictionary<DocumentPath, DocumentEntry>();
        // A frame that fails at any step is skipped, so the result list can be shorter than the
        // backtrace.
        foreach (var f in backtrace)
        {
            try
            {
                var p = project.GetBrowseSettings(f.RawFilePath);
                var d = p.GetLocation();
                if (!d.HasPath)
                    throw new Exception("Backtrace entry contains no path");
                // An open editor document is tried first, and the parse context only if none is
                // open.
                var lines = project.QueryBuilder.GetOpenDocument(d)?.Lines ?? project.QueryBuilder.GetParseContext(d, false)?.Lines;
                if (lines == null)
                    throw new Exception("Failed to open " + d);
                // The lookup uses the zero-based number, but the message shows the one-based
                // LineNumber.
                var lineContents = lines.TryGet(f.ZeroBasedLineNumber) ?? throw new Exception($"No line {f.LineNumber} in {d}");
                m_Matches.Add(new BacktraceResultNode(f, m_DocumentCache.GetOrInsert(new DocumentPath(p.LocalPath ?? p.Path), path => new DocumentEntry(path)), lineContents));
            }
            catch
            {
            }
        }
    }

    List<BacktraceResultNode> m_Matches;
    Dictionary<DocumentPath, DocumentEntry> m_DocumentCache;
    public string Name => "CMake Backtrace";
    public bool IsGrouped => false;
    public ResultCategory SortFlags => ResultCategory.Symbol;
    public bool IsInProgress => false;

    public event EventHandler Finished;

    /// <summary>
    /// Works as a cursor. Since the list is complete after construction, a first call at 0 returns
    /// every node, and later calls return null. With no nodes, even the first call returns null.
    /// </summary>
    public ISearchResult[] GetAccumulatedReferences(ref int lastReadPosition)
    {
        if (lastReadPosition >= m_Matches.Count)
            return null;
        var startPos = lastReadPosition;
        lastReadPosition = m_Matches.Count;
        return m_Matches.Slice(startPos);
    }

    /// <summary>
    /// Display text is the frame's file and line, then the trimmed source line with the statement
    /// name highlighted.
    /// </summary>
    class BacktraceResultNode : ISearchResult
    {
        readonly TargetBacktraceEntry m_Match;
        readonly ColoredTextBlockCollection m_Text;
        readonly IDocumentSource3 m_Document;

        public ColoredTextBlockCollection DisplayText => m_Text;
        public Enum IconType => null;
        public BacktraceResultNode(TargetBacktraceEntry match, IDocumentSource3 doc, string lineContents)
        {
            m_Match = match;
            m_Document = doc;
            lineContents = lineContents.Trim();
            var chunks = new List<ColoredTextBlock>
            {
                new ColoredTextBlock($"{match.RawFilePath} ({match.LineNumber}): ", (int)CodeReferenceHighlightKind.None)
            };
            // A null name searches for "", which IndexOf finds at 0, so the IsNonTrivial check
            // below is what rejects it. For example, "add_executable(app a.c)" with name
            // "add_executable" gives an empty prefix, the highlighted name, and "(app a.c)".
            int symPos = lineContents.IndexOf(match.StatementName ?? "");
            if (match.StatementName.IsNonTrivial() && symPos != -1)
            {
                chunks.Add(new ColoredTextBlock(lineContents.Substring(0, symPos), (int)CodeReferenceHighlightKind.None));
                chunks.Add(new ColoredTextBlock(lineContents.Substring(symPos, match.StatementName.Length), (int)CodeReferenceHighlightKind.Normal));
                chunks.Add(new ColoredTextBlock(lineContents.Substring(symPos + match.StatementName.Length), (int)CodeReferenceHighlightKind.None));
            }
            else
                chunks.Add(new ColoredTextBlock(lineContents, (int)CodeReferenceHighlightKind.None));
            m_Text = new ColoredTextBlockCollection(typeof(CodeReferenceHighlightKind), chunks.ToArray());
        }

        public SymbolFindResultNodeFlags Flags => SymbolFindResultNodeFlags.IsSynthetic;

        public IDocumentSource3 Document => m_Document;

        /// <summary>
        /// Converts the one-based line to a zero-based coordinate, placed at column 0.
        /// </summary>
        public SourceCoordinates Location => new SourceCoordinates(m_Match.LineNumber - 1, 0);

        public IResultDetails Target => null;

        public ColoredTextBlockCollection GetQuote() => DisplayText;
    }

    class DocumentEntry : IDocumentSource3
    {
        readonly DocumentPath m_Path;
        readonly DateTime lastUpdated;

        public DocumentPath Path => m_Path;
        public DateTime LastEdited => lastUpdated;

        public DocumentEntry(DocumentPath path)
        {
            m_Path = path;
        }
    }
}
