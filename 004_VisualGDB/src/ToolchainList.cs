using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;

/// <summary>
/// The kinds of toolchain the nRF Connect project wizard's toolchain list offers beside the
/// ordinary ones.
/// </summary>
public static class ToolchainList
{
	/// <summary>
	/// A toolchain that nrfutil installed together with an nRF Connect SDK: a project built with
	/// it takes its SDK from nrfutil's SDK folder (NrfConnectManager.GetSdkDirectory) rather than
	/// from a west checkout (NrfConnectSdk.GetOrInstallSdk's testingPackage).
	/// </summary>
	public class SdkToolchain : ManagedToolchain
	{
		public SdkToolchain(LoadedToolchain toolchain)
			: base(toolchain)
		{
		}
	}
}
