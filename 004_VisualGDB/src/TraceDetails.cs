/// <summary>
/// Where the data of a traced value lives and how much of it is read: its Disposition gives the
/// address (a constant, an offset from the parent's address, an array of elements, a pointer read
/// at the parent's address; null keeps the parent's address) and its Layout the data read there
/// (null reads nothing but the children).
/// </summary>
public class TraceDetails
{
	public DataLayout Layout;
	public TraceOperand Disposition;
}
