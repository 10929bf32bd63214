/// <summary>
/// Negative handle sentinels: -1 means no handle, -2 an invalid one.
/// </summary>
internal static class ErrorCodes
{
	public const int InvalidHandle = -2;
	public const int NoHandle = -1;
}
