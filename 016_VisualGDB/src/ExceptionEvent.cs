using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using MeldeTia;
using System;
using VisualGDB.Backend;


// This event is sent if an exception occurs in the debugged process and the
// engine halts execution.

internal class ExceptionEvent : StopScopedEvent, IDebugExceptionEvent2
{
    /// <summary>
    /// The signals that the engine names, as the package registers them (a leading '!' marks
    /// one that does not stop by default).
    /// </summary>
    public const string SignalList = "SIGHUP,SIGQUIT,SIGILL,SIGABRT,SIGEMT,SIGFPE,SIGKILL,SIGBUS,SIGSEGV,SIGSYS,SIGPIPE,!SIGALRM,SIGTERM,!SIGURG,SIGSTOP,SIGTSTP,SIGCONT,!SIGCHLD,SIGTTIN,SIGTTOU,!SIGIO,SIGXCPU,SIGXFSZ,!SIGVTALRM,!SIGPROF,!SIGWINCH,SIGLOST,SIGUSR1,SIGUSR2,SIGPWR,!SIGPOLL,SIGWIND,SIGPHONE,!SIGWAITING,!SIGLWP,SIGDANGER,SIGGRANT,SIGRETRACT,SIGMSG,SIGSOUND,SIGSAK,!SIGPRIO,!SIGCANCEL,SIGINFO";

    private readonly DebugContext m_context;

    /// <summary>
    /// GDB's text about the stop (a received signal) or the error that the engine reports.
    /// </summary>
    public string InformationalText;

    /// <summary>
    /// The thread is taken from the context; a null context gives a null thread instead of
    /// throwing.
    /// </summary>
    public ExceptionEvent(DebugContext context) : base(context?.Program)
    {
        m_context = context;
    }

    public override Type EventInterface { get { return typeof(IDebugExceptionEvent2); } }

    public int CanPassToDebuggee()
    {
        // S_FALSE tells Visual Studio the signal cannot be passed back to the debuggee.
        return VSConstants.S_FALSE;
    }

    // call to pull exception information out of this event
    public int GetException(EXCEPTION_INFO[] pExceptionInfo)
    {
        // The state is set first so it is reported even when the text matches no known signal.
        SerializableRegex re = RegularExpressionCollection.Instance.GDB.SignalReceived;
        pExceptionInfo[0].dwState = enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE;

        RegexMatch m = re.Match(InformationalText);
        if (m.Success)
        {
            string msg = m.Groups[1].ToString();

            // Breakpoint signals get no exception name. A leading '!' in the list is stripped
            // before comparing, so for example "!SIGALRM" matches "SIGALRM" and is still named.
            if (!RegularExpressionCollection.Instance.GDB.BreakpointSignal.IsMatch(msg))
                foreach (string name in SignalList.Split(','))
                {
                    int skip = name[0] != '!' ? 0 : 1;
                    if (name.Substring(skip) == msg)
                    {
                        pExceptionInfo[0].bstrExceptionName = msg;
                        // The engine GUID as the type ties the name to this engine's own exception
                        // category.
                        pExceptionInfo[0].guidType = VisualGDB.GDBDebugEngine.EngineGuid;
                        break;
                    }
                }
        }

        return VSConstants.S_OK;
    }

    // gets an exception description
    public int GetExceptionDescription(out string exceptionDescription)
    {
        // Every line break is turned into a bare '\r', so "a\r\nb\nc" becomes "a\rb\rc".
        exceptionDescription = InformationalText?.Replace("\r\n", "\r")?.Replace('\n', '\r');
        return VSConstants.S_OK;
    }

    // not implemented, but required by this interface
    public int PassToDebuggee (int fPass)
    {
        return VSConstants.E_NOTIMPL;
    }
};
