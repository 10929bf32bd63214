/*
 * Commands to load, unload or reload a driver, and its resulting states.
 */
namespace VisualGDB.Backend
{
	public enum DriverCommand
	{
		Load,
		Unload,
		Reload,
	}

	public enum DriverState
	{
		Loaded,
		Unloaded,
		LoadedWithoutSymbols,
		Error,
	}
}
