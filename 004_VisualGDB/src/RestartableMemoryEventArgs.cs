/*
 * Event data pairing a status report with a restartable live-memory exception, which is null when
 * none is given.
 */
using BSPEngine;
using System;

public class RestartableMemoryEventArgs : EventArgs
{
    public StatusReport Source;

    public readonly RestartableLiveMemoryException Exception;

    public RestartableMemoryEventArgs(StatusReport source, RestartableLiveMemoryException exception = null)
    {
        this.Source = source;
        this.Exception = exception;
    }
}
