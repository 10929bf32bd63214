/// <summary>
/// The manager of the NRFConnect SDKs and tools, as the IDE provides it (BspManager.NrfTools).
/// </summary>
public class NrfConnectManager
{
}
