/*
 * Enums for Android module build kinds and for choosing app-process executable bitness, AutoDetect
 * being zero.
 */
namespace VisualGDB.Android
{
	public enum AndroidModuleType
	{
		BUILD_SHARED_LIBRARY,
		BUILD_STATIC_LIBRARY,
		PREBUILT_SHARED_LIBRARY,
		PREBUILT_STATIC_LIBRARY,
		BUILD_EXECUTABLE
	}

	public enum AppProcessExecutableType
	{
		AutoDetect,
		Default,
		Explicit32Bit,
		Explicit64Bit
	}
}
