/*
 * Hosts a completion popup inside a WPF text view and routes editor commands to it.
 * GetPopupSession finds or creates one CompletionSession per text view, caches it in the view's
 * property bag and records the caret position. ShowCompletionPopup then closes any open popup,
 * makes the request's model the active _session and places its control in a popup agent anchored
 * at that stored position. While a popup is open, intercepted commands become navigation keys,
 * characters or a close for _session. Losing focus, removal of the session's own agent, the cancel
 * command and a close request from the model all end the session through CloseSession.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Obtained through Create, which returns null rather than throwing when the editor adapters
/// service can't be reached.
/// </summary>
internal class CompletionSessionProvider : SessionFactoryBase
{
    /// <summary>
    /// One instance per text view. It subscribes to focus, caret, space reservation and scope
    /// events once, in its constructor; only _session and _spaceReservationAgent change from one
    /// popup to the next.
    /// </summary>
    public class CompletionSession : IPopupSession
    {
        ISpaceReservationManager _spaceReservationManager;
        /// <summary>
        /// The active popup model, or null when no popup is shown; every handler checks it before
        /// forwarding anything.
        /// </summary>
        IEditorView _session;
        /// <summary>
        /// The agent hosting the current popup; OnSpaceReservationAgentChanged compares against it
        /// to tell whether this popup's agent was the one removed.
        /// </summary>
        ISpaceReservationAgent _spaceReservationAgent;
        IWpfTextView _textView;
        readonly CodeSource _codeSource;
        /// <summary>
        /// Caret position captured when the session was handed out; ShowCompletionPopup anchors the
        /// popup there rather than at the live caret.
        /// </summary>
        SourceCoordinates _caretPosition;
        /// <summary>
        /// Passed to HandleCharacter for undo and redo: no character reaches the model, but the
        /// deferred refilter still runs.
        /// </summary>
        const char Zero = '\0';
        public SourceCoordinates SourcePosition { get { return _caretPosition; } set { _caretPosition = value; } }

        public CompletionSession(IWpfTextView textView, ISpaceReservationManager spaceReservationManager, CodeSource codeSource)
        {
            _textView = textView;
            _textView.LostAggregateFocus += OnLostAggregateFocus;
            _textView.Caret.PositionChanged += OnPositionChanged;
            _codeSource = codeSource;
            spaceReservationManager.AgentChanged += OnSpaceReservationAgentChanged;
            _spaceReservationManager = spaceReservationManager;
            // Editor commands reach the session through the code source's scope notifications,
            // which are handled in OnCommandIntercept.
            _codeSource.Scopes.ScopeOpened += OnCommandIntercept;
        }

        #region Helper Functions 
        void CloseSession()
        {
            // Exchange takes the agent and clears the field in one atomic step, so only the caller
            // that receives a non-null agent removes it, even when two close paths overlap.
            var taken = Interlocked.Exchange(ref _spaceReservationAgent, null);
            if (taken != null)
                _spaceReservationManager.RemoveAgent(taken);
            // Releases the popup model through DisposeAndClear; handlers stop forwarding input
            // while _session is null.
            ActionDisposable.DisposeAndClear(ref _session);
        }

        SourceCoordinates GetCaretPosition()
        {
            var point = _textView.Caret.Position.BufferPosition;
            var line = point.GetContainingLine();
            // Column is the distance from the line start: a caret at buffer offset 57 on a line
            // starting at offset 50 gives column 7.
            return new SourceCoordinates(line.LineNumber, (point - line.Start));
        }
        #endregion

        #region Event handlers

        void OnPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            _session?.OnCaretMoved(GetCaretPosition());
        }

        /// <summary>
        /// Dispatches on command group GUID and command id. Only the standard editor command set
        /// and the VS97 undo/redo commands are handled, and nothing happens while no popup is open.
        /// </summary>
        void OnCommandIntercept(ScopeStack.IScopeNotifier args)
        {
            if (_session == null)
                return;

            if(args.Info.Id == typeof(VSConstants.VSStd2KCmdID).GUID)
            {
                // The command id is carried in Info.Flags.
                VSConstants.VSStd2KCmdID cmd = (VSConstants.VSStd2KCmdID)args.Info.Flags;
                if (cmd == VSConstants.VSStd2KCmdID.CANCEL)
                {
                    CloseSession();
                    return;
                }

                if (cmd == VSConstants.VSStd2KCmdID.UP)
                {
                    // Navigation keys are forwarded as LogLevel values: UP as Low, DOWN as Normal,
                    // PAGEUP as High and PAGEDN as Critical. The command state is set to the 0
                    // that ProcessCompletionControlSymbol returns.
                    args.SetState(ProcessCompletionControlSymbol(LogLevel.Low));
                    return;
                }
                else if (cmd == VSConstants.VSStd2KCmdID.DOWN)
                {
                    args.SetState(ProcessCompletionControlSymbol(LogLevel.Normal));
                    return;
                }
                else if (cmd == VSConstants.VSStd2KCmdID.PAGEUP)
                {
                    args.SetState(ProcessCompletionControlSymbol(LogLevel.High));
                    return;
                }
                else if (cmd == VSConstants.VSStd2KCmdID.PAGEDN)
                {
                    args.SetState(ProcessCompletionControlSymbol(LogLevel.Critical));
                    return;
                }
                else if(cmd == VSConstants.VSStd2KCmdID.TYPECHAR)
                {
                    try
                    {
                        // The typed character arrives as a native VARIANT behind OwnerHandle; if
                        // converting it throws, the popup simply gets nothing for this keystroke.
                        char typedChar = System.Convert.ToChar(Marshal.GetObjectForNativeVariant(args.Info.OwnerHandle));
                        HandleCharacter(args, typedChar);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if(cmd == VSConstants.VSStd2KCmdID.BACKSPACE)
                {
                    // Backspace, tab and return are passed as their control characters so the
                    // model treats them like typed input.
                    HandleCharacter(args, '\b');
                }
                else if (cmd == VSConstants.VSStd2KCmdID.TAB)
                {
                    HandleCharacter(args, '\t');
                }
                else if(cmd == VSConstants.VSStd2KCmdID.RETURN)
                {
                    HandleCharacter(args, '\r');
                }
                else if (cmd == VSConstants.VSStd2KCmdID.UNDO || cmd == VSConstants.VSStd2KCmdID.REDO)
                {
                    // Undo and redo send Zero, which skips the model but still schedules a caret
                    // resync and a refilter.
                    HandleCharacter(args, Zero);
                }
            }
            else if (args.Info.Id == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                VSConstants.VSStd97CmdID cmd = (VSConstants.VSStd97CmdID)args.Info.Flags;
                if (cmd == VSConstants.VSStd97CmdID.Undo || cmd == VSConstants.VSStd97CmdID.Redo)
                {
                    HandleCharacter(args, Zero);
                }
            }                
        }

        /// <summary>
        /// Hands the character to the model first and sets the command state to 0 when the model
        /// asks to suppress input. Caret sync and refiltering are deferred until args is disposed,
        /// so they run only once the command scope ends.
        /// </summary>
        public void HandleCharacter(ScopeStack.IScopeNotifier args, char key)
        {
            CharacterInterceptState state = new CharacterInterceptState();
            state.Character = key;
            state.Session = this;
            CharacterInterceptResult inp = default(CharacterInterceptResult);
            if (state.Character != Zero)
                inp = _session?.OnCharacterIntercepted(state.Character) ?? default(CharacterInterceptResult);

            if (inp.SuppressInput)
            {
                args.SetState(0);
            }

            if (_session != null)
            {
                // Apply is hooked only while a popup exists; Apply reads _session again itself,
                // because the popup may close before the scope ends.
                args.Disposed += state.Apply;
            }
        }

        void RefilterCollection()
        {
            _session?.RefilterCollection();
        }

        void OnLostAggregateFocus(object sender, EventArgs e)
        {
            CloseSession();
        }

        void OnSpaceReservationAgentChanged(object sender, SpaceReservationAgentChangedEventArgs e)
        {
            // Only removing this session's own agent closes it; replacing it with another agent,
            // or removing some other agent, is ignored.
            if (e.NewAgent == null && e.OldAgent == _spaceReservationAgent)
                CloseSession();
        }

        /// <summary>
        /// Returns 0 whether or not a popup was present to receive the key.
        /// </summary>
        int ProcessCompletionControlSymbol(LogLevel key)
        {
            _session?.OnCompletionKeyIntercepted(key);
            return 0;
        }

        #endregion

        #region Popup
        /// <summary>
        /// Shows the completion window.
        /// </summary>
        /// <param name="request">The completion request.</param>
        public void ShowCompletionPopup(CompletionPopupRequest request)
        {
            //Close the current session before showing the new one
            CloseSession();

            //Getting the stored position in source code
            var session2 = request.Model;
            var point = _textView.TextSnapshot.GetLineFromLineNumber(this.SourcePosition.Line).Start + this.SourcePosition.CharOffset;
            // A zero-length EdgeInclusive tracking span lets the popup's anchor move with edits
            // made at that point.
            var snippet = _textView.TextBuffer.CurrentSnapshot.CreateTrackingSpan(new Span((int)point, 0), SpanTrackingMode.EdgeInclusive);

            session2.CloseRequested += OnCloseRequested;
            
            //Initializing the session and the space reservation
            _session = session2;
            // The model's Control is cast to a WPF UIElement; if it isn't one, the agent is
            // created with null content.
            _spaceReservationAgent = _spaceReservationManager.CreatePopupAgent(snippet, PopupStyles.None, session2.Control as System.Windows.UIElement);
            _spaceReservationManager.AddAgent(_spaceReservationAgent);
        }

        void OnCloseRequested()
        {
            CloseSession();
        }
        #endregion

        /// <summary>
        /// Records one intercepted key so that the deferred Apply knows whether to resync the
        /// caret.
        /// </summary>
        private sealed class CharacterInterceptState
        {
            public char Character;
            public CompletionSession Session;

            internal void Apply()
            {
                // For backspace and undo/redo the caret position is sent to the model again before
                // refiltering; any other character only refilters.
                if (Character == '\b' || Character == Zero)
                    Session._session?.OnCaretMoved(Session.GetCaretPosition());
                Session.RefilterCollection();
            }
        }
    }

    readonly CodeSource _codeSource;
    Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService _vsservice;

    public CompletionSessionProvider(CodeSource codeSource, Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService vsservice)
    {
        _codeSource = codeSource;
        _vsservice = vsservice;
    }

    /// <summary>
    /// Returns null instead of throwing when the component model or the adapters service can't be
    /// obtained, so callers must check for null.
    /// </summary>
    public static SessionFactoryBase Create(CodeSource codeSource)
    {
        try
        {
            var componentModel = ((IComponentModel)codeSource.Language.GetService(typeof(SComponentModel)))?.GetService<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>();
            if (componentModel != null)
                return new CompletionSessionProvider(codeSource, componentModel);
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Returns the view's single CompletionSession, creating and caching it on first use, and
    /// stores the given caret position each time; any failure yields null.
    /// </summary>
    public IPopupSession GetPopupSession(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, SourceCoordinates caretPosition)
    {       
        try
        {
            var textView = _vsservice.GetWpfTextView(view);
            if (textView == null)
                return null;
            //Reuse the session already attached to this textView
            CompletionSession cs;
            if(!textView.Properties.TryGetProperty<CompletionSession>(typeof(CompletionSession),out cs))
            {
                // Uses the space reservation manager named "completion"; without it no session is
                // created.
                var spaceReservationManager = textView?.GetSpaceReservationManager("completion");
                if (spaceReservationManager == null)
                    return null;
                cs = new CompletionSession(textView, spaceReservationManager, _codeSource);
                textView.Properties[typeof(CompletionSession)] = cs;
            }
            // The position is updated on reused sessions too, so the next ShowCompletionPopup
            // anchors at the latest request.
            cs.SourcePosition = caretPosition;
            return cs;
        }
        catch(Exception)
        {
            return null;
        }
    }
}
