namespace BSPEngine
{
	/// <summary>
	/// What a debug method gains from patching the FLASH memory (DebugMethod.FLASHPatchingCapability).
	/// </summary>
	public enum FLASHPatchingCapability
	{
		None,
		/// <summary>
		/// The method's hardware breakpoints are few; patching gives unlimited software breakpoints.
		/// </summary>
		SoftwareBreakpoints,
	}
}
