namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Runs the actions of a ReusableCustomActionList file (a path relative to the list that names
	/// it, or to the project), when its condition is met.
	/// </summary>
	public class ExternalActionListReference : CustomActionBase
	{
		public string RelativePath;
		public CustomActionCondition Condition;

		public override string ToString() => "Run actions from " + RelativePath;
	}
}
