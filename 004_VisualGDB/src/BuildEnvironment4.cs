/// <summary>
/// A makefile assignment to be inserted: the variable's name and its operator.
/// </summary>
internal struct BuildEnvironment4
{
	public string Name;
	public Makefile.AssignmentOperator Operator;
}
