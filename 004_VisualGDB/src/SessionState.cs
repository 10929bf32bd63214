public enum SessionState : int
{
    /// <summary>
    /// Unknown is zero, so a default-initialized SessionState reads as Unknown.
    /// </summary>
    Unknown = 0,
    Started = 1,
    Stopped = 2,
    Failed = 3,
}
