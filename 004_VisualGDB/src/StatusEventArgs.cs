using System;

/// <summary>
/// What a CMake client or its reply loader reports: an error (Exception), or the progress of a
/// configure run (ProgressText, Progress of ProgressTotal; Finished when the run has ended).
/// </summary>
public class StatusEventArgs : EventArgs
{
    public readonly Exception Exception;

    /// <summary>
    /// For an error with IsCritical set: what CMake printed when it could not start.
    /// </summary>
    public readonly string Message;

    /// <summary>
    /// CMake could not start in server mode (a CMake older than 3.7 that has no server).
    /// </summary>
    public readonly bool IsCritical;

    public readonly string ProgressText;
    public readonly int Progress;
    public readonly int ProgressTotal;
    public readonly bool Finished;

    public StatusEventArgs(Exception exception, string message, bool critical)
    {
        Exception = exception;
        Message = message;
        IsCritical = critical;
    }

    public StatusEventArgs(string progressText, int progress, int progressTotal, bool finished)
    {
        ProgressText = progressText;
        Progress = progress;
        ProgressTotal = progressTotal;
        Finished = finished;
    }
}
