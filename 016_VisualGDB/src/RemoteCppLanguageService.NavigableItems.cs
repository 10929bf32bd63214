/*
 * Supplies go-to-definition navigation for editor buffers of one content type. The exported
 * provider builds a NavigableSymbolSource for matching buffers and hands it the legacy view
 * adapter. The source reads the CodeSource kept in the buffer's property bag, parses at the
 * trigger position on a thread-pool task, and wraps the resulting scope in a NavigableSymbol
 * covering the token. Navigating asks that scope to jump to the definition at the view's caret.
 * Failures are logged and yield null, so the editor simply offers no symbol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

using static Microsoft.VisualStudio.VSConstants;

[Export(typeof(INavigableSymbolSourceProvider))]
[ContentType("C/C++ (VisualGDB)")]
[Name("VisualGDB Navigable Symbol Source Provider")]
public class NavigableSymbolSourceProvider : INavigableSymbolSourceProvider
{
    /// <summary>
    /// Filled in by composition, so it stays null until composed; the check before use turns that
    /// case into a logged failure.
    /// </summary>
    [Import]
    internal IVsEditorAdaptersFactoryService editorAdapterFactory = null;

    public NavigableSymbolSourceProvider()
    {
    }

    public INavigableSymbolSource TryCreateNavigableSymbolSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
    {
        try
        {
            // Only the exact content type name passes; any other buffer gets no source.
            if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
            {
                Diagnostics2.Log.Info("Not a CppEngine source. Skipping NavigableSymbolSource creation");
                return null;
            }
            if (editorAdapterFactory == null)
                throw new System.Exception("Missing IVsEditorAdaptersFactoryService!");

            // The legacy IVsTextView is needed later for reading the caret and calling Goto.
            return new NavigableSymbolSource(editorAdapterFactory.GetViewAdapter(textView), textBuffer);
        }
        catch (Exception ex)
        {
            // Exceptions are logged here and never reach the editor; the caller receives null.
            Diagnostics2.Log.Error(ex, "Failed to create a NavigableSymbolSource");
        }
        return null;
    }
}

class NavigableSymbolSource : INavigableSymbolSource
{
    readonly IVsTextView VsTextView;
    Microsoft.VisualStudio.Text.ITextBuffer _subjectBuffer;

    public NavigableSymbolSource(IVsTextView vsTextView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
    {
        VsTextView = vsTextView;
        _subjectBuffer = textBuffer;
    }

    public void Dispose()
    {
    }

	public async Task<INavigableSymbol> GetNavigableSymbolAsync(SnapshotSpan triggerSpan, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // The model is keyed by its Type in the buffer's property bag; with no entry there is
            // nothing to parse.
            if (_subjectBuffer.Properties.ContainsProperty(typeof(CodeSource)))
            {
                var model = _subjectBuffer.Properties.GetProperty<CodeSource>(typeof(CodeSource));
                if (model != null)
                {
                    Diagnostics2.Log.Info($"Finding navigable symbols for {_subjectBuffer}");
                    // The trigger span may belong to an older snapshot, so it is mapped onto the
                    // current one before its start is used.
                    var translateSpan = triggerSpan.TranslateTo(_subjectBuffer.CurrentSnapshot, SpanTrackingMode.EdgeInclusive);

                    CodeSource.TokenSpan tokenSpan;
                    // Besides the request, this also returns the bounds of the token under the
                    // trigger position.
                    var parseRequest = model.CreateParseRequestAt(translateSpan.Start.Position, out tokenSpan);

                    var engineObject = await Task.Run(() => model.Language.ParseSource(parseRequest));
                    // Any parse result other than a CodeAuthoringScope yields no symbol.
                    if (!(engineObject is CodeAuthoringScope scope))
                        return null;
                    // tokenSpan.End is inclusive, hence the +1: Start 10 and End 14 give a span of
                    // length 5.
                    return new NavigableSymbol(scope, VsTextView, new SnapshotSpan(_subjectBuffer.CurrentSnapshot, tokenSpan.Start, tokenSpan.End - tokenSpan.Start + 1));
                }
                else
                    Diagnostics2.Log.Info($"No source associated with {_subjectBuffer}. Cannot create a peekable item source.");
            }
            else
                Diagnostics2.Log.Info("No backend client found. Could not create the PeekableItemSource");
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "AugmentPeekSession() failed");
        }

        return null;
    }
}

class NavigableSymbol : INavigableSymbol
{
	private readonly CodeAuthoringScope _symbol;
	private readonly IVsTextView _view;
	private readonly SnapshotSpan _span;
	private readonly IEnumerable<INavigableRelationship> _relationships;

	public NavigableSymbol(CodeAuthoringScope symbol, IVsTextView vsTextView, SnapshotSpan contextSpan)
	{
		_symbol = symbol;
		_span = contextSpan;
		_view = vsTextView;
		// Only a definition relationship is offered, so Relationships always holds exactly one
		// entry.
		_relationships = new INavigableRelationship[] { new GotoDefinitionRelationship() };
	}

	public SnapshotSpan SymbolSpan => _span;

	public IEnumerable<INavigableRelationship> Relationships => _relationships;

	public void Navigate(INavigableRelationship relationship)
	{
		// The jump is computed from the current caret row and column, not from SymbolSpan; the
		// span returned by Goto is not used.
		_view.GetCaretPos(out int row, out int col);
		_symbol.Goto(VSStd97CmdID.GotoDefn, _view, row, col, out TextSpan span);
	}

	private class GotoDefinitionRelationship : INavigableRelationship
	{
		public string Name => "com.dravidor.definition";
		public string DisplayName => "Definition";
	}
}
