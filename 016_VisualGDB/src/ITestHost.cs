/// <summary>
/// A process launched for debugging that makes its own debug session (GDBDebugEngine.Attach
/// debugs only these): the session, or the error that stopped it, comes to the callback once it
/// is ready.
/// </summary>
internal interface ITestHost
{
	void BeginSession(ISessionCallback callback);
}
