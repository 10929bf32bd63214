using System;

/// <summary>
/// The code of the open projects has moved on to a new revision (CodeSenseSolutionModel.RevisionChanged).
/// </summary>
public class RevisionChangedEventArgs : EventArgs
{
	public readonly long Revision;

	public RevisionChangedEventArgs(long revision)
	{
		Revision = revision;
	}
}
