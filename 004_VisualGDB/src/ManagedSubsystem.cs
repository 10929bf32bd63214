/// <summary>
/// A project subsystem whose project is built on a board support package that the program manages
/// (embedded projects): its code sense looks into the package, and it takes no test framework
/// directories from the project configuration.
/// </summary>
internal interface ManagedSubsystem
{
	/// <summary>
	/// The folder of the project's BSP; null when the BSP is not installed.
	/// </summary>
	string GetBspDirectory();
}
