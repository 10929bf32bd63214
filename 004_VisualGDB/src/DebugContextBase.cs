/// <summary>
/// The debug context of a Vitis workspace project (XilinxVitisProject.CreateDebugContext): the CPU
/// that the startup app runs on, whether the platform boots through a first-stage boot loader, and
/// the XSCT session that manages the workspace.
/// </summary>
internal interface DebugContextBase
{
	string DebuggedCpu { get; }

	bool HasBootloader { get; }

	XsctSession GetWorkspaceModel();
}
