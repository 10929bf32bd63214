using System;

/// <summary>
/// Receives the file-API reply of one configure run: Title is the local directory that the reply
/// is copied into when the build directory is not on this computer; Report gets the index file
/// (relative to Title, or a full path) and the exit code of CMake.
/// </summary>
public interface IProgressReporter : IDisposable
{
    string Title { get; }

    void Report(string indexPath, int? exitCode, object context);
}
