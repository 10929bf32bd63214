namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// One step of a custom action list (a custom shortcut of the project, NamedCustomActionList):
	/// ProcessSignals runs each kind in turn. A step marked SkipWhenRunningCommandList is kept in the
	/// list but passed over when the list runs.
	/// </summary>
	public abstract class CustomActionBase
	{
		public bool SkipWhenRunningCommandList;
	}
}
