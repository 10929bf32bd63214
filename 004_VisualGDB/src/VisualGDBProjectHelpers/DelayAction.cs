namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Waits for the given time; with a label the wait is shown as a progress operation.
	/// </summary>
	public class DelayAction : CustomActionBase
	{
		public int DelayTimeInMilliseconds;
		public string Label;

		public DelayAction ExpandVariables(BuildEnvironment env)
		{
			return new DelayAction { DelayTimeInMilliseconds = DelayTimeInMilliseconds, Label = env.ExpandVariables(Label), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Wait " + DelayTimeInMilliseconds + " ms";
	}
}
