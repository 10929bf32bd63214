using System;

/// <summary>
/// The per-configuration editor that a project subsystem makes for its project
/// (BspContext.CreateProjectEditor, EmbeddedProjectBase2.CreateProvider): checks the project before
/// an update, resets it, and processes a named update that may change the toolchain name.
/// </summary>
internal interface ProcessorBase : IDisposable
{
	/// <summary>
	/// False when the project cannot be used; createPartnerProjects asks for the partner projects to
	/// be made.
	/// </summary>
	bool TryCheck(bool isXSC, out bool createPartnerProjects);

	void Reset();

	void Process(string updateName, ref string toolchainName);
}
