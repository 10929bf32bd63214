/*
 * Plain data holder pairing a target with its toolchains, a default index and an error message.
 */
namespace BSPEngine
{
	public class DownloadableToolchainSet
	{
		public string ErrorMessage;

		public string Target;
		public DownloadableToolchain[] Toolchains;
		public int DefaultToolchainIndex;
	}
}
