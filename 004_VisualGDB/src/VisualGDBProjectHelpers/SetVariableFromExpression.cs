namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Sets a project variable to an expression over the other variables.
	/// </summary>
	public class SetVariableFromExpression : CustomActionBase
	{
		public string VariableName;
		public string Expression;

		public SetVariableFromExpression ExpandVariables(BuildEnvironment env)
		{
			return new SetVariableFromExpression { VariableName = VariableName, Expression = env.ExpandVariables(Expression), SkipWhenRunningCommandList = SkipWhenRunningCommandList };
		}

		public override string ToString() => "Set $(" + VariableName + ") = " + Expression;
	}
}
