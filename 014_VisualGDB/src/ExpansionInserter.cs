using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor;

class ExpansionInserter : ExpansionBase
{
    private readonly CppSource _TokenEditor;
    private readonly IVsTextView _TextView;

    public ExpansionInserter(CppSource tokenEditor, IVsTextView textView, SuggestionCollection suggestions, EditableSource source, SourceCoordinates position, string text, int lineHeight, bool isMethodCompletion, char completionChar)
        : base(suggestions, source, position, text, lineHeight, isMethodCompletion, completionChar)
    {
        _TokenEditor = tokenEditor;
        _TextView = textView;
    }

    public override void InsertExpansion(object toExecute, SourceRange executeRange, bool isPreview)
    {
        if (toExecute is VsExpansion)
        {
            VsExpansion toExecuteCmd = (VsExpansion)toExecute;

            SnippetViewFilter.InsertExpansionAction action = new SnippetViewFilter.InsertExpansionAction
            {
                Expansion = toExecuteCmd,
                Span = VsTextLinesExtensions.ToTextSpan(executeRange),
                Timing = SnippetViewFilter.ActionTiming.PreExecution
            };

            // In preview mode the expansion is only stored; it runs later when the editor reaches
            // the stored action.
            if (isPreview)
            {
                _TokenEditor.pendingReplacement = action;
                return;
            }

            var view = _TokenEditor.ColorState.GetActiveSession()?.ViewFilter;
            if (view != null)
            {
                action.Execute(view);
                return;
            }

            // With no active snippet session, the action is stored and a Tab is sent so the view's
            // own command handling picks it up and runs it.
            _TokenEditor.pendingReplacement = action;
            SendCharacter('\t');
            return;
        }

        // Any other kind of item clears a stored expansion so an earlier preview is not applied.
        _TokenEditor.pendingReplacement = null;
        return;
    }

    public override void SendCharacter(char c)
    {
        var guid = VsMenus.guidStandardCommandSet2K;

        // The temporary filter is inserted into the view's command chain and Exec forwards to the
        // next target, so the command passes through every filter already in the chain, not just
        // the core editor. Dispose removes it again.
        using (var commandTarget = new CommandFilter(_TextView))
        {
            switch (c)
            {
                case '\b':
                    commandTarget.Exec(ref guid, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
                    break;
                case '\t':
                    commandTarget.Exec(ref guid, (uint)VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
                    break;
                default:
                    using (var vt = new VariantHolder())
                    {
                        // Ordinary characters are sent as TYPECHAR with the character packed in a
                        // VARIANT, as the standard command set expects.
                        Marshal.GetNativeVariantForObject(c, vt.Pointer);
                        commandTarget.Exec(ref guid, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, vt.Pointer, IntPtr.Zero);
                    }
                    break;
            }
        }
    }

    private class CommandFilter : IOleCommandTarget, IDisposable
    {
        IOleCommandTarget _PrevTarget;
        IVsTextView _TextView;

        public CommandFilter(IVsTextView textView)
        {
            _TextView = textView;
            ErrorHandler.ThrowOnFailure(textView.AddCommandFilter(this, out _PrevTarget));
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return _PrevTarget.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return _PrevTarget.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        public void Dispose()
        {
            // Guards against double removal; _PrevTarget doubles as the "still attached" flag.
            if (_PrevTarget != null)
            {
                ErrorHandler.ThrowOnFailure(_TextView.RemoveCommandFilter(this));
                _PrevTarget = null;
            }
        }
    }
}
