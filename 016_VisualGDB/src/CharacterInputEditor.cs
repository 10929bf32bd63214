/*
 * Applies snippet expansions and replays single keystrokes inside a Visual Studio text view on
 * behalf of a completion session. ApplyExpansion wraps a VsExpansion in an InsertOnTab action and
 * either parks it on the CodeSource's tipData, runs it at once through the active
 * SnippetViewFilter, or parks it and sends a Tab. TypeCharacter turns backspace, tab or any other
 * character into the matching VSStd2K command. It sends the command through a short-lived
 * CommandFilterScope that joins the view's filter chain only for the duration of the call, so the
 * command reaches the target that follows it in the chain.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.ExtensibilityLinkage.Editors;

class CharacterInputEditor : CompletionSession2
{
    /// <summary>
    /// CodeSource whose tipData holds the pending snippet action and whose Host supplies the view
    /// registry.
    /// </summary>
    private readonly CodeSource _view;
    private readonly IVsTextView _textView;

    /// <summary>
    /// The completion items come from the searcher; a null searcher passes null items to the base
    /// session.
    /// </summary>
    public CharacterInputEditor(CodeSource view, IVsTextView textView, CompletionSearcher buffer, EditorView parser, SourceCoordinates position, string originalText, int parseID, bool syntaxHighlighting, char defaultInitialChar) : base(buffer?.Items, parser, position, originalText, parseID, syntaxHighlighting, defaultInitialChar)
    {
        _view = view;
        _textView = textView;
    }

    public override void ApplyExpansion(object snippet, SourceRange snippetExtent, bool insert)
    {
        if (snippet is VsExpansion expansion)
        {
            // The action keeps the expansion and the replaced range converted to a TextSpan, so it
            // can run later against whichever filter handles it.
            var action = new SnippetViewFilter.VsExpansionAction
            {
                expansion = expansion,
                span = VsTextExtensions.ToTextSpan(snippetExtent),
                kind = SnippetViewFilter.PendingAction.InsertOnTab
            };

            // When inserting, the action is only stored and left pending until a Tab reaches the
            // view.
            if (insert)
            {
                _view.tipData = action;
                return;
            }

            // Passing null asks the registry for its active filter rather than a particular view.
            SnippetViewFilter filter = _view.Host.viewRegistry.GetContext(null);
            if (filter != null)
            {
                action.Run(filter);
                return;
            }

            // With no active filter, the action is stored and a Tab is sent through the view's
            // command chain, the key its InsertOnTab kind names.
            _view.tipData = action;
            TypeCharacter('\t');
            return;
        }

        // Any other snippet object clears a previously stored action.
        _view.tipData = null;
    }

    public override void TypeCharacter(char ch)
    {
        // All three commands belong to the VSStd2K command group.
        Guid commandGroup = VsMenus.guidStandardCommandSet2K;
        using (var filter = new CommandFilterScope(_textView))
        {
            switch (ch)
            {
                // Backspace and Tab have dedicated command IDs and take no argument.
                case '\b':
                    filter.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
                    return;
                case '\t':
                    filter.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
                    return;
                default:
                    // Every other character goes as TYPECHAR, with the char marshalled into a
                    // native VARIANT passed as pvaIn.
                    using (var variant = new VariantHolder())
                    {
                        Marshal.GetNativeVariantForObject(ch, variant.Pointer);
                        filter.Exec(ref commandGroup, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, variant.Pointer, IntPtr.Zero);
                        return;
                    }
            }
        }
    }

    /// <summary>
    /// Temporary command filter: the constructor inserts it into the view's chain, Exec and
    /// QueryStatus forward to the target that followed it, and Dispose removes it.
    /// </summary>
    class CommandFilterScope : IOleCommandTarget, IDisposable
    {
        IOleCommandTarget _next;
        readonly IVsTextView _view;

        public CommandFilterScope(IVsTextView view)
        {
            _view = view;
            // If adding the filter fails, the constructor throws, no scope object exists and there
            // is nothing to remove.
            ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out _next));
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Forwarding a local copy keeps the next target from altering the caller's GUID
            // through the ref parameter.
            Guid group = pguidCmdGroup;
            return _next.Exec(ref group, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            Guid group = pguidCmdGroup;
            return _next.QueryStatus(ref group, cCmds, prgCmds, pCmdText);
        }

        public void Dispose()
        {
            // _next is set to null after removal, so a second Dispose does nothing.
            if (_next != null)
            {
                ErrorHandler.ThrowOnFailure(_view.RemoveCommandFilter(this));
                _next = null;
            }
        }
    }
}
