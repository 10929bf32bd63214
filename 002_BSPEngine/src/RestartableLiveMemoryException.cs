using System;

namespace BSPEngine
{
    /// <summary>
    /// A live-memory evaluator failed in a way that restarting it may mend (its agent exited, or
    /// needs other rights): the cookie goes to ILiveMemoryEvaluator3.Restart.
    /// </summary>
    public class RestartableLiveMemoryException : Exception
    {
        public readonly object Cookie;

        public RestartableLiveMemoryException(string message, object cookie)
            : base(message)
        {
            Cookie = cookie;
        }
    }
}
