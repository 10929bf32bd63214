using System;

/// <summary>
/// An error reported by a CMake client or its reply loader.
/// </summary>
public class StatusEventArgs : EventArgs
{
    public readonly Exception Exception;
    public readonly string Message;

    /// <summary>
    /// The error ends the configure run (the project cannot be loaded).
    /// </summary>
    public readonly bool IsCritical;

    public StatusEventArgs(Exception exception, string message, bool critical)
    {
        Exception = exception;
        Message = message;
        IsCritical = critical;
    }
}
