using System;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// Lets an action that runs commands on a Linux machine learn that the user aborted it: the abort
/// button of the progress window it runs under. default(ActionToken) can not be aborted.
/// </summary>
internal struct ActionToken
{
	readonly IItemizedProgressReporter _Progress;

	public ActionToken(IItemizedProgressReporter progress)
	{
		_Progress = progress;
	}

	public bool IsAborted => _Progress?.IsAborted ?? false;

	public void ThrowIfAborted()
	{
		if (IsAborted)
			throw new OperationCanceledException();
	}
}
