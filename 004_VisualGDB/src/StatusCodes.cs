/// <summary>
/// Internal class of mutable static int codes; each field defaults to zero until it is assigned.
/// </summary>
internal class StatusCodes
{
	public static int Ok;
	public static int Error;
	public static int Pending;
	public static int Busy;
	public static int Timeout;
	public static int Cancelled;
}
