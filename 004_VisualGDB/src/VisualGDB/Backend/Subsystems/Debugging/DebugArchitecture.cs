namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The target architecture of an embedded debug session, as EmbeddedDebugSubsystem.GetArchitecture
	/// reads it from the toolchain's target ID.
	/// </summary>
	public enum DebugArchitecture
	{
		Unknown,
		ARM,
		ARM64,
		ESP32,
	}
}
