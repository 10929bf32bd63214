namespace VendorSDKManager.Backend.PicoSDK
{
	/// <summary>
	/// The tool versions that go with one PicoSDK version (an entry of the Pico extension's
	/// versionBundles.json; the fields keep the JSON names).
	/// </summary>
	public class PicoSDKVersionBundle
	{
		public string toolchain;
		public string riscvToolchain;
		public string cmake;
		public string ninja;
	}
}
