/// <summary>
/// Passed to the stop handlers before a stop is reported: they may change its reason and
/// description, or hold and resume the session through <see cref="Session"/>.
/// </summary>
public class StopContext
{
    public GDBController.KnownStopReason Reason;
    public readonly MiOutput.MiResponse Notification;
    public readonly RegisterRef Thread;
    public readonly InferiorContext Session;
    public object Extra;
    public string Description;
    public int Number;

    public StopContext(GDBController.KnownStopReason reason, MiOutput.MiResponse notification, RegisterRef thread, InferiorContext session, object extra)
    {
        Reason = reason;
        Notification = notification;
        Thread = thread;
        Session = session;
        Extra = extra;
    }
}
