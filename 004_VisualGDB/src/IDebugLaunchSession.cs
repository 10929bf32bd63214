using VisualGDB.Backend.Subsystems.Settings;

/// <summary>
/// The debug session that a debug launch context starts: GDB with the project's program loaded
/// on its target.
/// </summary>
internal interface IDebugLaunchSession
{
	/// <summary>
	/// Starts GDB and the target with the given customization and loads the program, stopped
	/// before it runs.
	/// </summary>
	void a4(DebugCustomizationSettings customization, bool restart);

	/// <summary>
	/// The GDB session; its stops and resumes drive the program.
	/// </summary>
	GdbSession2 f_4 { get; }

	/// <summary>
	/// Lets the program run; with waitForEnd, returns only when the session has ended.
	/// </summary>
	void y1_2(bool waitForEnd);
}
