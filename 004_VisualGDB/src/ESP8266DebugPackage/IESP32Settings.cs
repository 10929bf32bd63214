/*
 * Exposes ESP32 bootloader patching flag, image header settings and FLASH resources.
 */
using ESP8266BinaryImage;

namespace ESP8266DebugPackage
{
	public interface IESP32Settings
	{
		bool PatchBootloader { get; set; }
		ESP32ImageHeader FLASHSettings { get; }
		FLASHResource[] FLASHResources { get; }
	}
}
