/// <summary>
/// The vendor SDK managers of a program with a GUI: the PicoSDK tools (PicoSdkToolchainProvider,
/// with its SDKs and tools under the shared PicoSDK base directory) and the NRFConnect tools.
/// </summary>
public class VendorToolsProvider : IVendorToolsProvider
{
	public ManagedToolchainBase CreatePicoSDKToolsManager() => new PicoSdkToolchainProvider();

	public NrfConnectManager CreateNRFConnectManager() => new NrfConnectManager();
}
