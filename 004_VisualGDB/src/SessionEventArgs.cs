/*
 * Session notifications told apart by nested subclass: opened, closed, saved, cancelled and reset
 * carry nothing, request and response events carry a session model, and the failure case carries
 * the exception. Handlers test the runtime type, and the public base constructor also allows
 * raising a plain base instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
public class SessionEventArgs : System.EventArgs
{
    public SessionEventArgs()
    {
    }

    public class Opened : SessionEventArgs
    {
        public Opened()
        {
        }
    }

    public class Closed : SessionEventArgs
    {
        public Closed()
        {
        }
    }

    public class RequestReceived : SessionEventArgs
    {
        public readonly InnerDebugSessionModel Request;
        public RequestReceived(InnerDebugSessionModel request)
        {
            this.Request = request;
        }
    }

    public class ResponseReceived : SessionEventArgs
    {
        public readonly InnerDebugSessionModel Response;
        public ResponseReceived(InnerDebugSessionModel response)
        {
            this.Response = response;
        }
    }

    public class Saved : SessionEventArgs
    {
        public Saved()
        {
        }
    }

    /// <summary>
    /// A different type from LoadStateEventArgs.Cancelled despite the shared name.
    /// </summary>
    public class Cancelled : SessionEventArgs
    {
        public Cancelled()
        {
        }
    }

    public class Reset2 : SessionEventArgs
    {
        public Reset2()
        {
        }
    }

    public class Failed2 : SessionEventArgs
    {
        public System.Exception Error;
        public Failed2(System.Exception error)
        {
            Error = error;
        }
    }
}
