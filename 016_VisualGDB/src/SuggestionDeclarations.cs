using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// Supplies the package completion window with items, glyphs and descriptions from a
/// CompletionResult.
/// </summary>
class SuggestionDeclarations : Declarations
{
    readonly VisualGdbLanguageService _Provider;
    public readonly CompletionResult dataSource;
    CompletionSearcher _Collection;
    SourceCoordinates _Position;

    public SourceCoordinates Anchor
    {
        get => _Position;
    }

    /// <summary>
    /// Created on first use without a view, so no bracket repair is tried on that path.
    /// </summary>
    public CompletionSearcher Collection
    {
        get
        {
            if (_Collection == null)
                CreateCollection(null);
            return _Collection;
        }
    }

    public SuggestionDeclarations(VisualGdbLanguageService provider, CompletionResult result)
    {
        _Provider = provider;
        dataSource = result;
        _Position = result.CaretPosition;
    }

    public override int GetCount()
    {
        // The count comes from the raw result while the items are read from the collection; a null
        // list gives zero items.
        return dataSource.Properties?.GetItems()?.Length ?? 0;
    }

    public override string GetName(int dwIndex)
    {
        return Collection.Items.TryGet<ILimitBase>(dwIndex)?.Text;
    }

    public override int GetGlyph(int dwIndex)
    {
        return _Provider.ImageList.GetIndexOfKnownImage(new EnumSelection((Collection.Items.TryGet<ILimitBase>(dwIndex) as ZalmeZa.Editor.Suggestions.CompletionItemBase)?.Icon));
    }

    public override string GetDisplayText(int dwIndex)
    {
        return Collection.Items.TryGet<ILimitBase>(dwIndex)?.Text;
    }

    public override string GetDescription(int dwIndex)
    {
        var sugg = Collection.DescribeAt(dwIndex) as IDescriptionHost;
        string txt = sugg?.Description;
        if (DataExtensions.IsNullOrEmpty(txt))
            return null;
        // The extra text and action text are added after a blank line, and only when the main
        // description is not empty.
        if (sugg.ExtraText != null || sugg.ActionText != null)
            txt += "\r\n\r\n" + sugg.ExtraText + sugg.ActionText;

        return txt;
    }

    public override void GetBestMatch(string szWord, out int pIndex, out bool pfBestMatch)
    {
        var mode = CompletionSearcher.SearchOptions.Default;
        var match = Collection.Search(szWord, mode);
        pIndex = match.Selected.Index;
        pfBestMatch = match.IsUnique;
    }

    public override void Dispose()
    {
        base.Dispose();
    }

    /// <summary>
    /// It is extremely important to override this method.
    /// The default implementation commits the item by pressing Tab or Enter and returns TRUE.
    /// This blocks the default handling of Tab and Enter, so invoking normal identifier autocompletion in the IDE (e.g. in EABI or WSL projects)
    /// is prevented. We need to allow the default handling for these keys if no IVsCompletionSource has consumed them.
    /// </summary>
    public override bool IsCommitChar(string pszTextSoFar, int ich, char ch)
    {
        // A committer's answer is used as-is; the base rule applies only when there is no
        // committer.
        bool? res = dataSource.Committer?.IsCommitChar(pszTextSoFar, ich, ch);
        if (res.HasValue)
            return res.Value;
        return base.IsCommitChar(pszTextSoFar, ich, ch);
    }

    /// <summary>
    /// Repairs a character the editor inserted on its own before completion started: the character
    /// before the caret is replaced only when it equals the expected caret char. Any failure yields
    /// false and leaves the position as it was.
    /// </summary>
    static bool HandleBracketMismatchIssue(IVsTextView lastView, TriggerState state)
    {
        if (state.IsBracketMismatch())
        {
            try
            {
                // Column 0 has no character before it to check.
                if (ErrorHandler.Failed(lastView.GetCaretPos(out int line, out int col)) || col < 1)
                    return false;
                if (ErrorHandler.Failed(lastView.GetTextStream(line, col - 1, line, col, out var str)) || str != state.CaretChar)
                    return false;
                lastView.ReplaceTextOnLine(line, col - 1, 1, state.BufferChar, 2);
                return true;
            }
            catch
            { }
        }

        return false;
    }

    public CompletionSearcher CreateCollection(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView = null)
    {
        if (dataSource.Properties != null)
        {
            var state = dataSource.State;
            // The anchor moves only when the buffer was actually changed, keeping later range math
            // in line with the text.
            if (state.IsBracketMismatch() && HandleBracketMismatchIssue(pView, state))
                state.AdjustCaret(ref _Position);

            _Collection = new CompletionSearcher(dataSource);
        }
        else
            _Collection = new CompletionSearcher(new CompletionList(new ILimitBase[0]), null, null);
        return _Collection;
    }
}
