/// <summary>
/// Describes a stop of the debugged program.
/// </summary>
public class ItemEventArgs
{
    public int ThreadId;
    public GDBController.KnownStopReason Reason;
    public string Description;
    public string RawReason;
    public string Function;
    public MiOutput.MiResponse Notification;
    public object Extra;
    /// <summary>
    /// How many stops were merged into this one while the session was held.
    /// </summary>
    public int StopCount;

    public static ItemEventArgs Create(int threadId, GDBController.KnownStopReason reason)
    {
        return new ItemEventArgs { ThreadId = threadId, Reason = reason };
    }

    public override string ToString()
    {
        return string.Format("{0} (thread {1})", Reason, ThreadId);
    }
}
