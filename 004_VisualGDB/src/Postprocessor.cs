/// <summary>
/// A postprocessing step of a tracepoint's recorded data: the data at offset c is read from the
/// last d bytes of the event instead.
/// </summary>
public class Postprocessor
{
	public int c;
	public int d;
}
