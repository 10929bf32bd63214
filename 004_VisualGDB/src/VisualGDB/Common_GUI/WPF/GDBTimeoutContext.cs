/*
 * Holds the observable state for a GDB command that is taking too long, so a waiting UI can bind
 * to it and act on it. The constructor copies the command name, the completion event and the
 * elapsed time from the command arguments. UpdateState is meant to be called repeatedly, and it
 * raises change notifications for the elapsed time and the extra warning, and for the pending
 * prompt and last output line only when they differ from what was last read. Ping and Decision are
 * how the UI acts on the stuck command.
 */
using VisualGDBExtensibility;
using System;
using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
    public class GDBTimeoutContext : ObservableBase
    {
        public GDBTimeoutType Type { get; set; }
        public string CommandName { get; }
        /// <summary>
        /// Polled by the UI; a result other than None ends the wait with that decision.
        /// </summary>
        public Func<GDBController.GDBTimeoutDecision> ShouldTerminateNow;
        public readonly EventWaitHandle CompletedEvent;
        public string ElapsedTime
        {
            // Rounded to whole seconds, for example 12.6 elapsed seconds shows as "13 seconds".
            get { return string.Format("{0:f0} seconds", (DateTime.Now - StartTime).TotalSeconds); }
        }
        public DateTime StartTime = DateTime.Now;
        public GDBController.GDBTimeoutDecision Decision;
        internal BreakInWarningTypes.BreakInWarningState BreakInWarningContext;
        public GDBTimeoutContext(ResponseSession session, GDBCommandArgs e)
        {
            _Session = session;
            CommandName = e.CommandName;
            CompletedEvent = e.Completed;
            // Moved back by the time already spent, so the displayed time counts from the start of
            // the command, not from when this context was made.
            StartTime = DateTime.Now - e.Elapsed;
            _Args = e;
        }

        /// <summary>
        /// Given text is sent raw; with no text a break-in command gets a new break-in request and
        /// any other command gets a "yes" answer.
        /// </summary>
        public void Ping(string specificText)
        {
            if (specificText != null)
                _Session.SendRawText(specificText, true, true);
            else
                if (_Args.IsBreakIn)
                    _Session.RequestBreakIn();
                else
                    _Session.SendYesNoDecision(true);
        }
        string _ExtraWarning;
        public string ExtraWarning
        {
            get { return _ExtraWarning; }
            set
            {
                if (_ExtraWarning == value)
                    return;

                _ExtraWarning = value;
                OnPropertyChanged(nameof(ExtraWarning));
            }
        }

        GDBController.ModalPrompt _ReportedPrompt;
        /// <summary>
        /// Reading the prompt stores it, so UpdateState can tell whether the session's prompt has
        /// changed since the UI last read it.
        /// </summary>
        public GDBController.ModalPrompt ModalPrompt { get { return _ReportedPrompt = _Session.PendingPrompt; } }

        string _ReportedOutputLine;
        public string LastInternalOutputLine
        {
            get
            {
                // Stores the raw line for UpdateState's change check, then strips '~' and newline
                // characters from the ends.
                string line = PathSplitter.SafeTrim((_ReportedOutputLine = _Session.LastLine)?.Trim('~', '\n'));
                if (line != null && line.Length > 100)
                    line = line.Substring(0, 100) + "...";
                return line;
            }
        }

        public void UpdateState()
        {
            ExtraWarning = BreakInWarningContext?.ExtraWarning;

            OnPropertyChanged(nameof(ElapsedTime));

            if (_Session.PendingPrompt != _ReportedPrompt)
                OnPropertyChanged(nameof(ModalPrompt));

            if (_Session.LastLine != _ReportedOutputLine)
                OnPropertyChanged(nameof(LastInternalOutputLine));
        }

        private readonly GDBCommandArgs _Args;
        private ResponseSession _Session;
    }
}
