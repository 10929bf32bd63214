namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// A condition of a custom action: met when Expression, with the project's variables expanded,
	/// equals Value.
	/// </summary>
	public class CustomActionCondition
	{
		public string Expression;
		public string Value;

		public override string ToString() => Expression + " == " + Value;
	}
}
