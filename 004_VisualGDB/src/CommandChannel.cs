using System;

/// <summary>
/// A running process (local or remote) whose input lines a caller sends and whose output lines go
/// to an <see cref="ILineListener"/>.
/// </summary>
public interface CommandChannel : IDisposable
{
    void SendLine(string line);
    /// <summary>
    /// Asks the process to stop what it is doing (Ctrl+C or SIGINT); false when it cannot be sent.
    /// </summary>
    bool Interrupt();
    bool IsAttached { get; }
    /// <summary>
    /// Called when a command sent over the channel has produced its result.
    /// </summary>
    void OnCommandFinished();
    void ReportProgress(string text);
}
