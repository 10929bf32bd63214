/// <summary>
/// A project that programs its device by its own logic (an Arduino sketch is uploaded by the
/// board's upload tool) instead of the generic programming of the debug subsystem.
/// </summary>
internal interface ICustomProgrammingProject
{
	/// <summary>
	/// Programs the device; true when the project handled programming itself, so the generic
	/// flow (its success message and terminal) is skipped.
	/// </summary>
	bool ProgramDevice();
}
