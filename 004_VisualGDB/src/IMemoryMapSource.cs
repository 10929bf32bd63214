using BSPEngine;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// A project subsystem that tells the memories of its device: from a memory map file of the
/// project, the linker script, or the device definition.
/// </summary>
internal interface IMemoryMapSource
{
	/// <summary>
	/// Null when no source gives a map.
	/// </summary>
	AdvancedMemoryMap GetMemoryMap(LoadedBSP.ConfiguredMCU mcu, LinkerScriptInfo linkerScript, PathSegments context);
}
