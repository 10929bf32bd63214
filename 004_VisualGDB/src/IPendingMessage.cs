/// <summary>
/// A build message whose lines are being read; it is completed with the message or cancelled.
/// </summary>
public interface IPendingMessage
{
	void Complete(BuildMessage message, int status);
	void Cancel();
}
