using System;

/// <summary>
/// A line-based connection to a CMake server (cmake -E server): messages are sent and read one
/// line at a time; the server's own output and its end are raised as events.
/// </summary>
public interface ConnectionBase : IDisposable
{
    event CMakeOutputHandler OutputReceived;
    event Action<Exception> ErrorOccurred;

    void Connect();
    string ReadLine();
    void SendLine(string msg);
    void Shutdown();
}
