using System;
using System.Threading;

/// <summary>
/// The revision of the code that the code sense holds for the open projects (PathUtilities2.SolutionModel):
/// it moves on with each edit that reaches the code sense and each project opened or closed, so that
/// results found at an older revision (CodeJumps labels) show as outdated.
/// </summary>
public class CodeSenseSolutionModel
{
	long _Revision;

	public long Revision => Interlocked.Read(ref _Revision);

	public event EventHandler<RevisionChangedEventArgs> RevisionChanged;

	public void OnChanged()
	{
		long revision = Interlocked.Increment(ref _Revision);
		RevisionChanged?.Invoke(this, new RevisionChangedEventArgs(revision));
	}
}
