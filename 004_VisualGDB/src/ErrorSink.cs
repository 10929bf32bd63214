using System;

/// <summary>
/// Where a CMake client hands what a configure run gives: its errors, and (through a reporter
/// asked for before each reply is read) the reply of the file API. CMakeReplyLoader is the sink
/// that turns the replies into code models.
/// </summary>
public interface ErrorSink
{
    void ReportError(Exception exception, string message, bool critical);

    /// <summary>
    /// A reporter for the next reply (the sink's earlier cached replies are dropped first).
    /// </summary>
    IProgressReporter ClearCache();
}
