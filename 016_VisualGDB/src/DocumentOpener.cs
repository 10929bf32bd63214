/*
 * Opens a file in its code view through the shell, first asking the open-document service, when
 * present, to treat new documents as provisional. It then restores the earlier state, scrolls to
 * and selects the optional span, and returns the text view.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;

internal static class DocumentOpener
{
    public static IVsTextView OpenDocumentAtSpan(IServiceProvider container, string file, TextSpan? target = null)
    {
        var openDocument = (IVsUIShellOpenDocument3)container.GetService(typeof(SVsUIShellOpenDocument));
        IVsNewDocumentStateContext ctx = null;
        if (openDocument != null)
        {
            var reason = typeof(DocumentOpener).GUID;
            ctx = openDocument.SetNewDocumentState(
                (uint)__VSNEWDOCUMENTSTATE.NDS_Provisional,
                ref reason);
        }

        IVsTextView view;

        try
        {
            VsShellUtilities.OpenDocument(
                container,
                file,
                VSConstants.LOGVIEWID.Code_guid,
                out var oh,
                out var item,
                out var frame,
                out view);
        }
        finally
        {
            // Restore sits in finally so the shell's document state is put back even if opening
            // throws; ctx stays null when the service is missing.
            ctx?.Restore();
        }

        if (view != null && target != null)
        {
            // Scrolling comes before selecting so the span is on screen; a failing HRESULT from
            // either call becomes an exception.
            ErrorHandler.ThrowOnFailure(view.EnsureSpanVisible(target.Value));
            ErrorHandler.ThrowOnFailure(view.SetSelection(target.Value.iStartLine, target.Value.iStartIndex, target.Value.iEndLine, target.Value.iEndIndex));
        }

        return view;
    }
}
