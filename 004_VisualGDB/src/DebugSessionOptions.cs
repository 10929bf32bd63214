/// <summary>
/// How a debugging AI session's IDE-control session runs (DebugController.BeginIDEControlSession;
/// the default: every IDE action that the AI asks for is put to the user as a ModalIDERequest).
/// </summary>
public struct DebugSessionOptions
{
	/// <summary>
	/// The IDE actions that the AI asks for are carried out without asking the user.
	/// </summary>
	public bool AutoApproveRequests;
}
