using System;
using System.IO;
using System.Threading;

/// <summary>
/// A client that has CMake configure a project and hands the resulting code model to its sink
/// (CMakeClient2 through the file API). The project starts a configure run with BeginQuery and
/// shows the client's output and errors.
/// </summary>
public interface ClientBase : IDisposable
{
    ErrorSink ErrorSink { get; }

    /// <summary>
    /// The client can configure again (it is not disposed and was not made for a single clean run).
    /// </summary>
    bool IsAvailable { get; }

    event CMakeOutputHandler OutputReceived;
    event EventHandler<StatusEventArgs> StatusChanged;
    event EventHandler<ErrorEventArgs> ErrorOccurred;

    void BeginQuery(EventWaitHandle cancellationToken, bool waitSynchronously, object userData);
}
