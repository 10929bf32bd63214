using System.Collections.Generic;

/// <summary>
/// The mbed project that the code-model handler edits, and what it hides from the tree until the
/// next analysis: the libraries whose removal is still running and the tests deleted since.
/// </summary>
partial class MbedProjectNode
{
	readonly MbedProjectSubsystem Subsystem;

	readonly List<string> m_LibrariesToRemove = new List<string>();

	readonly HashSet<string> m_DeletedTests = new HashSet<string>();

	/// <summary>
	/// The statement rules of the mbed property rules (the "mbed" profile flags and "app_json").
	/// </summary>
	readonly MbedDescriptors m_PropertyCache = new MbedDescriptors();

	/// <summary>
	/// The statement list of the project's flag changes that the mbed property rules edit.
	/// </summary>
	readonly MbedConfiguration.Pool mbedFlagsPool;

	/// <summary>
	/// Before a command that runs mbed (itself, or through the code-model query that follows): the
	/// project's Python environment with the mbed scripts (MbedPythonClient installs them when the
	/// user agrees).
	/// </summary>
	void RequireEmbeddedConfigInstalled()
	{
		PythonLocator.Instance.EnsurePython(CreatePythonClient());
	}

	public MbedProjectNode(MbedProjectSubsystem subsystem)
		: base(subsystem)
	{
		Subsystem = subsystem;
		mbedFlagsPool = new MbedConfiguration.Pool(subsystem);
	}
}
