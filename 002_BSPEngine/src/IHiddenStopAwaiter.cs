using System;

namespace BSPEngine
{
    /// <summary>
    /// Consumes the next stop of the target so that it is not shown; disposing it stops waiting.
    /// </summary>
    public interface IHiddenStopAwaiter : IDisposable
    {
        /// <summary>
        /// Returns false if the target did not stop within timeout milliseconds.
        /// </summary>
        bool WaitForStop(int timeout);
    }
}
