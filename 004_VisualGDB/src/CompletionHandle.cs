using System;

/// <summary>
/// Holds a stopped debug session in the stopped state until disposed.
/// </summary>
public interface CompletionHandle : IDisposable
{
    CompletionHandle Clone();
    /// <summary>
    /// Resumes the session once the hold is released.
    /// </summary>
    void Continue();
    ItemEventArgs GetStopEvent();
}
