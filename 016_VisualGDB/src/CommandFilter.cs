/*
 * Intercepts editor commands for one text view and sends completion and parameter-info requests to
 * the source file of the most recently recorded pending command. The constructor inserts the
 * filter into the view's command chain and keeps the next target. Exec and QueryStatus forward to
 * that target, and Dispose removes the filter and clears it, after which both return E_FAIL.
 * SetPending overwrites a single shared record that Exec reads, so completion requests reach a
 * source file only after SetPending has supplied a non-null context.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using System;

class CommandFilter : IOleCommandTarget, IVsTextViewFilter, IDisposable
{
    /// <summary>
    /// Next handler in the view's command chain. AddCommandFilter sets it and Dispose clears it;
    /// null is what makes Exec and QueryStatus return E_FAIL.
    /// </summary>
    IOleCommandTarget _OriginalTarget;
    readonly IVsTextView _view;
    readonly VisualGdbLanguageService _LanguageService;
    /// <summary>
    /// Holds only the latest request, because each SetPending call replaces it.
    /// </summary>
    PendingCommand _Pending;

    public CommandFilter(VisualGdbLanguageService languageService, IVsTextView view)
    {
        _view = view;
        _LanguageService = languageService;
        // A failing HRESULT becomes an exception, so construction either leaves the filter
        // registered in the chain or throws.
        Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out _OriginalTarget));
    }

    public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
        if (_OriginalTarget == null)
            return VSConstants.E_FAIL;

        // The field is read once so every check below sees the same record, even if SetPending
        // replaces it during the forwarded call.
        var md = _Pending;
        // While a context exists, parameter info, complete word and member list are handled here
        // and never forwarded, so filters further down the chain do not see them.
        if (md != null && md.Context != null && pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
        {
            VSConstants.VSStd2KCmdID cmd = (VSConstants.VSStd2KCmdID)nCmdID;
            switch (cmd)
            {
                case VSConstants.VSStd2KCmdID.PARAMINFO:
                    md.Context.ShowCompletionOrTip(md, CommandStatus.ParameterInfo);
                    return VSConstants.S_OK;

                case VSConstants.VSStd2KCmdID.COMPLETEWORD:
                case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
                    md.Context.ShowCompletionOrTip(md, CommandStatus.CompleteWord);
                    return VSConstants.S_OK;
            }
        }

        // Forwarding happens first so a typed character is already in the buffer when TYPECHAR
        // asks the source file for a completion or tip.
        int hres = _OriginalTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        if (md != null && md.Context != null && pguidCmdGroup == VsMenus.guidStandardCommandSet2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            md.Context.ShowCompletionOrTip(md, CommandStatus.TypeChar);
        return hres;
    }

    public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
        if (_OriginalTarget == null)
            return VSConstants.E_FAIL;

        int hres = _OriginalTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        // The three completion commands are forced to supported and enabled whatever the next
        // target reported. If no context is pending, Exec then just forwards them.
        if (pguidCmdGroup == VsMenus.guidStandardCommandSet2K)
        {
            for (int i = 0; i < prgCmds.Length; i++)
            {
                var id = (VSConstants.VSStd2KCmdID)prgCmds[i].cmdID;
                if (id == VSConstants.VSStd2KCmdID.PARAMINFO ||
                    id == VSConstants.VSStd2KCmdID.COMPLETEWORD || id == VSConstants.VSStd2KCmdID.SHOWMEMBERLIST)
                    prgCmds[i].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED | (uint)OLECMDF.OLECMDF_ENABLED;
            }
        }
        return hres;
    }

    /// <summary>
    /// None of the IVsTextViewFilter queries are answered; each one reports E_NOTIMPL.
    /// </summary>
    public int GetDataTipText(TextSpan[] pSpan, out string pbstrText)
    {
        pbstrText = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetPairExtents(int iLine, int iIndex, TextSpan[] pSpan)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] pSpan)
    {
        return VSConstants.E_NOTIMPL;
    }

    public void Dispose()
    {
        // The null check on the target makes a second Dispose a no-op.
        if (_OriginalTarget != null)
        {
            _view.RemoveCommandFilter(this);
            _OriginalTarget = null;
        }
    }

    public void OnTextChanged(bool fFromDeletion, int iLine, int iCol)
    {
    }

    /// <summary>
    /// View is always this filter's own view, not one taken from the caller.
    /// </summary>
    public void SetPending(string text, SourceFile context, IVsTextLines lines, TextSpan[] span, object pt)
    {
        _Pending = new PendingCommand()
        {
            Text = text,
            Context = context,
            Buffer = lines,
            Spans = span,
            Tag = pt,
            View = _view
        };
    }

    /// <summary>
    /// Data passed to SourceFile.ShowCompletionOrTip. The filter itself reads only Context and
    /// carries the other fields for the receiver.
    /// </summary>
    public class PendingCommand
    {
        public string Text;
        public SourceFile Context;
        public IVsTextLines Buffer;
        public TextSpan[] Spans;
        public object Tag;
        public IVsTextView View;
    }
}
