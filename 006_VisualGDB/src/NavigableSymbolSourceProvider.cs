/*
 * Supplies go-to-definition navigation for VisualGDB C/C++ buffers. The exported provider converts
 * the editor view into an IVsTextView through the imported adapters factory and builds one
 * NavigableSymbolSource per view and buffer. When the editor asks for a symbol at a span, the
 * source takes the EngineClient stored in the buffer's property bag and builds a request from the
 * span start with a1. It runs ParseSource on a thread-pool task and, if the result is a
 * PeekSource, wraps it in a NavigableSymbol over the span that a1 returned. Navigating reads the
 * caret position from the view and calls the PeekSource's Goto with GotoDefn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Win32;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using ZalmeZa;

[Export(typeof(INavigableSymbolSourceProvider))]
[ContentType("C/C++ (VisualGDB)")]
[Name("VisualGDB Navigable Symbol Source Provider")]
public class NavigableSymbolSourceProvider : INavigableSymbolSourceProvider
{
    /// <summary>
    /// MEF fills this import; if it is still null, the provider throws, and the catch block turns
    /// that into a logged null result.
    /// </summary>
    [Import]
    internal IVsEditorAdaptersFactoryService editorAdaptersFactory = null;

    public INavigableSymbolSource TryCreateNavigableSymbolSource(ITextView view, ITextBuffer buffer)
    {
        try
        {
            // Buffers of any other content type get null, which means this provider offers no
            // navigation for them.
            if (buffer.ContentType.TypeName != "C/C++ (VisualGDB)")
            {
                Diagnostics2.Log.Info("Not a CppEngine source. Skipping NavigableSymbolSource creation");
                return null;
            }

            if (this.editorAdaptersFactory == null)
                throw new Exception("Missing IVsEditorAdaptersFactoryService!");
            // NavigableSymbol needs the view adapter so that it can read the caret position when
            // navigating.
            return new NavigableSymbolSource(this.editorAdaptersFactory.GetViewAdapter(view), buffer);
        }
        catch (Exception e)
        {
            // Any exception is logged and swallowed, and the editor receives null instead of an
            // error.
            Diagnostics2.Log.Error(e, "Failed to create a NavigableSymbolSource");
            return null;
        }
    }
}

internal class NavigableSymbolSource : INavigableSymbolSource
{
    private ITextBuffer m_textBuffer;
    private readonly IVsTextView m_VsTextView;

    public NavigableSymbolSource(IVsTextView p_VsTextView, ITextBuffer textBuffer)
    {
        m_VsTextView = p_VsTextView;
        m_textBuffer = textBuffer;
    }

    #region IDisposable Support

    public void Dispose()
    {

    }
    #endregion

    public async Task<INavigableSymbol> GetNavigableSymbolAsync(SnapshotSpan p_Span, CancellationToken p_Cancellation)
    {
        try
        {
            // The EngineClient is stored in the buffer's property bag under its own type; a
            // missing entry and a null value each lead to a log line and a null result.
            if (m_textBuffer.Properties.ContainsProperty(typeof(EngineClient)))
            {
                EngineClient src = m_textBuffer.Properties.GetProperty<EngineClient>(typeof(EngineClient));
                if (src != null)
                {
                    Diagnostics2.Log.Info("Finding navigable symbols for " + m_textBuffer);

                    // The span may belong to an older snapshot, so it is moved to the current one
                    // before its start offset is used.
                    SnapshotSpan extentcurrent = p_Span.TranslateTo(m_textBuffer.CurrentSnapshot, SpanTrackingMode.EdgeInclusive);
                    int point = extentcurrent.Start;
                    // a1 builds the parse request from the buffer offset and also returns, through
                    // span, the range to highlight.
                    var request = src.a1(point, out var span);
                    // The result is treated as a PeekSource; any other type gives no symbol.
                    var scope = await Task.Run(() => src.u.ParseSource(request));
                    if (!(scope is PeekSource peekSource))
                        return null;
                    // span.b is the first offset and span.a the inclusive last one, so the length
                    // is a - b + 1; with b = 10 and a = 14, the symbol covers 5 characters,
                    // offsets 10 to 14.
                    return new NavigableSymbol(peekSource, m_VsTextView, new SnapshotSpan(m_textBuffer.CurrentSnapshot, span.b, span.a - span.b + 1));
                }
                else
                    Diagnostics2.Log.Info("No source associated with " + m_textBuffer + ". Cannot create a peekable item source.");
            }
            else
                Diagnostics2.Log.Info("No backend client found. Could not create the PeekableItemSource");
        }
        catch (Exception e)
        {
            Diagnostics2.Log.Error(e, "AugmentPeekSession() failed");
        }

        return null;
    }
}

internal class NavigableSymbol : INavigableSymbol
{
    public NavigableSymbol(PeekSource src, IVsTextView view, SnapshotSpan p_FoundSpan)
    {
        m_Source = src;
        m_Span = p_FoundSpan;
        m_VsTextView = view;
        // Only one relationship, Definition, is offered, so Navigate does not need to tell
        // relationships apart.
        m_Relationships = new[] { new DefinitionRelationship() };
    }

    private readonly PeekSource m_Source;
    private readonly IVsTextView m_VsTextView;
    private readonly SnapshotSpan m_Span;
    private readonly IEnumerable<INavigableRelationship> m_Relationships;

    public SnapshotSpan SymbolSpan => m_Span;

    public IEnumerable<INavigableRelationship> Relationships => m_Relationships;

    public void Navigate(INavigableRelationship relationship)
    {
        // The target comes from the caret's line and column rather than from the symbol span.
        m_VsTextView.GetCaretPos(out int line, out int column);
        m_Source.Goto(VSConstants.VSStd97CmdID.GotoDefn, m_VsTextView, line, column, out var span);
    }

    private class DefinitionRelationship : INavigableRelationship
    {
        public string Name => "com.dravidor.definition";
        public string DisplayName => "Definition";
    }
}
