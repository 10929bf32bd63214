namespace BSPEngine
{
	/// <summary>
	/// The device that a FLASH patcher found on the probe (IFLASHPatcher.Probe): its name, its
	/// hardware breakpoints and the FLASH memories the patcher can program.
	/// </summary>
	public interface IProbedTarget
	{
		string Name { get; }
		int HardwareBreakpointCount { get; }
		IPatchableFLASHMemory[] Patchers { get; }
	}
}
