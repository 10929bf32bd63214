/// <summary>
/// Makes the managers of the vendor SDKs and tools that the host of the actions offers.
/// </summary>
public interface IVendorToolsProvider
{
	/// <summary>
	/// The PicoSDK tools manager.
	/// </summary>
	ManagedToolchainBase CreatePicoSDKToolsManager();

	NrfConnectManager CreateNRFConnectManager();
}
