/*
 * Tracks the text views opened on one buffer and exposes the buffer through the editor-neutral
 * document interfaces. TextViewRegistry maps each IVsTextView to its SnippetViewFilter and
 * remembers one of them as active, the last one registered or found by lookup; a null view asks
 * for that active filter. TextBufferEditor reads line counts, lengths, positions and text straight
 * from IVsTextLines, turning failed HRESULTs into exceptions. It asks its CodeSource, when one is
 * present, for token spans and newline text, and falls back to fixed values otherwise.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

class TextViewRegistry
{
    readonly IVsTextLines _lines;
    readonly VisualGdbLanguageService _viewIntegration;
    /// <summary>
    /// The last filter registered or found by lookup; reset to null when that filter is
    /// unregistered.
    /// </summary>
    SnippetViewFilter _activeView;
    /// <summary>
    /// One filter per text view, keyed by the view itself.
    /// </summary>
    readonly Dictionary<IVsTextView, SnippetViewFilter> _managedViewsPerTextBuffer = new Dictionary<IVsTextView, SnippetViewFilter>();

    public TextViewRegistry(IVsTextLines lines, VisualGdbLanguageService viewIntegration)
    {
        _lines = lines;
        _viewIntegration = viewIntegration;
    }

    /// <summary>
    /// A null view, or the active filter's own view, returns the active filter, which may be null.
    /// Otherwise a dictionary hit becomes the new active filter, while a miss returns null and
    /// leaves the active filter as it was.
    /// </summary>
    public SnippetViewFilter GetContext(IVsTextView textView)
    {
        if(textView == null || textView == _activeView?.TextView)
            return _activeView;
        var ret = _managedViewsPerTextBuffer.GetOrDefault(textView);
        if (ret != null)
            _activeView = ret;
        return ret;
    }

    public TextViewEditor GetEditorOrDefault(IVsTextView textView)
    {
        // Views without a registered filter get a new, unregistered TextViewEditor with no
        // CodeSource, so each such call yields a separate object.
        return GetContext(textView)?.viewContext ?? new TextViewEditor(_viewIntegration, _lines, textView, null);
    }

    public void Register(SnippetViewFilter managedSourceView)
    {
        // Registering a view again replaces its previous filter, and the newly registered filter
        // always becomes active.
        _managedViewsPerTextBuffer[managedSourceView.TextView] = _activeView = managedSourceView;
    }

    public void Unregister(SnippetViewFilter managedSourceView)
    {
        // The entry is removed by the filter's text view, so a different filter registered later
        // for the same view would be removed too.
        _managedViewsPerTextBuffer.Remove(managedSourceView.TextView);
        if (managedSourceView == _activeView)
            _activeView = null;
    }
}

/// <summary>
/// Wraps IVsTextLines for line, position and text queries; the optional CodeSource supplies
/// colorizer state and newline text.
/// </summary>
class TextBufferEditor : TextDocument2, ISourceDocument, ILineSource, IPositionProvider
{
    protected readonly VisualGdbLanguageService services;
    protected readonly IVsTextLines textLines;
    protected readonly CodeSource view;

    public TextBufferEditor(VisualGdbLanguageService services, IVsTextLines textLines, CodeSource view)
    {
        this.services = services;
        this.textLines = textLines;
        this.view = view;
    }

    public int LineCount
    {
        get
        {
            // Any failing HRESULT from the buffer surfaces as an exception instead of a garbage
            // count.
            ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out var count));
            return count;
        }
    }

    public int GetLineLength(int index)
    {
        ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(index, out var ret));
        return ret;
    }

    public int GetPositionOf(SourceCoordinates coords)
    {
        // Converts a line and column into a linear character position within the buffer.
        ErrorHandler.ThrowOnFailure(textLines.GetPositionOfLineIndex(coords.Line, coords.CharOffset, out var pos));
        return pos;
    }

    public virtual void ReplaceTextInRange(SourceRange range, string replaceWith)
    {
        // The range's end is exclusive, so replacing (2,0)-(2,0) inserts text without removing
        // any.
        VsTextExtensions.ReplaceText(textLines, range.InclusiveStart, range.ExclusiveEnd, replaceWith);
    }

    public string TextInRange(SourceRange range, bool includeTrailingNewlines)
    {
        return AppHost.Invoke(() => VsTextExtensions.GetText(textLines, range, includeTrailingNewlines));
    }

    public object Owner => textLines;

    public string GetRangeText(SourceRange range) => TextInRange(range, true);

    /// <summary>
    /// int.MaxValue for both line and offset acts as an end past any real position, so the range
    /// spans the whole buffer.
    /// </summary>
    public string GetText() => TextInRange(new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(int.MaxValue, int.MaxValue)), true);

    public TokenSpan GetTokenInfo(SourceCoordinates pos)
    {
        return AppHost.Invoke(() =>
        {
            // Without a view there is no colorizer state: the result is token 0 with a zero-width
            // span at the requested offset.
            if (view == null)
                return new TokenSpan(0, pos.CharOffset, pos.CharOffset);
            // A negative offset asks for the colorizer state at the start of the line, with an
            // empty span.
            if (pos.CharOffset < 0)
                return new TokenSpan(view.GetColorStateAtLineStart(pos.Line), 0, 0);

            var pti = view.GetTokenInfo(pos.Line, pos.CharOffset);
            return new TokenSpan(pti.Token, pti.StartIndex, pti.EndIndex);
        });
    }

    public SourceCoordinates GetCoordinates(int linearIndex)
    {
        ErrorHandler.ThrowOnFailure(textLines.GetLineIndexOfPosition(linearIndex, out var line, out var col));
        return new SourceCoordinates(line, col);
    }

    public string GetNewLineText(int line)
    {
        // Falls back to CRLF when there is no view or the view returns null for that line.
        return view?.GetNewLine(line) ?? "\r\n";
    }
}
