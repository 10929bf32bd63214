/// <summary>
/// A dispatched message and its number in the order the dispatcher received them.
/// </summary>
public class LogTicket
{
	public LogTicket(LogMessage message, int sequenceNumber)
	{
		Message = message;
		SequenceNumber = sequenceNumber;
	}

	public LogMessage Message { get; }

	public int SequenceNumber { get; }
}
