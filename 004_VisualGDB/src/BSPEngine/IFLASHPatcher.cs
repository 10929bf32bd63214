namespace BSPEngine
{
	/// <summary>
	/// The class that a FLASH patcher plug-in exports (FLASHPatcher.xml names it); the core creates
	/// it through its public parameterless constructor.
	/// </summary>
	public interface IFLASHPatcher
	{
		/// <summary>
		/// Identifies the connected device by reading its ID registers and describes its FLASH.
		/// </summary>
		IProbedTarget Probe(ILowLevelRegisterAccessor accessor);
	}
}
