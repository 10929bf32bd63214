/// <summary>
/// A connection whose device can be reset through its control lines: the sequence is a
/// ';'-separated list of DTR, !DTR, RTS, !RTS, WAIT, WAIT:ms and SEND: steps.
/// </summary>
public interface IConnectionTarget
{
	string Name { get; }

	void SendResetSequence(string sequence);
}
