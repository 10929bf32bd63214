namespace BSPEngine
{
	/// <summary>
	/// Code that a debug package adds to its debug methods.
	/// </summary>
	public interface IDebugMethodExtension
	{
		/// <summary>
		/// Adjusts the method for the device before its stub starts.
		/// </summary>
		void AdjustDebugMethod(LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method);
	}
}
