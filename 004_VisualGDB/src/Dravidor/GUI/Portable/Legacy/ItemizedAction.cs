namespace Dravidor.GUI.Portable.Legacy
{
	/// <summary>
	/// An operation made of several tasks, run by an action runner that shows its progress; the
	/// operation reports each task through the reporter and returns its result.
	/// </summary>
	public delegate _ResultType ItemizedAction<_ResultType>(IItemizedProgressReporter reporter);
}
