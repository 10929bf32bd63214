namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The FLASH patcher chosen for a project and where its code is placed in RAM.
	/// </summary>
	public class FLASHPatcherSettings
	{
		public string ID;
		public FLASHPatcherPlacement Placement;
		/// <summary>
		/// Used when Placement is Explicit.
		/// </summary>
		public ulong? ExplicitAddress;
	}
}
