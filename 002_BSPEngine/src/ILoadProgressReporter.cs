using System;
using System.Threading;

namespace BSPEngine
{
    /// <summary>
    /// Callers should use using statements and dispose the object to mark completion.
    /// </summary> 
    public interface ILoadProgressReporter : IDisposable
    {
        /// <summary>
        /// Marks the current task as done; disposing the reporter still marks overall completion.
        /// </summary>
        void ReportTaskCompletion(bool successful);
        /// <summary>
        /// Progress is a fraction of maxProgress, e.g. 50 of 200 means a quarter done.
        /// </summary>
        void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null);

        void AppendLogLine(string text);

        /// <summary>
        /// Reports a failure without ending the using scope; the caller still disposes.
        /// </summary>
        void ReportException(Exception ex);
        bool IsAborted { get; }
        /// <summary>
        /// Raised when the user aborts; long loops should also poll IsAborted.
        /// </summary>
        event ThreadStart Aborted;
        event ThreadStart Disposed;
    }
}
