/*
 * Eight AI session states; Inactive is 0, so an unset field holds it.
 */
using ObroVex.Interfaces;

namespace ObroVex.Session
{
	public enum AISessionState
	{
		Inactive,
		Running,
		Reviewing,
		Failed,
		RawChat,
		PendingScopeAnalysis,
		ChangesApplied,
		NoChanges,
	}
}
