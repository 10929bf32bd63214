/*
 * Exposes the adapter speed command text a debug controller provides.
 */
namespace OpenOCDPackage
{
	public interface IOpenOCDDebugController
	{
		string AdapterSpeedCommand { get; }
	}
}
